using System;
using System.Linq;

using Crestron.SimplSharp;

namespace VelteRia
{
	#region Transport
	public interface ITransport : IDisposable
	{
		/// <summary>
		/// Binds the listener that receives DataReceived callbacks, along with the credentials this
		/// transport uses.
		/// </summary>
		void Configure(ITransportListener listener, string user, string pass);
		void SetUsername(string username);
		void SetPassword(string password);

		void SendMessage(string msg);
		/// <summary>
		/// The length argument lets the caller state how many characters of msg to send.
		/// </summary>
		void SendMessage(string msg, int length);
	}

	#endregion // Transport

	#region Transport Listener
	/// <summary>
	/// Transport Listener Interface for defining common methods for communicating with associated transport driver class
	/// (e.g. the listener for receiving RX updates from the class).
	/// </summary>
	public interface ITransportListener
	{
		/// <summary>
		/// Length is passed with the text so the listener knows how many characters are valid.
		/// </summary>
		void DataReceived(string msg, int length);
	}

	#endregion // Transport Listener
}
