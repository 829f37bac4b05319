/*
 * Event data carrying one ushort, 0 by default, with a matching handler delegate, raised by
 * EndpointComponent.
 */
using System;

namespace VelteRia
{
    public class UInt16EventArgs : EventArgs
    {
        public ushort Payload { get; private set; }

        public UInt16EventArgs()
        {
            Payload = 0;
        }

        public UInt16EventArgs(ushort payload)
        {
            Payload = payload;
        }
    }

    public delegate void UInt16EventHandler(object sender, UInt16EventArgs args);
}
