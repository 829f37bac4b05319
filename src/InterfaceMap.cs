/*
 * Fixed set of named interface values, each with an index and a command string. Every instance
 * adds itself to a static list, which Find searches by index or by command, returning null when
 * nothing matches.
 */
using System.Collections.Generic;

namespace VelteRia
{
    public class InterfaceMap
    {
        /// <summary>
        /// This must stay above the instances, because static initializers run in order and the
        /// constructors add to this list.
        /// </summary>
        private static List<InterfaceMap> myList = new List<InterfaceMap>();
        public static readonly InterfaceMap STATUS = new InterfaceMap(0, "status");
        public static readonly InterfaceMap MOVE = new InterfaceMap(1, "move");
        public static readonly InterfaceMap GROUP = new InterfaceMap(2, "group");
        public static readonly InterfaceMap SCENE = new InterfaceMap(3, "scene");

        public int index { get; private set; }
        public string cmd { get; private set; }

        private InterfaceMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
            myList.Add(this);
        }

        public static InterfaceMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }

        public static InterfaceMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }
    }
}
