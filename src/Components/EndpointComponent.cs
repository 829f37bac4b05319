/*
 * Represents one motor, or a group of motors, that gets move and status requests through a
 * listener handed over by ComponentUtil. Configure stores the addressing and registers the
 * component, and every request is dropped until the listener arrives. Positions from replies are
 * stored inverted (100 minus the reported value) and published through OnPositionChange. A
 * non-null position is what counts as initialized, and it gates all move commands. A 5-second
 * timer can run a short burst of position polls.
 */
namespace VelteRia.Components
{
    public class EndpointComponent : Component
    {
		private const int POLL_TIME_DEFAULT = 5000;

		public event UInt16EventHandler OnInitializeChange = null;
		public event UInt16EventHandler OnPositionChange = null;

		private IComponentListener listener;

		/// <summary>
		/// Null means the position is unknown; UpdatePosition then publishes 0.
		/// </summary>
		private ParamMap type;
		private ushort? position;

		private ushort pollTime;
		private Crestron.SimplSharp.CTimer pollTimer;
		private ushort pollCounter;

		/// <summary>
		/// Counts failures since construction or the last Reinitialize; a successful reply does not
		/// reset it.
		/// </summary>
		private ushort failedResponses;

		public EndpointComponent()
		{
			this.listener = null;

			// TARGET addresses the single motor by deviceID; any other type makes the moves, ping
			// and info address groupID instead.
			this.type = ParamMap.TARGET;
			this.deviceID = string.Empty;
			this.groupID = string.Empty;
			this.position = null;

			this.pollTime = POLL_TIME_DEFAULT;
			this.pollTimer = null;
			this.pollCounter = 0;

			this.failedResponses = 0;

			// The sequence number is fixed here and reused by every move that carries a
			// SeqParameter. The id is assigned later, by Register in Configure.
			ComponentUtil.GetNextSeqID(this);
        }

		public void Configure(ushort commandProcessorID, ushort type, string deviceID, string groupID)
		{
			this.commandProcessorID = commandProcessorID;

			this.type = ParamMap.Find(type);
			this.deviceID = deviceID;
			this.groupID = groupID;

			// A second Configure registers again, which ComponentUtil ignores, so the first id
			// stays.
			ComponentUtil.Register(this);
		}

		public void StatusPing()
		{
			Request request = Builder.GetRequest(this, this.type, this.type == ParamMap.TARGET ? this.deviceID : this.groupID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING);
			// Status queries use priority 1 and moves use priority 0; the listener decides what
			// each priority means.
			this.Enqueue(request, 1);
		}

		public void StatusInfo()
		{
			Request request = Builder.GetRequest(this, this.type, this.type == ParamMap.TARGET ? this.deviceID : this.groupID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.INFO);
			this.Enqueue(request, 1);
		}

		public void StatusPosition()
		{
			// Always addresses the device by deviceID, even when the component is configured for a
			// group.
			Request request = Builder.GetRequest(this, ParamMap.TARGET, this.deviceID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.POSITION);
			this.Enqueue(request, 1);
		}

		public void MoveUp()
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.UP, new System.Collections.Generic.List<Parameter>() { seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveDown()
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.DOWN, new System.Collections.Generic.List<Parameter>() { seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveStop()
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.STOP, new System.Collections.Generic.List<Parameter>() { seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveTo(ushort position)
		{
			if (this.IsInitialized())
			{
				// The device scale is inverted relative to this component, so 70 is sent as 30.
				// Inputs above 100 wrap; for example 150 becomes 65486.
				position = (ushort)(100 - position);

				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter pos = new PositionParameter(position);
				Parameter pctType = new TypeParameter(TypeMap.PERCENT.cmd);
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.TO, new System.Collections.Generic.List<Parameter>() { pos, pctType, seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveRelativeUp(ushort value)
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter val = new ValueParameter(value);
				Parameter typePulse = new TypeParameter(TypeMap.PULSES.cmd);
				Parameter dirUp = new DirectionParameter(DirectionMap.UP.cmd);
				// Relative moves send a pulse count with a direction and, unlike the other moves,
				// no sequence number.
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.RELATIVE, new System.Collections.Generic.List<Parameter>() { val, typePulse, dirUp });
				this.Enqueue(request, 0);
			}
		}

		public void MoveRelativeDown(ushort value)
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter val = new ValueParameter(value);
				Parameter typePulse = new TypeParameter(TypeMap.PULSES.cmd);
				Parameter dirDown = new DirectionParameter(DirectionMap.DOWN.cmd);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.RELATIVE, new System.Collections.Generic.List<Parameter>() { val, typePulse, dirDown });
				this.Enqueue(request, 0);
			}
		}

		public void MoveIPNext()
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.NEXT, new System.Collections.Generic.List<Parameter>() { seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveIPPrev()
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.PREV, new System.Collections.Generic.List<Parameter>() { seq });
				this.Enqueue(request, 0);
			}
		}

		public void MoveIP(ushort num)
		{
			if (this.IsInitialized())
			{
				string id = this.type == ParamMap.TARGET ? deviceID : groupID;
				Parameter numP = new NumParameter(num);
				Parameter seq = new SeqParameter(this.seqID);
				Request request = Builder.GetRequest(this, this.type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.IP, new System.Collections.Generic.List<Parameter>() { numP, seq });
				this.Enqueue(request, 0);
			}
		}

		private void Enqueue(Request request)
		{
			if (this.listener != null)
				this.listener.Enqueue(request);
		}

		private void Enqueue(Request request, ushort priority)
		{
			if (this.listener != null)
				this.listener.Enqueue(request, priority);
		}

		private void Debug(string msg)
		{
			if (this.listener != null)
				this.listener.Debug(msg);
		}

		private void UpdateInitialized()
		{
			// ToCrestronBool converts the bool to a ushort for the event payload.
			if (this.OnInitializeChange != null)
				this.OnInitializeChange(this, new UInt16EventArgs(CCI_Library.CrestronSimplPlusHelper.ToCrestronBool(this.IsInitialized())));
		}

		private void UpdatePosition()
		{
			if (this.OnPositionChange != null)
				this.OnPositionChange(this, new UInt16EventArgs(position != null ? (ushort)position : (ushort)0));
		}

		private void StartPollTimer()
		{
			if (this.pollTimer == null)
			{
				this.pollTimer = new Crestron.SimplSharp.CTimer(this.PollTimerEvent, this.pollTime);
			}
		}

		private void StopPollTimer()
		{
			if (this.pollTimer != null)
			{
				this.pollTimer.Dispose();
				this.pollTimer = null;
			}
		}

		private void PollTimerEvent(object sender)
		{
			this.pollCounter++;

			// After StartPositionPoll the timer fires every 5 s. Firings 1 to 3 poll and restart
			// the timer, and the 4th resets the counter and stops it. One burst is therefore three
			// polls, at 5, 10 and 15 s.
			if (this.pollCounter <= 3)
			{
				// The stop must come before the restart, because StartPollTimer does nothing while
				// a timer exists.
				this.StopPollTimer();
				this.Poll();
				this.StartPollTimer();
			}
			else
			{
				this.pollCounter = 0;
				this.StopPollTimer();
			}
		}

		public override void RegisterComponentListener(IComponentListener requester)
		{
			// Only the latest listener is kept; requests go nowhere until this is called.
			this.listener = requester;
		}

		public override void Poll()
		{
			// Polls are skipped until a first position is known; GetInitialized requests that
			// first position instead.
			if (this.IsInitialized())
				this.StatusPosition();
		}

		public override void Reinitialize()
		{
			// Clearing position makes IsInitialized false, so moves are ignored until the next
			// position reply.
			this.position = null;
			this.failedResponses = 0;
			this.UpdateInitialized();
			this.UpdatePosition();
		}

		public override void Refresh()
		{
			this.UpdateInitialized();
			this.UpdatePosition();
		}

		public override void GetInitialized()
		{
			if (!this.IsInitialized())
				this.StatusPosition();
		}

		public override bool IsInitialized()
		{
			return this.position != null;
		}

		public override void ProcessResponse(Request request, Response response)
		{
			try
			{
				// A response that is not a StandardResponse, or whose result does not parse as a
				// ushort, is dropped by the catch. For example, result "25" is stored as 75.
				StandardResponse standardResponse = (StandardResponse)response;
				ushort newPosition = ushort.Parse(standardResponse.result);
				newPosition = (ushort)(100 - newPosition);

				// Events fire only when the value changes or the first value arrives.
				if (this.position != newPosition || this.position == null)
				{
					this.position = newPosition;
					this.Refresh();
				}
			}
			catch { }
		}

		public override void ProcessSeqResponse(SeqResponse response)
		{
			try
			{
				// Sequenced replies carry the position in params and use the same inversion and
				// change check as ProcessResponse.
				ushort newPosition = response.@params.position;
				newPosition = (ushort)(100 - newPosition);

				if (this.position != newPosition || this.position == null)
				{
					this.position = newPosition;
					this.Refresh();
				}
			}
			catch { }
		}

		public override void StartPositionPoll()
		{
			// Has no effect while a burst is running, and the counter then keeps its current
			// count.
			this.StartPollTimer();
		}

		public override void FailedResponse()
        {
			this.failedResponses++;
			// From the third failure on, every further failure sets position to 0 and republishes
			// both states.
			if (this.failedResponses >= 3)
			{
				this.position = 0;
				this.UpdatePosition();
				this.UpdateInitialized();
			}
		}

		public override void Dispose()
		{
			// Stops the poll timer and removes the component from the registry, so ComponentUtil
			// no longer hands it a listener.
			this.StopPollTimer();
			ComponentUtil.Unregister(this);
		}
	}
}
