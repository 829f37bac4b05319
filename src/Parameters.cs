/*
 * Value holders for request parameters. Each subclass keeps one value, set in its constructor and
 * read-only afterwards. The empty base class lets different kinds share one List<Parameter>, as
 * the moves in EndpointComponent do.
 */
namespace VelteRia
{
    public class Parameter
    {
        public Parameter()
        { }
    }

    public class TargetParameter : Parameter
    {
        public string targetID { get; private set; }
        public TargetParameter(string id)
        {
            this.targetID = id;
        }
    }

    public class GroupParameter : Parameter
    {
        public string groupID { get; private set; }
        public GroupParameter(string id)
        {
            this.groupID = id;
        }
    }

    public class PositionParameter : Parameter
    {
        /// <summary>
        /// EndpointComponent puts the already inverted percentage here, not the caller's value.
        /// </summary>
        public ushort position { get; private set; }
        public PositionParameter(ushort position)
        {
            this.position = position;
        }
    }

    public class TypeParameter : Parameter
    {
        public string type { get; private set; }
        public TypeParameter(string type)
        {
            this.type = type;
        }
    }

    public class DirectionParameter : Parameter
    {
        public string direction { get; private set; }
        public DirectionParameter(string direction)
        {
            this.direction = direction;
        }
    }

    public class ValueParameter : Parameter
    {
        /// <summary>
        /// Holds the pulse count of a relative move in EndpointComponent, paired with a
        /// TypeParameter and a DirectionParameter.
        /// </summary>
        public ushort value { get; private set; }
        public ValueParameter(ushort value)
        {
            this.value = value;
        }
    }

    public class NumParameter : Parameter
    {
        public ushort num { get; private set; }
        public NumParameter(ushort num)
        {
            this.num = num;
        }
    }

    public class SeqParameter : Parameter
    {
        /// <summary>
        /// Carries the sequence number that each EndpointComponent gets once, at construction.
        /// </summary>
        public ushort seq { get; private set; }
        public SeqParameter(ushort seq)
        {
            this.seq = seq;
        }
    }
}
