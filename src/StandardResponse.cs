/*
 * Response shapes, each a Response subclass with public setters and a parameterless constructor so
 * it can be filled property by property. They differ in what they carry: a string, bool, list or
 * object result, an error code, or a method with params.
 */
using System.Collections.Generic;

namespace VelteRia {
	public class StandardResponse : Response {
		public string result { get; set; }

		public StandardResponse() {
		}
	}

	public class FailResponse : Response {
		public bool result { get; set; }

		public FailResponse() {
		}
	}
		
	/// <summary>
	/// Carries method and params rather than result, and its SeqResult holds a sequence number, a
	/// position and an eot flag.
	/// </summary>
	public class SeqResponse : Response {
		public string method { get; set; }
		public SeqResult @params { get; set; }

		public SeqResponse() {
		}
	}

	public class SeqResult {
		public ushort seq { get; set; }
		public ushort position { get; set; }
		public bool eot { get; set; }

		public SeqResult() {
		}
	}

	public class MotorInfoResponse : Response {
		public MotorInfoResult result { get; set; }

		public MotorInfoResponse() {
		}
	}

	public class MotorInfoResult {
		public string name { get; set; }
		public string type { get; set; }

		public MotorInfoResult() {
		}
	}

	public class GroupInfoResponse : Response {
		public GroupInfoResult result { get; set; }

		public GroupInfoResponse() {
		}
	}

	public class GroupInfoResult {
		public string name { get; set; }

		public GroupInfoResult() {
		}
	}

	public class GroupResponse : Response {
		public List<string> result { get; set; }

		public GroupResponse() {
		}
	}

	public class HeartbeatResponse : Response {
		public List<string> result { get; set; }

		public HeartbeatResponse() {
		}
	}

	public class ErrorResponse : Response {
		public int error { get; set; }

		public ErrorResponse() {
		}
	}
}
