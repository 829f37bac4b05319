/*
 * Runs every request from the endpoints and from discovery through two queues and the transport,
 * one at a time. Enqueue puts a request in the move queue (priority 0) or the status queue, and
 * SendNext sends the next one when nothing is in flight, with a reply timer running. DataReceived
 * splits the incoming text into messages. A message with a method goes to the components by seq;
 * any other message must carry the id of the request in flight, and it is typed and handed to that
 * request's sender before the next request goes out. queueLock guards the queues, inFlight and the
 * timer across the enqueue, reply and timer threads.
 */
using System;
using System.Collections.Generic;

using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace VelteRia
{
	/// <summary>
	/// Main driver: queues the endpoints' requests, sends one at a time through the telnet or
	/// RS-232 transport, and hands each reply back to the sender of its request. Endpoints whose
	/// commandProcessorID is this listenerID are its components.
	/// </summary>
	public class CommandProcessor : IComponentListener, ITCPTransportListener, IRS232Listener, IMainProcess, IDisposable
	{
		/// <summary>
		/// Milliseconds a sent request may wait for its reply before its sender gets
		/// FailedResponse.
		/// </summary>
		private const int REPLY_TIMEOUT = 3000;

		public event UInt16EventHandler OnConnectionChange = null;
		public event StringEventHandler OnToDevice = null;
		public event MotorListEventHandler OnMotorList = null;
		public event GroupListEventHandler OnGroupList = null;

		/// <summary>
		/// Set by Configure or ConfigureRS232. Until then it is 0, and that value also selects the
		/// components and tags the debug lines.
		/// </summary>
		public ushort listenerID { get; private set; }

		private ITransport transport;
		private bool connected;
		private bool registered;
		private bool debug;

		// Moves (priority 0) go before every queued status request (priority 1).
		private Queue<Request> moveQueue;
		private Queue<Request> statusQueue;
		/// <summary>
		/// The one request waiting for its reply, or null when the next request may go out.
		/// </summary>
		private Request inFlight;
		private CTimer replyTimer;
		private CCriticalSection queueLock;

		private List<MotorInfo> motors;
		private List<GroupInfo> groups;
		/// <summary>
		/// Discovery requests not yet answered or failed; the lists are raised when it drops to 0.
		/// </summary>
		private int discoveryPending;

		public CommandProcessor()
		{
			this.transport = null;
			this.connected = false;
			this.registered = false;
			this.debug = false;

			this.moveQueue = new Queue<Request>();
			this.statusQueue = new Queue<Request>();
			this.inFlight = null;
			this.replyTimer = null;
			this.queueLock = new CCriticalSection();

			this.motors = new List<MotorInfo>();
			this.groups = new List<GroupInfo>();
			this.discoveryPending = 0;

			// The static event keeps a reference to this processor until Dispose removes the
			// handler.
			ComponentUtil.OnRegistrationFinished += this.RegistrationFinished;
		}

		#region Configuration

		public void Configure(ushort id, string ip, string user, string pass)
		{
			this.listenerID = id;
			TelnetTransportComm telnet = new TelnetTransportComm();
			telnet.Configure(this, user, pass);
			telnet.SetIPAddress(ip);
			this.transport = telnet;
		}

		/// <summary>
		/// The serial line counts as connected from here on.
		/// </summary>
		public void ConfigureRS232(ushort id, string user, string pass)
		{
			this.listenerID = id;
			this.transport = new RS232TransportComm(this);
			this.transport.Configure(this, user, pass);
			// Reports the serial line as connected at once, so the components initialize here if
			// registration has already finished.
			this.ConnectStatusChange(true);
		}

		public void SetDebug(ushort value)
		{
			this.debug = value != 0;
		}

		#endregion //Configuration

		#region Connection

		public void Connect()
		{
			// Does nothing for any other transport, and before Configure, because a null transport
			// fails the is test.
			if (this.transport is ITCPTransport)
				((ITCPTransport)this.transport).Connect();
		}

		public void Disconnect()
		{
			if (this.transport is ITCPTransport)
				((ITCPTransport)this.transport).Disconnect();
		}

		public void FromDevice(string msg)
		{
			if (this.transport is IRS232Transport)
				((IRS232Transport)this.transport).FromDevice(msg);
		}

		public void ToDevice(string msg)
		{
			// This is how outgoing text leaves; with no subscriber it is dropped.
			if (this.OnToDevice != null)
				this.OnToDevice(this, new StringEventArgs(msg));
		}

		public void ConnectStatusChange(bool state)
		{
			this.connected = state;
			if (this.OnConnectionChange != null)
				this.OnConnectionChange(this, new UInt16EventArgs(CCI_Library.CrestronSimplPlusHelper.ToCrestronBool(state)));

			if (state)
			{
				this.InitializeComponents();
			}
			else
			{
				// On a drop, the queued requests and the one in flight are discarded without
				// FailedResponse, and the timer is stopped.
				try
				{
					this.queueLock.Enter();
					this.moveQueue.Clear();
					this.statusQueue.Clear();
					this.inFlight = null;
					this.StopReplyTimer();
				}
				finally
				{
					this.queueLock.Leave();
				}
				// Components are reinitialized after the lock is released.
				foreach (Component component in ComponentUtil.GetComponents(this.listenerID))
					component.Reinitialize();
			}
		}

		public void ErrorChange(string error)
		{
			this.Debug(error);
		}

		private void RegistrationFinished(object sender, EventArgs args)
		{
			ComponentUtil.RegisterComponentListener(this);
			this.registered = true;
			this.InitializeComponents();
		}

		private void InitializeComponents()
		{
			// Both flags are needed, so components initialize on whichever of registration and
			// connection comes second.
			if (this.registered && this.connected)
			{
				foreach (Component component in ComponentUtil.GetComponents(this.listenerID))
					component.GetInitialized();
			}
		}

		/// <summary>
		/// Sends the feedback of every component again.
		/// </summary>
		public void Refresh()
		{
			foreach (Component component in ComponentUtil.GetComponents(this.listenerID))
				component.Refresh();
		}

		#endregion //Connection

		#region Queue

		public void Enqueue(Request request)
		{
			this.Enqueue(request, 1);
		}

		public void Enqueue(Request request, ushort priority)
		{
			try
			{
				this.queueLock.Enter();
				// Any priority other than 0 counts as a status request. SendNext runs under the
				// lock, so a request enqueued while idle goes out at once.
				if (priority == 0)
					this.moveQueue.Enqueue(request);
				else
					this.statusQueue.Enqueue(request);
				this.SendNext();
			}
			finally
			{
				this.queueLock.Leave();
			}
		}

		/// <summary>
		/// Called with queueLock held; sends nothing while a request waits for its reply.
		/// </summary>
		private void SendNext()
		{
			if (this.inFlight != null)
				return;

			Request request = null;
			// Moves drain first. With status request A queued, a move B enqueued while C is in
			// flight goes out after C, ahead of A.
			if (this.moveQueue.Count > 0)
				request = this.moveQueue.Dequeue();
			else if (this.statusQueue.Count > 0)
				request = this.statusQueue.Dequeue();
			if (request == null)
				return;

			this.inFlight = request;
			// The callback captures this request, so a timer that fires late can be told apart
			// from the one for the current request.
			this.replyTimer = new CTimer(x => this.ReplyTimeout(request), REPLY_TIMEOUT);
			string msg = request.ToString();
			this.Debug("Sent: " + msg);
			this.transport.SendMessage(msg);
		}

		private void StopReplyTimer()
		{
			if (this.replyTimer != null)
			{
				this.replyTimer.Stop();
				this.replyTimer.Dispose();
				this.replyTimer = null;
			}
		}

		private void ReplyTimeout(Request request)
		{
			try
			{
				this.queueLock.Enter();
				// A timeout whose request was already answered or cleared finds a different or
				// null inFlight and does nothing.
				if (this.inFlight != request)
					return;
				this.Debug("No reply to request " + request.id);
				this.inFlight = null;
				this.StopReplyTimer();
				request.sender.FailedResponse();
				this.SendNext();
			}
			finally
			{
				this.queueLock.Leave();
			}
		}

		#endregion //Queue

		#region Replies

		/// <summary>
		/// The text may hold several messages, each ended by a carriage return.
		/// </summary>
		public void DataReceived(string msg, int length)
		{
			// A trailing line feed is removed by Trim. For example, "{a}\r\n{b}\r\n" gives two
			// messages and an empty part, which is skipped. Text that is not JSON, such as a
			// prompt, is only logged.
			foreach (string part in msg.Split('\r'))
			{
				string text = part.Trim();
				if (text.Length == 0)
					continue;
				this.Debug("Received: " + text);
				if (JsonHelper.IsValidJson(text))
				{
					try
					{
						this.ProcessMessage(text);
					}
					catch (Exception e)
					{
						// The exception is caught per message, so later messages in the same text
						// are still processed.
						this.Debug("ProcessMessage.Exception[" + e.Message + "]");
					}
				}
			}
		}

		private void ProcessMessage(string text)
		{
			JObject message = JToken.Parse(text) as JObject;
			// A JSON array or scalar is ignored.
			if (message == null)
				return;

			// A message with a method is a seq notification, not a reply, so it leaves inFlight
			// and the queues untouched.
			if (message["method"] != null)
			{
				SeqResponse seqResponse = message.ToObject<SeqResponse>();
				foreach (Component component in ComponentUtil.GetComponents(this.listenerID))
				{
					if (component.seqID == seqResponse.@params.seq)
						component.ProcessSeqResponse(seqResponse);
				}
				return;
			}

			try
			{
				this.queueLock.Enter();
				Request request = this.inFlight;
				// A reply whose id is missing or belongs to an earlier request, for example one
				// that arrived after its timeout, is dropped.
				if (request == null || (uint?)message["id"] != request.id)
					return;
				this.inFlight = null;
				this.StopReplyTimer();

				Response response = ReadResponse(request, message);
				// An error reply, or a boolean result of false, counts as a failure; a result of
				// true is a success.
				if (response is ErrorResponse || (response is FailResponse && !((FailResponse)response).result))
				{
					request.sender.FailedResponse();
				}
				else
				{
					request.sender.ProcessResponse(request, response);
					// After a successful request whose method contains the move interface's name
					// between dots, the sender starts polling its position.
					if (request.method.Contains("." + InterfaceMap.MOVE.cmd + "."))
						request.sender.StartPositionPoll();
				}
				// The next request goes out only after this one is resolved.
				this.SendNext();
			}
			finally
			{
				this.queueLock.Leave();
			}
		}

		/// <summary>
		/// A reply is read as the type its shape fits.
		/// </summary>
		private static Response ReadResponse(Request request, JObject message)
		{
			// Error key gives ErrorResponse; boolean result FailResponse; array HeartbeatResponse
			// for ping, else GroupResponse; object MotorInfoResponse for info, else
			// GroupInfoResponse. A number or a missing result, such as {"id":5,"result":40}, gives
			// StandardResponse.
			if (message["error"] != null)
				return message.ToObject<ErrorResponse>();

			JToken result = message["result"];
			JTokenType type = result == null ? JTokenType.Null : result.Type;
			if (type == JTokenType.Boolean)
				return message.ToObject<FailResponse>();
			if (type == JTokenType.Array)
			{
				if (request.method.EndsWith("." + MethodMap.PING.cmd))
					return message.ToObject<HeartbeatResponse>();
				return message.ToObject<GroupResponse>();
			}
			if (type == JTokenType.Object)
			{
				if (request.method.EndsWith("." + MethodMap.INFO.cmd))
					return message.ToObject<MotorInfoResponse>();
				return message.ToObject<GroupInfoResponse>();
			}
			return message.ToObject<StandardResponse>();
		}

		#endregion //Replies

		#region Discovery

		/// <summary>
		/// Asks the gateway for all its motors and groups; OnMotorList and OnGroupList follow once
		/// every reply or failure is in.
		/// </summary>
		public void Discover()
		{
			this.motors = new List<MotorInfo>();
			this.groups = new List<GroupInfo>();
			// Counts the two first requests. Each follow-up raises the count before it is
			// enqueued, so the count cannot reach 0 early. With two motors and one group: 2 + 2
			// info + 2 group requests = 6 steps.
			this.discoveryPending = 2;
			this.Enqueue(Builder.GetRequest(this, ParamMap.TARGET, null, SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING));
			this.Enqueue(Builder.GetRequest(this, ParamMap.GROUP, null, SystemMap.UAI, InterfaceMap.GROUP, MethodMap.LIST));
		}

		public void ProcessResponse(Request request, Response response)
		{
			if (response is HeartbeatResponse)
			{
				foreach (string id in ((HeartbeatResponse)response).result)
				{
					this.motors.Add(new MotorInfo(id));
					this.DiscoveryRequest(ParamMap.TARGET, id, InterfaceMap.STATUS, MethodMap.INFO);
				}
			}
			else if (response is MotorInfoResponse)
			{
				// The motor is found by the targetID that its request carried.
				MotorInfo motor = this.motors.Find(x => x.id == ((TargetParameter)request.@params[0]).targetID);
				if (motor != null)
				{
					motor.name = ((MotorInfoResponse)response).result.name;
					motor.type = ((MotorInfoResponse)response).result.type;
				}
			}
			else if (response is GroupResponse && request.method.EndsWith("." + MethodMap.LIST.cmd))
			{
				foreach (string id in ((GroupResponse)response).result)
				{
					this.groups.Add(new GroupInfo(id));
					this.DiscoveryRequest(ParamMap.GROUP, id, InterfaceMap.GROUP, MethodMap.GET);
					this.DiscoveryRequest(ParamMap.GROUP, id, InterfaceMap.GROUP, MethodMap.MEMBERS);
				}
			}
			else if (response is GroupResponse)
			{
				string groupID = ((GroupParameter)request.@params[0]).groupID;
				GroupInfo group = this.groups.Find(x => x.id == groupID);
				List<string> members = ((GroupResponse)response).result;
				// The first member becomes the feedback motor; an empty member list leaves it
				// unset. Each known motor in the list gets this group id.
				if (group != null && members.Count > 0)
					group.feedbackMotor = members[0];
				foreach (MotorInfo motor in this.motors.FindAll(x => members.Contains(x.id)))
					motor.groups.Add(groupID);
			}
			else if (response is GroupInfoResponse)
			{
				GroupInfo group = this.groups.Find(x => x.id == ((GroupParameter)request.@params[0]).groupID);
				if (group != null)
					group.name = ((GroupInfoResponse)response).result.name;
			}
			// Every reply counts as one step, including one that matches no branch.
			this.DiscoveryStepDone();
		}

		public void FailedResponse()
		{
			// A failure also counts, so one missing reply does not hold back the lists; its entry
			// keeps its default values.
			this.DiscoveryStepDone();
		}

		public void StartPositionPoll()
		{ }

		private void DiscoveryRequest(ParamMap type, string id, InterfaceMap @interface, MethodMap method)
		{
			this.discoveryPending++;
			this.Enqueue(Builder.GetRequest(this, type, id, SystemMap.UAI, @interface, method));
		}

		private void DiscoveryStepDone()
		{
			this.discoveryPending--;
			if (this.discoveryPending == 0)
			{
				if (this.OnMotorList != null)
					this.OnMotorList(this, new MotorListEventArgs(this.motors));
				if (this.OnGroupList != null)
					this.OnGroupList(this, new GroupListEventArgs(this.groups));
			}
		}

		#endregion //Discovery

		public void Debug(string msg)
		{
			if (this.debug)
				CrestronConsole.PrintLine("VelteRia[{0}]: {1}", this.listenerID, msg);
		}

		public void Dispose()
		{
			// Stops the reply timer; the queues are left as they are, and then the transport is
			// disposed.
			ComponentUtil.OnRegistrationFinished -= this.RegistrationFinished;
			try
			{
				this.queueLock.Enter();
				this.StopReplyTimer();
			}
			finally
			{
				this.queueLock.Leave();
			}
			if (this.transport != null)
				this.transport.Dispose();
		}
	}
}
