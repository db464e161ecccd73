using System;

namespace LINK370
{
    [Flags]
    internal enum GnpDeviceFlags
    {
        None = 0x00,
        /// <summary>
        /// These are bit values, so a device can report several of them at once, for example 0x06
        /// for LinkLoss together with Linked.
        /// </summary>
        Timeout = 0x01,
        LinkLoss = 0x02,
        Linked = 0x04,
        Relaying = 0x08,

        /// <summary>
        /// Pairing is active for this device.
        /// </summary>
        Pairing = 0x10,
    }
}
