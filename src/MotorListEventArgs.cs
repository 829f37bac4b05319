/*
 * Declares the handler signature for events that carry a MotorListEventArgs payload.
 */
namespace VelteRia
{
	public delegate void MotorListEventHandler(object sender, MotorListEventArgs args);
}
