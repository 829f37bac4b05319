using Crestron.SimplSharp;

namespace VelteRia
{
	public class GroupInfo : EndpointInfo
	{
		//Propertys
		public string feedbackMotor
		{
			get;
			set;
		}
		
		///<summary>
		///Group info object
		///</summary>
		///<param name = "ID"></param>
		public GroupInfo(string ID) : base(ID)
		{
			// Starts empty, not null, so reads need no null check before a feedback motor is
			// assigned.
			feedbackMotor = string.Empty;
		}
	}
}
