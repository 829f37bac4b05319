/*
 * Defines a TCP client transport that adds address setup and connection control to ITransport, and
 * a listener for connection changes.
 */
using System;

using Crestron.SimplSharp;

namespace VelteRia
{
	#region TCP-Client Transport
	public interface ITCPTransport : ITransport, IDisposable
	{
		void SetIPAddress(string ip);

		void Connect();
		void Disconnect();
		bool IsConnected();
	}

	#endregion // TCP-Client Transport

	#region TCP-Client Transport Listener

	public interface ITCPTransportListener : ITransportListener
	{
		/// <summary>
		/// Adds connection-state and error notifications alongside the DataReceived callback
		/// inherited from ITransportListener.
		/// </summary>
		void ConnectStatusChange(bool state);
		void ErrorChange(string error);
	}

	#endregion // TCP-Client Transport Listener
}
