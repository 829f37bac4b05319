using System;

namespace VelteRia
{
	/// <summary>
	/// Carries one string value, for example a message for the serial line.
	/// </summary>
	public class StringEventArgs : EventArgs
	{
		public string Payload { get; private set; }

		public StringEventArgs(string payload)
		{
			Payload = payload;
		}
	}

	/// <summary>
	/// Signature for events that carry a single string value in StringEventArgs.
	/// </summary>
	public delegate void StringEventHandler(object sender, StringEventArgs args);
}
