/*
 * A command with its method string, parameter list and a numeric id; serializing it gives JSON
 * without the sender.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace VelteRia {
	public class Request {
		[JsonIgnore]
		public IMainProcess sender { get; private set; }
		public string method { get; private set; }
		public List<Parameter> @params { get; private set; }
		public uint id { get; private set; }
		private static ushort idCounter = 0;

		public Request(IMainProcess sender, string method, List<Parameter> @params) {
			IncrementIdCounter();
			this.sender = sender;
			this.method = method;
			this.@params = @params;
			id = idCounter;
		}

		/// <summary>
		/// The counter is static and shared by all requests, and it is incremented before use. Ids
		/// therefore run from 1 to 65535, then wrap to 0.
		/// </summary>
		private static void IncrementIdCounter() {
			if (idCounter == ushort.MaxValue) {
				idCounter = ushort.MinValue;
			} else {
				idCounter++;
			}
		}

		public override string ToString() {
			return JsonConvert.SerializeObject(this);
		}
	}
}
