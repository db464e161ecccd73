using System;

namespace LINK370
{
    /// <summary>
    /// Flags field for DEV_CONNECT.
    /// Set to 0x01 to connect to LE link.
    /// The lower bits allow for selecting either BT and LE link to connect.
    /// NOTE: Not implemented in TR4.0. Used for TR5.0. Always connecting to all links available.
    /// </summary>
    [Flags]
    internal enum GnpDisconnectFlags
    {
        /// <summary>
        /// This has the same values as the connect flags but is a separate type, so a value from
        /// one needs a cast to be used as the other.
        /// </summary>
        GnpConnectNone = 0x00,
        GnpConnectLe = 0x01,
    }
}
