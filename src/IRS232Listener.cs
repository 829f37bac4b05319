using System;
using System.Linq;

using Crestron.SimplSharp;

namespace VelteRia
{
	#region RS-232 Listener
	/// <summary>
	/// RS-232 Listener Interface for defining common methods for communicating with associated RS-232 transport driver class
	/// (e.g. the listener for receiving RX updates from the class).
	/// </summary>
	public interface IRS232Listener
	{
		/// <summary>
		/// Handler used for sending the associated driver messages to the transport module's ToDevice callback function.
		/// </summary>
		/// <param name="msg"></param>
		void ToDevice(string msg);
	}

	#endregion // RS-232 Listener

	#region RS-232 Transport
	/// <summary>
	/// Adds an inbound path to ITransport: received serial data is handed back through FromDevice,
	/// while outbound text goes through SendMessage.
	/// </summary>
	public interface IRS232Transport : ITransport, IDisposable
	{
		/// <summary>
		/// Common Interface method for reporting received RS-232 Transport data to the primary device module.
		/// 
		/// NOTE -- This method should be routed through the actual primary control device level driver!
		/// It is up to the driver developer to add routing capability in this library's primary device
		/// level driver.
		/// </summary>
		/// <param name="msg"></param>
		void FromDevice(string msg);
	}

	#endregion // RS-232 Transport
}
