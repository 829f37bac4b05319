using System.Collections.Generic;

namespace VelteRia
{
	public class MotorInfo : EndpointInfo
	{
		//Propertys
		public string type
		{
			get;
			set;
		}
		public List<string> groups
		{
			get;
			set;
		}

		///<summary>
		///Motor info object
		///</summary>
		///<param name = "ID"></param>
		public MotorInfo(string ID) : base(ID)
		{
			// Initialised to empty rather than null so callers can read type and add to groups
			// without a null check.
			type = string.Empty;
			groups = new List<string>();
		}
	}
}
