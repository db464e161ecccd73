namespace LINK370
{
    /// <summary>
    /// GNP main commands used by the scanner.
    /// </summary>
    internal enum GnpDeviceCommand : byte
    {
        PacketIn = 0x0D,
    }

    /// <summary>
    /// Sub-commands of command 0x0D (first data byte). Protocol values: the device uses the same.
    /// </summary>
    internal enum GnpDeviceSubCommand : byte
    {
        StartSearch = 0x20,
        StopSearch = 0x21,
        SearchResult = 0x22,
        SearchComplete = 0x23,
        SearchResultName = 0x26,
        DeviceStatus = 0x27,
        GetDbRecord = 0x28,
        DbRecordChanged = 0x29,
        AclLinkStatusChange = 0x2D,
        ScoLinkStatusChange = 0x2E,
        GetDbName = 0x32,
    }
}
