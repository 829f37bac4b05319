using System.Collections.Generic;

namespace VelteRia {
	/// <summary>
	/// Closed set of request parameter keys, in Builder's order. Each cmd is the JSON key its
	/// Parameter writes; Configure's type 0 is one motor (TARGET) and 1 a group (GROUP).
	/// </summary>
	public sealed class ParamMap {
		private static List<ParamMap> myList = new List<ParamMap>();
		public int index { get; private set; }
		public string cmd { get; private set; }

		public static readonly ParamMap TARGET = new ParamMap(0, "targetID");
		public static readonly ParamMap GROUP = new ParamMap(1, "groupID");
		public static readonly ParamMap POSITION = new ParamMap(2, "position");
		public static readonly ParamMap TYPE = new ParamMap(3, "type");
		public static readonly ParamMap VALUE = new ParamMap(4, "value");
		public static readonly ParamMap DIRECTION = new ParamMap(5, "direction");
		public static readonly ParamMap NUM = new ParamMap(6, "num");
		public static readonly ParamMap SEQ = new ParamMap(7, "seq");

		private ParamMap(int index, string cmd) {
			this.index = index;
			this.cmd = cmd;
			myList.Add(this);
		}

		/// <summary>
		/// Returns null when nothing matches.
		/// </summary>
		public static ParamMap Find(int index) {
			return myList.Find(x => x.index == index);
		}
	}
}
