/*
 * Adapts a serial port to a transport. Outgoing messages go to the RS232 listener unchanged.
 * Incoming text is buffered under a mutex until it holds a login prompt, which is answered with
 * the stored credentials, or a CRLF-terminated line, which is passed to the transport listener.
 */
using System;
using Crestron.SimplSharp;

using CCI_Library;

namespace VelteRia {
	public class RS232TransportComm : IRS232Transport {
		private IRS232Listener rs232Listener;
		private ITransportListener transportListener;
		private string username;
		private string password;
		private CMutex @lock;
		private string buffer;

		// Constructor.
		public RS232TransportComm(IRS232Listener listener) {
			this.rs232Listener = listener;
			this.transportListener = null;
			this.username = string.Empty;
			this.password = string.Empty;
			this.@lock = new CMutex();
			this.buffer = string.Empty;
		}

		// Methods.
		public void Configure(ITransportListener listener, string user, string pass) {
			transportListener = listener;
            username = user;
            password = pass;
		}

		public void SetUsername(string user) {
			username = user;
		}

		public void SetPassword(string pass) {
			password = pass;
		}

		public void SendMessage(string msg) {
			SendMessage(msg, msg.Length);
		}

		public void SendMessage(string msg, int length) {
			if(rs232Listener != null) {
				rs232Listener.ToDevice(msg);
			}
		}

		public void FromDevice(string msg) {
			try {
				@lock.WaitForMutex();
				buffer += msg;
				// Prompts are checked before line ends, and each branch clears the whole buffer,
				// so any text after the prompt or line end in the same chunk is not kept.
				if(buffer.Contains("Username:")) {
					if(rs232Listener != null) {
						rs232Listener.ToDevice(username + "\r");
					}
					buffer = string.Empty;
				} else if(buffer.Contains("Password:")) {
					if(rs232Listener != null) {
						rs232Listener.ToDevice(password + "\r");
					}
					buffer = string.Empty;
				} else if(buffer.Contains("\r\n")) {
					byte[] bytes;
					// Every CRLF becomes a lone CR, and the length passed along is the length of
					// the byte array.
					buffer = buffer.Replace("\r\n", "\r");
					bytes = StringUtil.toByteArray(buffer);
					if(transportListener != null) {
						transportListener.DataReceived(StringUtil.toString(bytes), bytes.Length);
					}
					buffer = string.Empty;
				}
			} catch {
			} finally {
				@lock.ReleaseMutex();
			}
		}

		public void Dispose() {
		}
	}
}
