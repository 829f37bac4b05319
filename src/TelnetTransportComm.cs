/*
 * Connects to a device over Telnet on TCP port 23, answers option negotiation, logs in with stored
 * credentials and hands reply text to a listener. Connect creates the client and starts an async
 * connect. The connect callback starts the first read, and each receive callback with data starts
 * the next one. Incoming bytes build up in one buffer across reads: negotiation commands are
 * answered and removed, login prompts are answered, and the rest is passed on once it forms JSON
 * or ends with a newline. Socket status changes reach the listener as connected or not connected.
 */
using System;

namespace VelteRia
{
    public class TelnetTransportComm : ITCPTransport
    {
        #region Constants

        private const int BUFFERSIZE = 2048;

        /// <summary>
        /// Telnet command bytes. A negotiation is three bytes: IAC, a verb, then an option.
        /// </summary>
        public const byte TELNET_IAC = 0xFF;
        public const byte TELNET_WILL = 0xFB;
        public const byte TELNET_WONT = 0xFC;
        public const byte TELNET_DO = 0xFD;
        public const byte TELNET_DONT = 0xFE;
        public const byte TELNET_ECHO = 0x01;

        #endregion

        #region Attributes

        private string ip;
        private string username;
        private string password;

        private ITCPTransportListener listener;

        /// <summary>
        /// Holds unprocessed bytes between receive callbacks, so a reply split across reads is
        /// joined before it is passed on.
        /// </summary>
        private CCI_Library.ByteBuffer buffer;

        private Crestron.SimplSharp.CrestronSockets.TCPClient client;

        #endregion //Attributes

        #region Constructors

        public TelnetTransportComm()
        {
            this.ip = string.Empty;
            this.username = string.Empty;
            this.password = string.Empty;

            this.listener = null;

            this.buffer = new CCI_Library.ByteBuffer();

            this.client = null;
        }

        #endregion //Constructors

        #region Configuration

        public void Configure(ITransportListener listener, string user, string pass)
        {
            // Any other listener type is ignored, and the credentials are then not stored either.
            if (listener is ITCPTransportListener)
            {
                this.listener = (ITCPTransportListener)listener;
                this.username = user;
                this.password = pass;
            }
        }

        /// <summary>
        /// Takes effect on the next Connect, which reads it when building the client.
        /// </summary>
        public void SetIPAddress(string ip)
        {
            this.ip = ip;
        }

        /// <summary>
        /// A change affects only login prompts answered after it.
        /// </summary>
        public void SetUsername(string user)
        {
            this.username = user;
        }

        public void SetPassword(string pass)
        {
            this.password = pass;
        }

        #endregion //Configuration

        #region Connection

        public void Connect()
        {
            try
            {
                this.client = new Crestron.SimplSharp.CrestronSockets.TCPClient(this.ip, 23, BUFFERSIZE);
                this.client.SocketStatusChange += myClient_SocketStatusChange;
                this.client.ConnectToServerAsync(myClient_TCPClientConnectCallback);
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("Connect.Exception[{0}]", e.Message);
            }
        }

        public bool IsConnected()
        {
            // Returns false before Connect, since no client exists yet.
            if (client != null)
                return client.ClientStatus == Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED;
            else
                return false;
        }

        /// <summary>
        /// The first read starts only after the connection completes; later reads are started by
        /// the receive callback itself.
        /// </summary>
        void myClient_TCPClientConnectCallback(Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient)
        {
            try
            {
                if (client != null)
                    client.ReceiveDataAsync(myClient_TCPClientReceiveCallback);
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("myClient_TCPClientConnectCallback.Exception[{0}]", e.Message);
            }
        }

        void myClient_TCPClientReceiveCallback(Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient, int numberOfBytesReceived)
        {
            // A zero-byte receive returns before the try, so the finally does not start another
            // read.
            if (numberOfBytesReceived == 0)
                return;

            try
            {
                this.buffer.Append(myTCPClient.IncomingDataBuffer, numberOfBytesReceived);

                int index = -1;
                // Handles one three-byte command per pass, for as long as the buffer holds an IAC
                // byte.
                while ((index = this.buffer.IndexOf(TELNET_IAC)) >= 0 && this.buffer.Length() >= 3)
                {
                    CCI_Library.ByteBuffer telnetCmd = this.buffer.SubByteBuffer(index, (index + 3));
                    // Refuses every option the device asks this side to enable; for example FF FD
                    // 01 is answered with FF FC 01. Verbs other than DO and WILL are removed
                    // without a reply.
                    if (telnetCmd.ByteAt(1) == TELNET_DO)
                    {
                        telnetCmd.SetByteAt(1, TELNET_WONT);
                        byte[] data = telnetCmd.ToArray();
                        myTCPClient.SendData(data, data.Length);
                    }
                    else if (telnetCmd.ByteAt(1) == TELNET_WILL)
                    {
                        // Accepts only the device's echo offer, answering FF FB 01 with FF FD 01.
                        // Any other offered option x gets FF FE x.
                        if (telnetCmd.ByteAt(2) == TELNET_ECHO)
                            telnetCmd.SetByteAt(1, TELNET_DO);
                        else
                            telnetCmd.SetByteAt(1, TELNET_DONT);
                        byte[] data = telnetCmd.ToArray();
                        myTCPClient.SendData(data, data.Length);
                    }

                    // Deletes the command alone, so the text around it stays.
                    this.buffer.Delete(index, index + 3);
                }

                buffer.DeleteAll(0);

                // Prompts are matched as text anywhere in the buffer. The reply is the stored
                // value plus a carriage return, and the buffer is cleared so the same prompt is
                // not matched again.
                if (buffer.Contains("User:"))
                {
                    byte[] data = CCI_Library.StringUtil.toByteArray(username + "\r");
                    myTCPClient.SendData(data, data.Length);
                    buffer.Clear();
                }
                else if (buffer.Contains("Password:"))
                {
                    byte[] data = CCI_Library.StringUtil.toByteArray(password + "\r");
                    myTCPClient.SendData(data, data.Length);
                    buffer.Clear();
                }

                // A "Connected:" banner is discarded instead of being passed to the listener.
                if (buffer.Contains("Connected:"))
                {
                    buffer.Clear();
                }
                else if (buffer.Length() > 0)
                {
                    // Text that is neither valid JSON nor newline-terminated stays in the buffer
                    // and is checked again after the next read.
                    string jsonStr = buffer.ToString();
                    // Text that ends a line is passed on too, as it may hold several replies or
                    // other lines, which the listener reads one by one.
                    if (JsonHelper.IsValidJson(jsonStr) || jsonStr.EndsWith("\n"))
                    {
                        this.OnDataReceived(jsonStr, jsonStr.Length);
                        buffer.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("myClient_TCPClientReceiveCallback.Exception[{0}]", e.Message);
            }
            finally
            {
                // Starting the next read here keeps reading after an exception too.
                if (client != null)
                    client.ReceiveDataAsync(myClient_TCPClientReceiveCallback);
            }
        }

        void myClient_SocketStatusChange(Crestron.SimplSharp.CrestronSockets.TCPClient myTCPClient, Crestron.SimplSharp.CrestronSockets.SocketStatus clientSocketStatus)
        {
            try
            {
                // CONNECTED reports true, and each listed failure or intermediate state reports
                // false. Statuses not listed send nothing.
                switch (clientSocketStatus)
                {
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED:
                        this.OnConnectionChange(true);
                        break;
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_NO_CONNECT:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_WAITING:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECT_FAILED:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_DNS_LOOKUP:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_DNS_FAILED:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_DNS_RESOLVED:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_LINK_LOST:
                    case Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_SOCKET_NOT_EXIST:
                        this.OnConnectionChange(false);
                        break;
                }
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("myClient_SocketStatusChange.Exception[{0}]", e.Message);
            }
        }

        public void Disconnect()
        {
            try
            {
                if (client != null)
                    client.DisconnectFromServer();

                this.Dispose();
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("Disconnect.Exception[{0}]", e.Message);
            }
        }

        #endregion //Connection

        #region Transport

        public void SendMessage(string msg)
        {
            try
            {
                this.SendMessage(msg, msg.Length);
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("SendMessage.Exception[{0}]", e.Message);
            }
        }
        
        public void SendMessage(string msg, int length)
        {
            try
            {
                // Every message gets a carriage return appended, the same terminator the login
                // replies use.
                byte[] data = CCI_Library.StringUtil.toByteArray(msg + "\r");
                client.SendData(data, data.Length);
            }
            catch (Exception e)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("SendMessage.Exception[{0}]", e.Message);
            }
        }

        #endregion Transport

        #region Transport Listener

        private void OnError(string msg)
        {
            if (this.listener != null)
                this.listener.ErrorChange(msg);
        }

        private void OnDataReceived(string data, int length)
        {
            // Without a configured listener, received text is dropped once the buffer is cleared.
            if (this.listener != null)
                this.listener.DataReceived(data, length);
        }

        private void OnConnectionChange(bool state)
        {
            if (this.listener != null)
                this.listener.ConnectStatusChange(state);
        }

        #endregion Transport Listener

        public void Dispose()
        {
            // Only the client is released; the listener, credentials and buffer are kept.
            if (this.client != null)
                this.client.Dispose();
        }

    }
}
