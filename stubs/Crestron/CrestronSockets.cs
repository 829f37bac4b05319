// Stand-in for the control system's API (Crestron.SimplSharp.CrestronSockets): a TCP client over
// a real socket, with the asynchronous connect and receive calls and the status events that the
// telnet transport uses.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
	public enum SocketStatus
	{
		SOCKET_STATUS_NO_CONNECT,
		SOCKET_STATUS_WAITING,
		SOCKET_STATUS_CONNECTED,
		SOCKET_STATUS_CONNECT_FAILED,
		SOCKET_STATUS_BROKEN_REMOTELY,
		SOCKET_STATUS_BROKEN_LOCALLY,
		SOCKET_STATUS_DNS_LOOKUP,
		SOCKET_STATUS_DNS_FAILED,
		SOCKET_STATUS_DNS_RESOLVED,
		SOCKET_STATUS_LINK_LOST,
		SOCKET_STATUS_SOCKET_NOT_EXIST
	}

	public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);
	public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
	public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);

	/// <summary>
	/// In this stub ConnectToServerAsync, ReceiveDataAsync and SendData return nothing, unlike the
	/// platform's versions, which return a SocketErrorCodes value. ReceiveDataAsync here never
	/// calls its callback unless the status is connected.
	/// </summary>
	public class TCPClient : IDisposable
	{
		public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

		public byte[] IncomingDataBuffer { get; private set; }
		public SocketStatus ClientStatus { get; private set; }

		private readonly string address;
		private readonly int port;
		private Socket socket;

		public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
		{
			address = addressToConnectTo;
			port = portNumber;
			IncomingDataBuffer = new byte[bufferSize];
			ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
		}

		public void ConnectToServerAsync(TCPClientConnectCallback callback)
		{
			Task.Run(() =>
			{
				try
				{
					socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
					socket.Connect(address, port);
					SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
				}
				catch (Exception)
				{
					SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
				}
				callback(this);
			});
		}

		/// <summary>
		/// Reads once into IncomingDataBuffer and hands the count to the callback; 0 when the
		/// peer has closed.
		/// </summary>
		public void ReceiveDataAsync(TCPClientReceiveCallback callback)
		{
			if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
				return;
			Task.Run(() =>
			{
				int count = 0;
				try
				{
					count = socket.Receive(IncomingDataBuffer);
				}
				catch (Exception)
				{
				}
				if (count == 0 && ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
					SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
				callback(this, count);
			});
		}

		public void SendData(byte[] data, int count)
		{
			if (ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
				socket.Send(data, 0, count, SocketFlags.None);
		}

		public void DisconnectFromServer()
		{
			if (ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
			{
				socket.Shutdown(SocketShutdown.Both);
				SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY);
			}
		}

		public void Dispose()
		{
			ClientStatus = SocketStatus.SOCKET_STATUS_SOCKET_NOT_EXIST;
			if (socket != null)
				socket.Dispose();
		}

		private void SetStatus(SocketStatus status)
		{
			ClientStatus = status;
			if (SocketStatusChange != null)
				SocketStatusChange(this, status);
		}
	}
}
