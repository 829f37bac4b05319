/*
 * Fixed set of five value types, with indices 0 to 4, each holding the cmd string sent in a
 * TypeParameter, as MoveTo does with PERCENT. Find matches the index or the exact, case-sensitive
 * cmd and returns null when nothing matches.
 */
using System.Collections.Generic;

namespace VelteRia {
	public sealed class TypeMap {
		private static List<TypeMap> myList = new List<TypeMap>();
		public int index { get; private set; }
		public string cmd { get; private set; }

		public static readonly TypeMap PERCENT = new TypeMap(0, "percent");
		public static readonly TypeMap PULSE = new TypeMap(1, "pulse");
		public static readonly TypeMap PERCENT_INVERT = new TypeMap(2, "percentinvert");
		public static readonly TypeMap MS = new TypeMap(3, "ms");
		public static readonly TypeMap PULSES = new TypeMap(4, "pulses");

		private TypeMap(int index, string cmd) {
			this.index = index;
			this.cmd = cmd;
			myList.Add(this);
		}

		public static TypeMap Find(int index) {
			return myList.Find(x => x.index == index);
		}

		public static TypeMap Find(string cmd) {
			return myList.Find(x => x.cmd == cmd);
		}
	}
}
