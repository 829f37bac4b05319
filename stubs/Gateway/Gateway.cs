// Stand-in for the shade gateway, a device: it serves the library's JSON requests from the motors
// and groups in its data file, over telnet on 127.0.0.1:23 and over the serial line's port on the
// loopback (as a serial device server would). Motors reach a new position at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
	public class Motor
	{
		public string id { get; set; }
		public string name { get; set; }
		public string type { get; set; }
		/// <summary>0 is fully up, 100 fully down.</summary>
		public int position { get; set; }
		/// <summary>Intermediate positions, lowest first.</summary>
		public List<int> ip { get; set; }
	}

	public class Group
	{
		public string id { get; set; }
		public string name { get; set; }
		public List<string> members { get; set; }
	}

	public class GatewayData
	{
		public string user { get; set; }
		public string password { get; set; }
		public int serialPort { get; set; }
		public List<Motor> motors { get; set; }
		public List<Group> groups { get; set; }

		public static GatewayData Load(string path)
		{
			return JsonConvert.DeserializeObject<GatewayData>(File.ReadAllText(path));
		}
	}

	public class Gateway
	{
		public const int TELNET_PORT = 23;
		private const int ERROR_UNKNOWN_TARGET = 1;
		private const int ERROR_UNKNOWN_METHOD = 2;
		private const string MOVE = "sdn.move.";

		public GatewayData data { get; private set; }
		private readonly object state = new object();

		public Gateway(GatewayData data)
		{
			this.data = data;
		}

		/// <summary>
		/// Binds both ports and serves each connection on its own thread.
		/// </summary>
		public void Start()
		{
			Listen(TELNET_PORT, true);
			Listen(data.serialPort, false);
		}

		private void Listen(int port, bool telnet)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					Socket socket = listener.AcceptSocket();
					socket.NoDelay = true;
					new Thread(() => new Connection(this, socket, telnet).Run()) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Answers one request: the reply, then for a move with a seq the message that tells where
		/// the move ended.
		/// </summary>
		public List<string> Handle(JObject request)
		{
			JToken id = request["id"];
			string method = (string)request["method"];
			Dictionary<string, JToken> p = new Dictionary<string, JToken>();
			foreach (JObject param in (request["params"] as JArray ?? new JArray()).OfType<JObject>())
				foreach (JProperty property in param.Properties())
					p[property.Name] = property.Value;
			string targetID = p.ContainsKey("targetID") ? (string)p["targetID"] : null;
			string groupID = p.ContainsKey("groupID") ? (string)p["groupID"] : null;

			lock (state)
			{
				Motor motor = data.motors.Find(x => x.id == targetID);
				Group group = data.groups.Find(x => x.id == groupID);
				JToken result;
				switch (method)
				{
					case "sdn.status.ping":
						if (targetID == null && groupID == null)
							result = new JArray(data.motors.Select(x => x.id));
						else if (group != null)
							result = new JArray(group.members);
						else if (motor != null)
							result = new JArray(motor.id);
						else
							return Error(id, ERROR_UNKNOWN_TARGET);
						break;
					case "sdn.status.info":
						if (group != null)
							result = new JObject(new JProperty("name", group.name));
						else if (motor != null)
							result = new JObject(new JProperty("name", motor.name), new JProperty("type", motor.type));
						else
							return Error(id, ERROR_UNKNOWN_TARGET);
						break;
					case "sdn.status.position":
						if (motor == null)
							return Error(id, ERROR_UNKNOWN_TARGET);
						result = motor.position;
						break;
					case "sdn.group.list":
						result = new JArray(data.groups.Select(x => x.id));
						break;
					case "sdn.group.get":
						if (group == null)
							return Error(id, ERROR_UNKNOWN_TARGET);
						result = new JObject(new JProperty("name", group.name));
						break;
					case "sdn.group.members":
						if (group == null)
							return Error(id, ERROR_UNKNOWN_TARGET);
						result = new JArray(group.members);
						break;
					default:
						if (method == null || !method.StartsWith(MOVE))
							return Error(id, ERROR_UNKNOWN_METHOD);
						List<Motor> moved = targetID != null ? (motor != null ? new List<Motor> { motor } : null)
							: (group != null ? data.motors.FindAll(x => group.members.Contains(x.id)) : null);
						if (moved == null)
							return Error(id, ERROR_UNKNOWN_TARGET);
						bool? ok = Move(method.Substring(MOVE.Length), moved, p);
						if (ok == null)
							return Error(id, ERROR_UNKNOWN_METHOD);
						List<string> replies = new List<string> { Reply(id, ok.Value) };
						if (ok.Value && p.ContainsKey("seq") && moved.Count > 0)
						{
							JObject seq = new JObject(new JProperty("seq", p["seq"]), new JProperty("position", moved[0].position), new JProperty("eot", true));
							replies.Add(new JObject(new JProperty("method", method), new JProperty("params", seq)).ToString(Formatting.None));
						}
						return replies;
				}
				return new List<string> { Reply(id, result) };
			}
		}

		/// <summary>
		/// Gives false for an intermediate position that a motor lacks, null for an unknown move.
		/// </summary>
		private static bool? Move(string action, List<Motor> motors, Dictionary<string, JToken> p)
		{
			int num = p.ContainsKey("num") ? (int)p["num"] : 0;
			if (action == "ip" && motors.Any(m => num < 1 || num > m.ip.Count))
				return false;
			foreach (Motor m in motors)
			{
				switch (action)
				{
					case "up": m.position = 0; break;
					case "down": m.position = 100; break;
					case "stop": break;
					case "to": m.position = Clamp((int)p["position"]); break;
					case "relative":
						// Ten pulses a percent; up is toward 0.
						int percent = (int)p["value"] / 10;
						m.position = Clamp(m.position + ((string)p["direction"] == "up" ? -percent : percent));
						break;
					case "ip.next": m.position = m.ip.Where(x => x > m.position).DefaultIfEmpty(m.position).Min(); break;
					case "ip.prev": m.position = m.ip.Where(x => x < m.position).DefaultIfEmpty(m.position).Max(); break;
					case "ip": m.position = m.ip[num - 1]; break;
					default: return null;
				}
			}
			return true;
		}

		private static int Clamp(int position)
		{
			return Math.Max(0, Math.Min(100, position));
		}

		private static string Reply(JToken id, JToken result)
		{
			return new JObject(new JProperty("id", id), new JProperty("result", result)).ToString(Formatting.None);
		}

		private static List<string> Error(JToken id, int code)
		{
			return new List<string> { new JObject(new JProperty("id", id), new JProperty("error", code)).ToString(Formatting.None) };
		}
	}

	/// <summary>
	/// One client: the login, then its requests, with the ones that came before the login held
	/// until it ends. Each message goes out on its own, ended by CRLF, with a short gap after it.
	/// </summary>
	internal class Connection
	{
		private const int GAP = 50;
		private const byte IAC = 0xFF, WILL = 0xFB, DO = 0xFD, ECHO = 0x01, SUPPRESS_GO_AHEAD = 0x03;

		private readonly Gateway gateway;
		private readonly Socket socket;
		private readonly bool telnet;
		private readonly BlockingCollection<string> outgoing = new BlockingCollection<string>();
		private readonly StringBuilder input = new StringBuilder();
		private readonly List<string> held = new List<string>();
		private string user;
		private bool userGiven;
		private bool loggedIn;

		public Connection(Gateway gateway, Socket socket, bool telnet)
		{
			this.gateway = gateway;
			this.socket = socket;
			this.telnet = telnet;
		}

		public void Run()
		{
			new Thread(Write) { IsBackground = true }.Start();
			try
			{
				if (telnet)
					outgoing.Add(Encoding.Latin1.GetString(new byte[] { IAC, WILL, ECHO, IAC, DO, SUPPRESS_GO_AHEAD }));
				Send(telnet ? "User:" : "Username:");
				byte[] buffer = new byte[2048];
				int count;
				while ((count = socket.Receive(buffer)) > 0)
				{
					for (int i = 0; i < count; i++)
					{
						// The client's answers to the telnet options are three bytes each.
						if (buffer[i] == IAC)
							i += 2;
						else
							input.Append((char)buffer[i]);
					}
					if (!Read())
						break;
				}
			}
			catch (Exception)
			{
			}
			outgoing.CompleteAdding();
			socket.Close();
		}

		/// <summary>
		/// Takes every whole request frame and login line from the input; false when the login fails.
		/// </summary>
		private bool Read()
		{
			while (true)
			{
				int start = 0;
				while (start < input.Length && char.IsWhiteSpace(input[start]))
					start++;
				input.Remove(0, start);
				if (input.Length == 0)
					return true;

				if (input[0] == '{')
				{
					int end = FrameEnd();
					if (end < 0)
						return true;
					string frame = input.ToString(0, end);
					input.Remove(0, end);
					if (loggedIn)
						Serve(frame);
					else
						held.Add(frame);
					continue;
				}

				int eol = input.ToString().IndexOfAny(new[] { '\r', '\n' });
				if (eol < 0)
					return true;
				string line = input.ToString(0, eol);
				input.Remove(0, eol);
				if (loggedIn)
					continue;
				if (!userGiven)
				{
					user = line;
					userGiven = true;
					Send("Password:");
				}
				else if (user == gateway.data.user && line == gateway.data.password)
				{
					loggedIn = true;
					if (telnet)
						Send("Connected: " + user);
					held.ForEach(Serve);
					held.Clear();
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// The end of the first frame, by balanced braces outside strings; -1 while it is partial.
		/// </summary>
		private int FrameEnd()
		{
			int depth = 0;
			bool inString = false, escaped = false;
			for (int i = 0; i < input.Length; i++)
			{
				char c = input[i];
				if (inString)
				{
					if (escaped)
						escaped = false;
					else if (c == '\\')
						escaped = true;
					else if (c == '"')
						inString = false;
				}
				else if (c == '"')
					inString = true;
				else if (c == '{')
					depth++;
				else if (c == '}' && --depth == 0)
					return i + 1;
			}
			return -1;
		}

		private void Serve(string frame)
		{
			JObject request;
			try
			{
				request = JObject.Parse(frame);
			}
			catch (JsonException)
			{
				return;
			}
			gateway.Handle(request).ForEach(Send);
		}

		private void Send(string message)
		{
			outgoing.Add(message + "\r\n");
		}

		private void Write()
		{
			try
			{
				foreach (string message in outgoing.GetConsumingEnumerable())
				{
					socket.Send(Encoding.Latin1.GetBytes(message));
					Thread.Sleep(GAP);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
