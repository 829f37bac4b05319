namespace VelteRia
{
	/// <summary>
	/// Signature for events that carry a ushort value in UInt16EventArgs.
	/// </summary>
	public delegate void UInt16EventHandler(object sender, UInt16EventArgs args);
}
