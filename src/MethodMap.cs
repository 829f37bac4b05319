/*
 * Defines a fixed table of command names, each paired with a numeric index. It also declares an
 * abstract base for device components and a response type that prints itself as JSON. Each
 * MethodMap static field builds one entry, and its constructor appends that entry to a shared
 * static list that both Find overloads search. The list therefore has to exist before any entry is
 * created. Component only declares the members that subclasses must supply.
 */
using System;
using System.Collections.Generic;

namespace VelteRia
{
    public sealed class MethodMap
    {
        public int index { get; private set; }
        public string cmd { get; private set; }
        public int id { get; private set; }

        /// <summary>
        /// Must stay above the entry fields because static initializers run in textual order;
        /// placed below them, it would still be null when the first constructor calls Add.
        /// </summary>
        private static List<MethodMap> myList = new List<MethodMap>();

        /// <summary>
        /// Linear search that returns null when no entry has the index, as with Find(21), and
        /// returns the first match if indexes ever repeat.
        /// </summary>
        public static MethodMap Find(int index)
        {
            return myList.Find(x => x.index == index);
        }
        /// <summary>
        /// Exact, case-sensitive match, so Find("Ping") returns null while Find("ping") returns
        /// PING.
        /// </summary>
        public static MethodMap Find(string cmd)
        {
            return myList.Find(x => x.cmd == cmd);
        }


        public static readonly MethodMap PING = new MethodMap(0, "ping");
        public static readonly MethodMap PING_COUNT = new MethodMap(1, "ping.count");
        public static readonly MethodMap PING_REQ = new MethodMap(2, "ping.req");

        public static readonly MethodMap INFO = new MethodMap(3, "info");

        public static readonly MethodMap POSITION = new MethodMap(4, "position");
        public static readonly MethodMap END_LIMIT = new MethodMap(5, "endlimit");

        public static readonly MethodMap STOP = new MethodMap(6, "stop");
        public static readonly MethodMap UP = new MethodMap(7, "up");
        public static readonly MethodMap DOWN = new MethodMap(8, "down");
        public static readonly MethodMap TO = new MethodMap(9, "to");
        public static readonly MethodMap RELATIVE = new MethodMap(10, "relative");
        public static readonly MethodMap TILT_UP = new MethodMap(11, "tiltup");
        public static readonly MethodMap TILT_DN = new MethodMap(12, "tiltdown");

        public static readonly MethodMap NEXT = new MethodMap(13, "ip.next");
        public static readonly MethodMap PREV = new MethodMap(14, "ip.prev");

        public static readonly MethodMap IP = new MethodMap(15, "ip");
        public static readonly MethodMap GET = new MethodMap(16, "get");
        public static readonly MethodMap SET = new MethodMap(17, "set");
        public static readonly MethodMap MEMBERS = new MethodMap(18, "members");

        public static readonly MethodMap RUN = new MethodMap(19, "run");
        public static readonly MethodMap LIST = new MethodMap(20, "list");


        /// <summary>
        /// Private, so the static fields above are the only entries ever registered.
        /// </summary>
        private MethodMap(int index, string cmd)
        {
            this.index = index;
            this.cmd = cmd;
            myList.Add(this);
        }
    }

    /// <summary>
    /// Declares only abstract members, so polling, initialization and response handling live
    /// entirely in subclasses.
    /// </summary>
    public abstract class Component : IMainProcessListener, IMainProcess, IDisposable
    {
        public int id { get; set; }
        public string deviceID;
        public string groupID;
        public ushort seqID { get; set; }
        public ushort commandProcessorID { get; set; }
        public abstract void ProcessSeqResponse(SeqResponse response);
        public abstract void RegisterComponentListener(IComponentListener requester);

        public abstract void Poll();
        public abstract void Reinitialize();
        public abstract void Refresh();
        public abstract void Dispose();
        public abstract void GetInitialized();
        public abstract bool IsInitialized();
        public abstract void ProcessResponse(Request request, Response response);
        public abstract void StartPositionPoll();
        public abstract void FailedResponse();
    }

    public class Response
    {
        public int id { get; set; }

        public Response() { }

        public override string ToString()
        {
            // Serializes using the runtime type, so public properties added by subclasses appear
            // in the output alongside id.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }
}
