namespace VelteRia
{
	/// <summary>
	/// Signature for events that carry a single string value in StringEventArgs.
	/// </summary>
	public delegate void StringEventHandler(object sender, StringEventArgs args);
}
