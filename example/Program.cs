// Does the control-system program's part: creates the command processor and the endpoints named
// on the command line, prints every event they raise and turns each line of stdin into a call.
//   example ADDRESS USER PASS ENDPOINT...         telnet to the gateway at ADDRESS
//   example --serial PORT USER PASS ENDPOINT...   serial line carried over TCP to 127.0.0.1:PORT
// ENDPOINT is motor:ID, group:GROUPID:FEEDBACKID or limited:ID.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;
using VelteRia;
using VelteRia.Components;

namespace Example
{
	public static class Program
	{
		private const ushort PROCESSOR_ID = 1;

		public static int Main(string[] args)
		{
			bool serial = args.Length > 0 && args[0] == "--serial";
			// "--serial PORT USER PASS" takes four arguments and "ADDRESS USER PASS" three, so
			// first is the index of the first endpoint, and user and pass are the two arguments
			// before it.
			int first = serial ? 4 : 3;
			if (args.Length < first)
			{
				Console.WriteLine("usage: example ADDRESS|--serial PORT USER PASS [motor:ID|group:GROUPID:FEEDBACKID|limited:ID]...");
				return 2;
			}
			string user = args[first - 2], pass = args[first - 1];

			CommandProcessor processor = new CommandProcessor();
			processor.OnConnectionChange += (s, e) => Console.WriteLine("connected {0}", e.Payload);
			processor.OnMotorList += (s, e) => e.payload.ForEach(m => Console.WriteLine("motor {0} \"{1}\" {2} groups [{3}]", m.id, m.name, m.type, string.Join(",", m.groups)));
			processor.OnGroupList += (s, e) => e.payload.ForEach(g => Console.WriteLine("group {0} \"{1}\" feedback {2}", g.id, g.name, g.feedbackMotor));

			List<Component> endpoints = new List<Component>();
			for (int i = first; i < args.Length; i++)
			{
				string[] spec = args[i].Split(':');
				// The 1-based number that stdin commands use for this endpoint. It is captured
				// once per loop pass, so each handler prints its own number.
				int n = endpoints.Count + 1;
				if (spec[0] == "limited" && spec.Length == 2)
				{
					EndpointLimitedComponent limited = new EndpointLimitedComponent();
					limited.OnInitializeChange += (s, e) => Console.WriteLine("{0} ready {1}", n, e.Payload);
					limited.Configure(PROCESSOR_ID, 0, spec[1], string.Empty);
					endpoints.Add(limited);
				}
				else if ((spec[0] == "motor" && spec.Length == 2) || (spec[0] == "group" && spec.Length == 3))
				{
					EndpointComponent endpoint = new EndpointComponent();
					endpoint.OnInitializeChange += (s, e) => Console.WriteLine("{0} ready {1}", n, e.Payload);
					endpoint.OnPositionChange += (s, e) => Console.WriteLine("{0} position {1}", n, e.Payload);
					// Type 0 addresses one motor by its ID. Type 1 addresses a group: the feedback
					// motor's ID goes where the motor ID would, and the group ID comes last.
					if (spec[0] == "motor")
						endpoint.Configure(PROCESSOR_ID, 0, spec[1], string.Empty);
					else
						endpoint.Configure(PROCESSOR_ID, 1, spec[2], spec[1]);
					endpoints.Add(endpoint);
				}
				else
				{
					Console.WriteLine("unknown endpoint: {0}", args[i]);
					return 2;
				}
			}

			if (serial)
			{
				TcpClient line = new TcpClient();
				// args[1] is PORT; int.Parse throws if it is not a number.
				line.Connect(IPAddress.Loopback, int.Parse(args[1]));
				NetworkStream stream = line.GetStream();
				processor.OnToDevice += (s, e) =>
				{
					// Like a serial port, a closed line takes what is sent and delivers nothing.
					try
					{
						// Latin1 maps each char to one byte and back, so text passes through
						// unchanged both ways, matching the read below.
						byte[] data = Encoding.Latin1.GetBytes(e.Payload);
						stream.Write(data, 0, data.Length);
					}
					catch (System.IO.IOException)
					{
					}
				};
				// Configured before the line is read, so that the login prompt finds the transport.
				processor.ConfigureRS232(PROCESSOR_ID, user, pass);
				// A background thread, so a blocked Read does not keep the process alive after
				// quit.
				new Thread(() =>
				{
					byte[] buffer = new byte[2048];
					int count;
					try
					{
						// Read returns 0 once the other end closes the connection, which ends the
						// loop.
						while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
							processor.FromDevice(Encoding.Latin1.GetString(buffer, 0, count));
					}
					catch (System.IO.IOException)
					{
					}
					Console.WriteLine("serial line closed");
				}) { IsBackground = true }.Start();
			}
			else
			{
				processor.Configure(PROCESSOR_ID, args[0], user, pass);
				processor.Connect();
			}

			string command;
			// End of stdin (null) ends the loop just as "quit" does.
			while ((command = Console.ReadLine()) != null && command.Trim() != "quit")
				Run(processor, endpoints, command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
			processor.Dispose();
			return 0;
		}

		private static void Run(CommandProcessor processor, List<Component> endpoints, string[] words)
		{
			if (words.Length == 0)
				return;
			// Whole-line commands are matched before a line is read as "N ACTION [X]".
			switch (string.Join(" ", words))
			{
				case "discover": processor.Discover(); return;
				case "refresh": processor.Refresh(); return;
				case "debug on": processor.SetDebug(1); return;
				case "debug off": processor.SetDebug(0); return;
				case "connect": processor.Connect(); return;
				case "disconnect": processor.Disconnect(); return;
			}

			int n;
			if (!int.TryParse(words[0], out n) || n < 1 || n > endpoints.Count || words.Length < 2)
			{
				Console.WriteLine("unknown command: {0}", string.Join(" ", words));
				return;
			}
			ushort x = 0;
			// X must be 0 to 65535. With no third word, x stays 0. Words after the third are
			// ignored.
			if (words.Length > 2 && !ushort.TryParse(words[2], out x))
			{
				Console.WriteLine("bad number: {0}", words[2]);
				return;
			}
			// Both endpoint kinds have the calls below; a limited one lacks relup, reldown and position.
			dynamic endpoint = endpoints[n - 1];
			try
			{
				// Three words select "ACTION X" and two select ACTION alone, so "to" without a
				// number or "up 5" falls to default.
				switch (words.Length == 2 ? words[1] : words[1] + " X")
				{
					case "up": endpoint.MoveUp(); break;
					case "down": endpoint.MoveDown(); break;
					case "stop": endpoint.MoveStop(); break;
					case "to X": endpoint.MoveTo(x); break;
					case "relup X": endpoint.MoveRelativeUp(x); break;
					case "reldown X": endpoint.MoveRelativeDown(x); break;
					case "ipnext": endpoint.MoveIPNext(); break;
					case "ipprev": endpoint.MoveIPPrev(); break;
					case "ip X": endpoint.MoveIP(x); break;
					case "ping": endpoint.StatusPing(); break;
					case "info": endpoint.StatusInfo(); break;
					case "position": endpoint.StatusPosition(); break;
					default: Console.WriteLine("unknown command: {0}", string.Join(" ", words)); break;
				}
			}
			catch (RuntimeBinderException)
			{
				// The dynamic call throws this when the endpoint has no such method.
				Console.WriteLine("not for endpoint {0}: {1}", n, words[1]);
			}
		}
	}
}
