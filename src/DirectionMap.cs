/*
 * Fixed set of direction values, each pairing an index with its command string, and findable by
 * either one.
 */
using System.Collections.Generic;

namespace VelteRia {
	public sealed class DirectionMap {
		/// <summary>
		/// Declared before UP and DOWN so that it exists when their constructors add to it. Find
		/// returns null when nothing matches.
		/// </summary>
		private static List<DirectionMap> myList = new List<DirectionMap>();
		public int index { get; private set; }
		public string cmd { get; private set; }

		public static readonly DirectionMap UP = new DirectionMap(0, "up");
		public static readonly DirectionMap DOWN = new DirectionMap(1, "down");

		private DirectionMap(int index, string cmd) {
			this.index = index;
			this.cmd = cmd;
			myList.Add(this);
		}

		public static DirectionMap Find(int index) {
			return myList.Find(x => x.index == index);
		}

		public static DirectionMap Find(string cmd) {
			return myList.Find(x => x.cmd == cmd);
		}
	}
}
