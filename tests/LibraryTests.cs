using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VelteRia;
using Xunit;

namespace Tests
{
	public class BuilderTests
	{
		[Fact]
		public void DestinationComesFirstAndCallersListIsLeftAsItWas()
		{
			// The caller's list holds two parameters and the request should hold three with the
			// group first, so the list must still count two afterward for GetRequest to have
			// copied it rather than inserted into it.
			List<Parameter> extra = new List<Parameter> { new PositionParameter(70), new SeqParameter(3) };
			Request request = Builder.GetRequest(null, ParamMap.GROUP, "G1", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.TO, extra);

			Assert.Equal("sdn.move.to", request.method);
			Assert.Equal("G1", Assert.IsType<GroupParameter>(request.@params[0]).groupID);
			Assert.Equal(3, request.@params.Count);
			Assert.Equal(2, extra.Count);
		}

		[Fact]
		public void WrongValueTypeThrowsAndUnknownKeyGivesNull()
		{
			// A string given for the position key throws InvalidCastException instead of being
			// converted, while a null key returns null.
			Assert.Throws<InvalidCastException>(() => Builder.GetParameter(ParamMap.POSITION, "70"));
			Assert.Null(Builder.GetParameter(null, "A1"));
		}
	}

	public class RequestTests
	{
		[Fact]
		public void JsonHoldsMethodParamsInOrderAndRisingIds()
		{
			// The target comes first, followed by the extra parameters in list order.
			Request first = Builder.GetRequest(null, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.MOVE, MethodMap.IP, new List<Parameter> { new NumParameter(2), new SeqParameter(5) });
			Request second = Builder.GetRequest(null, ParamMap.TARGET, "A1", SystemMap.UAI, InterfaceMap.STATUS, MethodMap.POSITION);

			JObject json = JObject.Parse(first.ToString());
			Assert.Equal("sdn.move.ip", (string)json["method"]);
			// Compact formatting makes this an exact text comparison, so the order and spelling of
			// each key count.
			Assert.Equal("[{\"targetID\":\"A1\"},{\"num\":2},{\"seq\":5}]", json["params"].ToString(Newtonsoft.Json.Formatting.None));
			Assert.Equal(first.id, (uint)json["id"]);
			// Requests built later are expected to carry larger ids.
			Assert.True(second.id > first.id);
		}
	}

	public class JsonHelperTests
	{
		[Fact]
		public void ObjectsAndArraysPassPartialScalarAndBrokenTextFail()
		{
			// Whitespace around an object is accepted, but a bare number, truncated text, a
			// trailing comma with an extra brace and null are all rejected.
			Assert.True(JsonHelper.IsValidJson(" {\"id\":1,\"result\":20}\r\n"));
			Assert.True(JsonHelper.IsValidJson("[\"A1\",\"B2\"]"));
			Assert.False(JsonHelper.IsValidJson("{\"id\":1,\"res"));
			Assert.False(JsonHelper.IsValidJson("20"));
			Assert.False(JsonHelper.IsValidJson("{\"id\":1,}}"));
			Assert.False(JsonHelper.IsValidJson(null));
		}
	}

	public class RS232TransportTests : IRS232Listener, ITransportListener
	{
		private readonly List<string> toDevice = new List<string>();
		private readonly List<string> received = new List<string>();

		void IRS232Listener.ToDevice(string msg) { toDevice.Add(msg); }
		void ITransportListener.DataReceived(string msg, int length) { received.Add(msg); }

		[Fact]
		public void AnswersLoginPromptsAndPassesRepliesWithCarriageReturnsOnly()
		{
			RS232TransportComm transport = new RS232TransportComm(this);
			transport.Configure(this, "admin", "shades");

			// Each login prompt is answered from the configured user and password, each ending in
			// a carriage return.
			transport.FromDevice("Username:\r\n");
			transport.FromDevice("Password:\r\n");
			// Half of a reply is held back, so nothing is delivered until the second half arrives.
			transport.FromDevice("{\"id\":1,");
			Assert.Empty(received);
			transport.FromDevice("\"result\":20}\r\n");

			Assert.Equal(new[] { "admin\r", "shades\r" }, toDevice);
			// The joined reply keeps its carriage return but loses the line feed.
			Assert.Equal(new[] { "{\"id\":1,\"result\":20}\r" }, received);
		}
	}

	public class TelnetTransportTests : ITCPTransportListener
	{
		private readonly List<string> received = new List<string>();

		/// <summary>
		/// The same lock guards the wait condition, which reads the list while replies are still
		/// arriving.
		/// </summary>
		void ITransportListener.DataReceived(string msg, int length) { lock (received) received.Add(msg); }
		void ITCPTransportListener.ConnectStatusChange(bool state) { }
		void ITCPTransportListener.ErrorChange(string error) { }

		[Fact]
		public void RepliesThatShareAReadOrFollowOtherTextArePassedOn()
		{
			// A loopback address of its own, as the gateway stand-in holds port 23 on 127.0.0.1.
			TcpListener server = new TcpListener(IPAddress.Parse("127.0.0.2"), 23);
			server.Start();
			TelnetTransportComm transport = new TelnetTransportComm();
			transport.Configure(this, "admin", "shades");
			transport.SetIPAddress("127.0.0.2");
			transport.Connect();
			using (Socket socket = server.AcceptSocket())
			{
				// One write carries two replies and a line that is not JSON, and the second write
				// follows 200 ms later. The test waits for id 3, then checks that id 2 was not
				// lost to sharing a read with id 1.
				socket.Send(Encoding.Latin1.GetBytes("{\"id\":1,\"result\":20}\r\n{\"id\":2,\"result\":30}\r\nNotice\r\n"));
				Thread.Sleep(200);
				socket.Send(Encoding.Latin1.GetBytes("{\"id\":3,\"result\":40}\r\n"));
				// WaitFor asserts at its deadline, so the test fails if id 3 has not come within
				// three seconds.
				GatewayFixture.WaitFor(() => { lock (received) return string.Concat(received).Contains("\"id\":3"); }, 3000);
			}
			transport.Disconnect();
			server.Stop();
			Assert.Contains("\"id\":2", string.Concat(received));
		}
	}
}
