using System;
using System.Linq;

using Crestron.SimplSharp;

namespace VelteRia
{
	#region Main Process
	/// <summary>
	/// Main Listener Interface shared by core Sydera driver device and all Sydera component driver devices.
	/// </summary>
	public interface IMainProcess
	{
		/// <summary>
		/// Handler for processing API responses after receiving responses from transport layer.
		/// </summary>
		/// <param name="request"></param>
		/// <param name="response"></param>
		void ProcessResponse(Request request, Response response);

		/// <summary>
		/// Handler for starting position polling on HC800
		/// </summary>
		void StartPositionPoll();

		/// <summary>
		/// Handler for failed responses
		/// </summary>
		void FailedResponse();
	}

	#endregion // Main Process

	#region Main Listener
	/// <summary>
	/// Main Listener Interface for defining common methods for communicating with associated main device driver class from
	/// potentially multiple children device drivers.
	/// </summary>
	public interface IMainProcessListener : IMainProcess, IDisposable
	{
		/// <summary>
		/// Required handler offered by main device used for registering the child, IComponentListener device instance.
		/// </summary>
		/// <param name="requester"></param>
		void RegisterComponentListener(IComponentListener requester);		
		/// <summary>
		/// Called to poll the device; the main driver decides what a poll sends.
		/// </summary>
		void Poll();

		/// <summary>
		/// Handler for reinitializing apis after unusually long wait, causing a new token
		/// </summary>
		void Reinitialize();
		
		/// <summary>
		/// Handler for refresh button push
		/// </summary>
		void Refresh();

		/// <summary>
		/// Refresh the core driver status before proceeding to other actions
		/// </summary>
		void GetInitialized();

		/// <summary>
		/// Confirms that core device is complete with initialization
		/// Before other components are refreshed.
		/// </summary>
		bool IsInitialized();
	}

	#endregion // Main Listener
}
