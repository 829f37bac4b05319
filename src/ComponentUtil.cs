/*
 * Keeps a static registry of components, guarded by reglock. Register gives each new component the
 * next integer id and restarts a 5-second one-shot timer, so OnRegistrationFinished fires once
 * registrations pause for 5 seconds. GetNextSeqID hands out one shared ushort counter.
 * RegisterComponentListener passes a listener to every registered component whose
 * commandProcessorID equals the listener's listenerID.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using VelteRia.Components;

namespace VelteRia
{
    public class ComponentUtil
    {
		/// <summary>
		/// Raised from the timer callback with null sender and null args, outside reglock.
		/// </summary>
		public static event EventHandler OnRegistrationFinished = null;

		private static int componentID;
		private static ushort seqID;

		private static List<Component> components;

		private static CCriticalSection reglock;

		private static CTimer debounceTimer;

		static ComponentUtil()
		{
			componentID = 0;
			seqID = 0;

			debounceTimer = null;
			reglock = new CCriticalSection();
			components = new List<Component>();
		}

		public static void Register(Component me)
		{
			try
			{
				reglock.Enter();

				if (!components.Contains(me))
				{
					// Ids start at 1 and are never reused, even after Unregister. A component
					// already in the list keeps its id and does not restart the timer.
					componentID = componentID + 1;
					me.id = componentID;
					components.Add(me);
					ResetDebounceTimer();
				}
			}
			catch { }
			finally
			{
				reglock.Leave();
			}
		}

		public static void Unregister(Component me)
		{
			try
			{
				reglock.Enter();

				if (me != null && components.Contains(me))
					components.Remove(me);
			}
			catch { }
			finally
			{
				reglock.Leave();
			}
		}

		public static void GetNextSeqID(Component me)
		{
			try
			{
				reglock.Enter();

				// One counter is shared by all components and wraps from 65535 to 0.
				seqID = (ushort)(seqID + 1);

				me.seqID = seqID;
			}
			catch { }
			finally
			{
				reglock.Leave();
			}
		}

		public static List<Component> GetComponents(ushort commandProcessorID)
		{
			try
			{
				reglock.Enter();

				// FindAll returns a new list, so callers can iterate it after the lock is
				// released.
				return components.FindAll(x => x.commandProcessorID == commandProcessorID);
			}
			catch
			{
				return null;
			}
			finally
			{
				reglock.Leave();
			}
		}

		public static void RegisterComponentListener(IComponentListener requester)
		{
			try
			{
				reglock.Enter();

				List<Component> tempList = GetComponents(requester.listenerID);

				foreach (Component item in tempList)
				{
					item.RegisterComponentListener(requester);
				}
			}
			catch { }
			finally
			{
				reglock.Leave();
			}
		}

		private static void StartDebounceTimer()
		{
			// A CTimer built without a period fires once, 5000 ms after creation.
			if (debounceTimer == null)
				debounceTimer = new CTimer(OnDebounceTimerElapsed, 5000);
		}

		private static void StopDebounceTimer()
		{
			if (debounceTimer != null)
			{
				debounceTimer.Stop();
				debounceTimer.Dispose();
				debounceTimer = null;
			}
		}

		private static void ResetDebounceTimer()
		{
			StopDebounceTimer();
			StartDebounceTimer();
		}

		private static void OnDebounceTimerElapsed(object sender)
		{
			if (OnRegistrationFinished != null)
				OnRegistrationFinished(null, null);
		}
	}

    public class MotorListEventArgs : EventArgs
    {
        public List<MotorInfo> payload { get; set; }

        public MotorListEventArgs()
        {
            payload = new List<MotorInfo>();
        }

        public MotorListEventArgs(List<MotorInfo> payload)
        {
            // Stores the caller's list itself, so later changes to that list show in the args; the
            // other constructor starts with an empty list.
            this.payload = payload;
        }
    }
}
