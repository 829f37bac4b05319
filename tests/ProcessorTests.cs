using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Gateway;
using VelteRia;
using VelteRia.Components;
using Xunit;

namespace Tests
{
	/// <summary>
	/// What an endpoint last reported, and the first position it reported.
	/// </summary>
	public class Feedback
	{
		/// <summary>
		/// Each value stays at -1 until its first event, so "not yet reported" differs from a
		/// reported 0.
		/// </summary>
		public volatile int Ready = -1;
		public volatile int Position = -1;
		public volatile int FirstPosition = -1;
		/// <summary>
		/// This counter uses Interlocked, because an increment is a read followed by a write that
		/// volatile alone does not join.
		/// </summary>
		public int PositionEvents;

		public void OnReady(object sender, UInt16EventArgs args) { Ready = args.Payload; }

		public void OnPosition(object sender, UInt16EventArgs args)
		{
			// Only the first position event sets FirstPosition, which lets the startup test check
			// the initial report after later moves.
			if (FirstPosition < 0)
				FirstPosition = args.Payload;
			Position = args.Payload;
			Interlocked.Increment(ref PositionEvents);
		}
	}

	/// <summary>
	/// A sender of its own requests, listing what became of each.
	/// </summary>
	public class Recorder : IMainProcess
	{
		public readonly List<string> Results = new List<string>();

		/// <summary>
		/// Each entry joins the method and the response type, for example "sdn.move.stop
		/// FailResponse". The lock matters because Count is read by the waiting test.
		/// </summary>
		public void ProcessResponse(Request request, Response response) { lock (Results) Results.Add(request.method + " " + response.GetType().Name); }
		public void StartPositionPoll() { lock (Results) Results.Add("poll"); }
		public void FailedResponse() { lock (Results) Results.Add("failed"); }
		public int Count { get { lock (Results) return Results.Count; } }
	}

	/// <summary>
	/// The gateway stand-in, a processor on telnet and one on the serial line with their
	/// endpoints, joined as the example joins them, all registered and initialized.
	/// </summary>
	public class GatewayFixture : IDisposable
	{
		public readonly GatewayData Data;
		public readonly CommandProcessor Telnet = new CommandProcessor();
		public readonly CommandProcessor Serial = new CommandProcessor();
		/// <summary>
		/// Connection payloads are kept in arrival order, so the disconnect test can check that the
		/// last two are 0 and then 1.
		/// </summary>
		public readonly List<ushort> TelnetConnection = new List<ushort>();
		public readonly EndpointComponent A1, B2, Group, Unknown, SerialC3;
		public readonly EndpointLimitedComponent Limited;
		public readonly Dictionary<object, Feedback> Feedback = new Dictionary<object, Feedback>();
		private readonly TcpClient line = new TcpClient();

		public GatewayFixture()
		{
			Data = GatewayData.Load(Path.Combine(AppContext.BaseDirectory, "gateway.json"));
			new Gateway.Gateway(Data).Start();

			// Processor 1 is the telnet processor and 2 the serial one. Type 1 with group G1 makes
			// Group, and ZZ is the motor the tests expect not to become ready.
			A1 = Endpoint(1, 0, "A1", "");
			B2 = Endpoint(1, 0, "B2", "");
			Group = Endpoint(1, 1, "A1", "G1");
			Unknown = Endpoint(1, 0, "ZZ", "");
			SerialC3 = Endpoint(2, 0, "C3", "");
			// Limited gets only a ready handler and shares motor B2 with the B2 endpoint.
			Limited = new EndpointLimitedComponent();
			Feedback[Limited] = new Feedback();
			Limited.OnInitializeChange += Feedback[Limited].OnReady;
			Limited.Configure(1, 0, "B2", "");

			Telnet.OnConnectionChange += (s, e) => { lock (TelnetConnection) TelnetConnection.Add(e.Payload); };
			Telnet.Configure(1, "127.0.0.1", Data.user, Data.password);
			Telnet.Connect();

			line.Connect(IPAddress.Loopback, Data.serialPort);
			NetworkStream stream = line.GetStream();
			// Each outgoing payload is written as Latin1, one byte per character, matching how the
			// reader decodes.
			Serial.OnToDevice += (s, e) => stream.Write(Encoding.Latin1.GetBytes(e.Payload));
			// Configured before the line is read, so that the login prompt finds the transport.
			Serial.ConfigureRS232(2, Data.user, Data.password);
			// The reader stops when Read returns 0 or throws IOException after Dispose closes the
			// line. Being a background thread, it does not hold the process open.
			new Thread(() =>
			{
				byte[] buffer = new byte[2048];
				int count;
				try
				{
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
						Serial.FromDevice(Encoding.Latin1.GetString(buffer, 0, count));
				}
				catch (IOException)
				{
				}
			}) { IsBackground = true }.Start();

			// Unknown is left out, since it is not expected to become ready at startup.
			WaitFor(() => Of(A1).Ready == 1 && Of(B2).Ready == 1 && Of(Group).Ready == 1 && Of(Limited).Ready == 1 && Of(SerialC3).Ready == 1, 20000);
		}

		public Feedback Of(object endpoint)
		{
			return Feedback[endpoint];
		}

		private EndpointComponent Endpoint(ushort processor, ushort type, string deviceID, string groupID)
		{
			EndpointComponent endpoint = new EndpointComponent();
			Feedback feedback = new Feedback();
			Feedback[endpoint] = feedback;
			endpoint.OnInitializeChange += feedback.OnReady;
			endpoint.OnPositionChange += feedback.OnPosition;
			endpoint.Configure(processor, type, deviceID, groupID);
			return endpoint;
		}

		public static void WaitFor(Func<bool> condition, int milliseconds = 12000)
		{
			// WaitFor polls every 20 ms up to the deadline, then asserts once more, so a timeout
			// fails the test instead of returning quietly.
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition() && DateTime.Now < end)
				Thread.Sleep(20);
			Assert.True(condition());
		}

		public void Dispose()
		{
			Telnet.Dispose();
			Serial.Dispose();
			line.Close();
		}
	}

	[CollectionDefinition("gateway")]
	public class GatewayCollection : ICollectionFixture<GatewayFixture> { }

	[Collection("gateway")]
	public class ProcessorTests
	{
		private readonly GatewayFixture f;

		public ProcessorTests(GatewayFixture fixture)
		{
			f = fixture;
		}

		private int Caller(string motor)
		{
			return 100 - f.Data.motors.Find(x => x.id == motor).position;
		}

		private void MoveAndSee(EndpointComponent endpoint, Action move, int position, int milliseconds = 12000)
		{
			move();
			// Only Position is watched, so a move to where the endpoint already stands passes at
			// once.
			GatewayFixture.WaitFor(() => f.Of(endpoint).Position == position, milliseconds);
		}

		[Fact]
		public void EndpointsInitializeWithTheGatewaysPositionOnTheCallersScale()
		{
			Assert.Equal(80, f.Of(f.A1).FirstPosition);
			Assert.Equal(100, f.Of(f.B2).FirstPosition);
			Assert.Equal(80, f.Of(f.Group).FirstPosition);
		}

		[Fact]
		public void EachMoveBringsBackThePositionTheGatewayReaches()
		{
			// Each move starts where the last one stopped, so the expected values form a chain:
			// 30, up to 100, down to 0, then the IP steps.
			MoveAndSee(f.A1, () => f.A1.MoveTo(30), 30);
			MoveAndSee(f.A1, f.A1.MoveUp, 100);
			MoveAndSee(f.A1, f.A1.MoveDown, 0);
			MoveAndSee(f.A1, () => f.A1.MoveIP(2), 50);
			MoveAndSee(f.A1, f.A1.MoveIPNext, 25);
			MoveAndSee(f.A1, f.A1.MoveIPPrev, 50);
			f.A1.MoveStop();
			f.A1.StatusPosition();
			Thread.Sleep(500);
			Assert.Equal(50, f.Of(f.A1).Position);
			Assert.Equal(50, Caller("A1"));
		}

		[Fact]
		public void RelativeMoveIsSeenThroughThePositionPoll()
		{
			MoveAndSee(f.B2, () => f.B2.MoveTo(50), 50);
			// 100 pulses are 10 percent; the reply carries no position, the poll does.
			MoveAndSee(f.B2, () => f.B2.MoveRelativeDown(100), 40, 15000);
		}

		[Fact]
		public void GroupMovesItsMembersAndReportsItsFeedbackMotor()
		{
			MoveAndSee(f.Group, () => f.Group.MoveTo(15), 15);
			// Ping and info address the group, so no failed reply forces the position to 0.
			f.Group.StatusPing();
			f.Group.StatusInfo();
			f.Group.StatusPing();
			Recorder recorder = new Recorder();
			// This ping goes behind the group's status requests, so its reply gives those earlier
			// requests time to be answered before the position is checked.
			f.Telnet.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING));
			GatewayFixture.WaitFor(() => recorder.Count == 1);
			Assert.Equal(15, f.Of(f.Group).Position);
			// Both members, B2 and A1, read back 15, which shows the group move reached each of
			// them.
			MoveAndSee(f.B2, f.B2.StatusPosition, 15);
			MoveAndSee(f.A1, f.A1.StatusPosition, 15);
		}

		[Fact]
		public void LimitedEndpointIsReadyAndItsMovesReachTheGateway()
		{
			Assert.Equal(1, f.Of(f.Limited).Ready);
			f.Limited.MoveTo(85);
			// Limited drives B2, so B2's status request shows the move.
			MoveAndSee(f.B2, f.B2.StatusPosition, 85);
		}

		[Fact]
		public void SerialLineInitializesAndMoves()
		{
			Assert.Equal(10, f.Of(f.SerialC3).FirstPosition);
			MoveAndSee(f.SerialC3, () => f.SerialC3.MoveTo(35), 35);
		}

		[Fact]
		public void UnknownMotorReportsReadyAtZeroAfterThreeFailedReplies()
		{
			Assert.NotEqual(1, f.Of(f.Unknown).Ready);
			// Ping and info add failed replies to those from startup. The endpoint is then
			// expected to report ready with position 0.
			f.Unknown.StatusPing();
			f.Unknown.StatusInfo();
			GatewayFixture.WaitFor(() => f.Of(f.Unknown).Ready == 1);
			Assert.Equal(0, f.Of(f.Unknown).Position);
		}

		[Fact]
		public void MoveQueuedBehindStatusRequestsIsSentFirst()
		{
			Recorder recorder = new Recorder();
			for (int i = 0; i < 3; i++)
				f.Telnet.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "C3", SystemMap.UAI, InterfaceMap.STATUS, MethodMap.POSITION));
			// The move is given 0 as its second argument and is expected to finish before at least
			// one of the three status requests queued ahead of it. Its failed reply is followed
			// directly by a poll start.
			f.Telnet.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "C3", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.STOP), 0);

			GatewayFixture.WaitFor(() => recorder.Count == 5);
			Assert.True(recorder.Results.IndexOf("sdn.move.stop FailResponse") < 3);
			Assert.Equal("poll", recorder.Results[recorder.Results.IndexOf("sdn.move.stop FailResponse") + 1]);
			Assert.Equal(3, recorder.Results.FindAll(x => x == "sdn.status.position StandardResponse").Count);
		}

		[Fact]
		public void FalseResultIsAFailure()
		{
			Recorder recorder = new Recorder();
			// With 9 as its IP number, the move is expected to end in FailedResponse, not in a
			// response passed to ProcessResponse.
			f.Telnet.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "C3", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.IP, new List<Parameter> { new NumParameter(9) }), 0);
			GatewayFixture.WaitFor(() => recorder.Count == 1);
			Assert.Equal("failed", recorder.Results[0]);
		}

		[Fact]
		public void UnansweredRequestTimesOutAndTheNextIsSent()
		{
			// Nothing reads OnToDevice here, so no reply ever comes.
			using (CommandProcessor processor = new CommandProcessor())
			{
				List<string> sent = new List<string>();
				processor.OnToDevice += (s, e) => { lock (sent) sent.Add(e.Payload); };
				processor.ConfigureRS232(3, "admin", "shades");
				Recorder recorder = new Recorder();
				processor.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.STATUS, MethodMap.PING));
				processor.Enqueue(Builder.GetRequest(recorder, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.STATUS, MethodMap.INFO));
				// Only the first request has been sent, while the second waits for it to finish.
				Assert.Single(sent);

				// The first request fails within six seconds, and only then is info sent as the
				// second message.
				GatewayFixture.WaitFor(() => recorder.Count == 1, 6000);
				Assert.Equal("failed", recorder.Results[0]);
				lock (sent)
					Assert.Contains("sdn.status.info", sent[1]);
			}
		}

		[Fact]
		public void DisconnectMakesEndpointsNotReadyAndConnectBringsThemBack()
		{
			f.Telnet.Disconnect();
			GatewayFixture.WaitFor(() => f.Of(f.A1).Ready == 0 && f.Of(f.Limited).Ready == 0);
			f.Telnet.Connect();
			GatewayFixture.WaitFor(() => f.Of(f.A1).Ready == 1 && f.Of(f.Limited).Ready == 1 && f.Of(f.A1).Position == Caller("A1"));
			lock (f.TelnetConnection)
				Assert.Equal(new ushort[] { 0, 1 }, f.TelnetConnection.GetRange(f.TelnetConnection.Count - 2, 2));
		}

		[Fact]
		public void RefreshSendsTheFeedbackAgain()
		{
			int before = f.Of(f.A1).PositionEvents;
			f.Telnet.Refresh();
			// No wait comes before this check, so Refresh must raise at least one position event
			// before it returns.
			Assert.True(f.Of(f.A1).PositionEvents > before);
			Assert.Equal(1, f.Of(f.A1).Ready);
		}

		[Fact]
		public void DiscoveryListsTheGatewaysMotorsAndGroups()
		{
			List<MotorInfo> motors = null;
			List<GroupInfo> groups = null;
			// The handlers are added to the shared processor.
			f.Telnet.OnMotorList += (s, e) => motors = e.payload;
			f.Telnet.OnGroupList += (s, e) => groups = e.payload;
			f.Telnet.Discover();

			// Only the group list is awaited, so the motor list must already be set by the time it
			// arrives.
			GatewayFixture.WaitFor(() => groups != null);
			Assert.Equal(new[] { "A1", "B2", "C3" }, motors.ConvertAll(x => x.id));
			Assert.Equal("Kitchen", motors[1].name);
			Assert.Equal("venetian", motors[2].type);
			Assert.Equal(new[] { "G2" }, motors[2].groups);
			Assert.Equal(new[] { "G1", "G2" }, groups.ConvertAll(x => x.id));
			Assert.Equal("Downstairs", groups[0].name);
			Assert.Equal("A1", groups[0].feedbackMotor);
		}
	}
}
