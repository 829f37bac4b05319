namespace VelteRia
{
	/// <summary>
	/// What discovery learns of one motor or group on the gateway: its id and name.
	/// </summary>
	public class EndpointInfo
	{
		//Propertys
		public string id
		{
			get;
			private set;
		}
		public string name
		{
			get;
			set;
		}

		public EndpointInfo(string ID)
		{
			id = ID;
			name = string.Empty;
		}
	}
}
