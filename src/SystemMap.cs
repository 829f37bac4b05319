/*
 * Fixed set of systems whose cmd is the first part of the dotted method string built by
 * Builder.GetMethod; UAI maps to "sdn". Find matches the index or the exact cmd and returns null
 * otherwise.
 */
using System.Collections.Generic;

namespace VelteRia {
	public sealed class SystemMap {
		private static List<SystemMap> myList = new List<SystemMap>();
		public int index { get; private set; }
		public string cmd { get; private set; }

		public static readonly SystemMap MYLINK = new SystemMap(0, "mylink");
		public static readonly SystemMap UAI = new SystemMap(1, "sdn");

		private SystemMap(int index, string cmd) {
			this.index = index;
			this.cmd = cmd;
			myList.Add(this);
		}

		public static SystemMap Find(int index) {
			return myList.Find(x => x.index == index);
		}

		public static SystemMap Find(string cmd) {
			return myList.Find(x => x.cmd == cmd);
		}
	}
}
