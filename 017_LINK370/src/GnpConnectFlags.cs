using System;

namespace LINK370
{
    /// <summary>
    /// <para>Flags field for DEV_CONNECT.</para>
    /// <para>Set to 0x01 to connect to LE link.</para>
    /// <para>The lower bits allow for selecting either BT and LE link to connect.</para>
    /// <para>NOTE: Not implemented in TR4.0. Used for TR5.0. Always connecting to all links available.</para>
    /// </summary>
    [Flags]
    internal enum GnpConnectFlags
    {
        /// <summary>
        /// Zero is the empty flag set, so it should be tested with equality rather than HasFlag.
        /// </summary>
        GnpConnectNone = 0x00,
        /// <summary>
        /// Selects the LE link when set in the connect request.
        /// </summary>
        GnpConnectLe = 0x01,
    }
}
