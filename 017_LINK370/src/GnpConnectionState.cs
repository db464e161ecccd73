namespace LINK370
{
    /// <summary>
    /// <para>Indicates the connection state of the device.</para>
    /// </summary>
    internal enum GnpConnectionState
    {
        /// <summary>
        /// These values are protocol values, so their numbers must match the device.
        /// </summary>
        None = 0x00,
        Disconnected = 0x01,
        Connecting = 0x02,
        Connected = 0x03,
        Disconnecting = 0x04,
        Offline = 0x05,
    }
}
