using Crestron.SimplSharp;

namespace VelteRia
{
	#region Component Listener
	/// <summary>
	/// Shared Component Listener Interface for defining common methods for communicating with
	/// this libraries associated main device driver class.
	/// </summary>
	public interface IComponentListener
	{
		/// <summary>
		/// Identifies this component to the main driver once it registers through
		/// RegisterComponentListener.
		/// </summary>
		ushort listenerID { get; }
		
		/// <summary>
		/// Queues the supplied Request object for eventual transport over the system's communication transport.
		/// </summary>
		/// <param name="request"></param>
		void Enqueue(Request request);

		/// <summary>
		/// Queues the supplied Request object for eventual transport over the system's communication transport.
		/// 
		/// The passed priority setting notifies the Send Thread to expidite the message using a specific, assumed 
		/// high priority level thread.
		/// </summary>
		/// <param name="request"></param>
		/// <param name="priority"></param>
		void Enqueue(Request request, ushort priority);

		/// <summary>
		/// Prints a debug message (if debug is enabled)
		/// </summary>
		/// <param name="msg"></param>
		void Debug(string msg);
	}

	#endregion // Component Listener
}
