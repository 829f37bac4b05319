/*
 * Declares the handler signature for events that carry a GroupListEventArgs payload.
 */
namespace VelteRia
{
	public delegate void GroupListEventHandler(object sender, GroupListEventArgs args);
}
