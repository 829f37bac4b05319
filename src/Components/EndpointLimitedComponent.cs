/*
 * Sends movement and status commands for one device or one group, chosen at configuration time.
 * Configure turns the numeric type into a ParamMap and registers the component. Each command then
 * builds a request through Builder and hands it to the listener, addressed by the device ID when
 * the type is TARGET and by the group ID otherwise. Requests are dropped until
 * RegisterComponentListener supplies a listener. No responses are tracked, since the response,
 * poll and failure hooks do nothing, and initialized state is reported only through
 * OnInitializeChange.
 */
using System.Collections.Generic;

using CCI_Library;
using Newtonsoft.Json;
using VelteRia;

namespace VelteRia.Components {
	public class EndpointLimitedComponent : Component {
		private IComponentListener listener;
		private ParamMap type;

		public event UInt16EventHandler OnInitializeChange;

		public EndpointLimitedComponent() {
			listener = null;
			type = ParamMap.TARGET;
			deviceID = string.Empty;
			groupID = string.Empty;
			ComponentUtil.GetNextSeqID(this);
		}

		/// <summary>
		/// Register runs after all fields are set, so the component is fully configured by the time
		/// it is registered.
		/// </summary>
		public void Configure(ushort commandProcessorID, ushort type, string deviceID, string groupID) {
			this.commandProcessorID = commandProcessorID;
			this.type = ParamMap.Find(type);
			this.deviceID = deviceID;
			this.groupID = groupID;
			ComponentUtil.Register(this);
		}

		public void StatusPing() {
			// Status queries are enqueued with priority 1, while every move command uses priority
			// 0.
			Request request = Builder.GetRequest(this, type, (type == ParamMap.TARGET) ? deviceID : groupID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING);
			Enqueue(request, 1);
		}

		public void StatusInfo() {
			Request request = Builder.GetRequest(this, type, (type == ParamMap.TARGET) ? deviceID : groupID, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.INFO);
			Enqueue(request, 1);
		}

		public void MoveUp() {
			if (IsInitialized()) {
				// For TARGET the device ID is used and for any other kind the group ID, as in the
				// status queries.
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				// Each move carries a SeqParameter with the component's seqID after the
				// destination parameter.
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.UP, new List<Parameter> {
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveDown() {
			if (IsInitialized()) {
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.DOWN, new List<Parameter> {
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveStop() {
			if (IsInitialized()) {
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.STOP, new List<Parameter> {
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveTo(ushort position) {
			if (IsInitialized()) {
				// The percentage is inverted before sending, so 30 is sent as 70 and 0 as 100, and
				// TypeMap.PERCENT marks it as a percent. A value above 100 wraps in the ushort
				// cast, so 150 becomes 65486.
				position = (ushort)(100 - position);
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.TO, new List<Parameter> {
					new PositionParameter(position),
					new TypeParameter(TypeMap.PERCENT.cmd),
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveIPNext() {
			if (IsInitialized()) {
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.NEXT, new List<Parameter> {
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveIPPrev() {
			if (IsInitialized()) {
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.PREV, new List<Parameter> {
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		public void MoveIP(ushort num) {
			if (IsInitialized()) {
				string id = (type == ParamMap.TARGET) ? deviceID : groupID;
				Request request = Builder.GetRequest(this, type, id, SystemMap.UAI, InterfaceMap.MOVE, MethodMap.IP, new List<Parameter> {
					new NumParameter(num),
					new SeqParameter(seqID)
				});
				Enqueue(request, 0);
			}
		}

		private void Enqueue(Request request) {
			if (listener != null) {
				listener.Enqueue(request);
			}
		}

		/// <summary>
		/// With no listener registered, the request is discarded without notice.
		/// </summary>
		private void Enqueue(Request request, ushort priority) {
			if (listener != null) {
				listener.Enqueue(request, priority);
			}
		}

		private void Debug(string msg) {
			if (listener != null) {
				listener.Debug(msg);
			}
		}

		/// <summary>
		/// The state is converted with CrestronSimplPlusHelper.ToCrestronBool before it is raised,
		/// and with no subscriber nothing happens.
		/// </summary>
		private void UpdateInitialized(bool state) {
			if (OnInitializeChange != null) {
				OnInitializeChange(this, new UInt16EventArgs(CrestronSimplPlusHelper.ToCrestronBool(state)));
			}
		}

		// Methods.
		public override void RegisterComponentListener(IComponentListener requester) {
			this.listener = requester;
		}

		public override void Poll() {
		}

		/// <summary>
		/// Reinitialize reports false, while Refresh and GetInitialized report true, and none of
		/// them send a request.
		/// </summary>
		public override void Reinitialize() {
			UpdateInitialized(false);
		}

		public override void Refresh() {
			UpdateInitialized(true);
		}

		public override void GetInitialized() {
			UpdateInitialized(true);
		}

		/// <summary>
		/// Always true, so the checks in the move methods never block a command.
		/// </summary>
		public override bool IsInitialized() {
			return true;
		}

		public override void ProcessResponse(Request request, Response response) {
		}

		public override void ProcessSeqResponse(SeqResponse response) {
		}

		public override void StartPositionPoll() {
		}

		public override void FailedResponse() {
		}

		/// <summary>
		/// Undoes the registration made in Configure.
		/// </summary>
		public override void Dispose() {
			ComponentUtil.Unregister(this);
		}
	}
}
