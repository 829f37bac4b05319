// Stand-in for the control system's API (Crestron.SimplSharp): the locks, the one-shot timer and
// the console that the library calls, over .NET's own threading and Console.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
	/// <summary>
	/// A lock that the thread holding it may enter again.
	/// </summary>
	public class CCriticalSection
	{
		private readonly object gate = new object();

		public void Enter()
		{
			Monitor.Enter(gate);
		}

		public void Leave()
		{
			Monitor.Exit(gate);
		}
	}

	public class CMutex
	{
		private readonly object gate = new object();

		public void WaitForMutex()
		{
			Monitor.Enter(gate);
		}

		public void ReleaseMutex()
		{
			Monitor.Exit(gate);
		}
	}

	public delegate void CTimerCallbackFunction(object userSpecific);

	/// <summary>
	/// Calls its callback once, dueTime milliseconds after it is made, on a pool thread.
	/// </summary>
	public class CTimer : IDisposable
	{
		private readonly Timer timer;

		public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
		{
			timer = new Timer(state => callbackFunction(null), null, dueTime, Timeout.Infinite);
		}

		public void Stop()
		{
			timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}

	public static class CrestronConsole
	{
		public static void PrintLine(string message, params object[] arg)
		{
			Console.WriteLine(message, arg);
		}
	}
}
