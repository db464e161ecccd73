namespace BIZ2400_LINK280
{
    /// <summary>
    /// USB product ids of the BIZ 2400 MS variants. The first commit gives no values: 0x2400 and 0x2401 are
    /// placeholders, used by no other plug-in.
    /// </summary>
    enum ProductId
    {
        BIZ2400_MONO_MS_PID = 0x2400,
        BIZ2400_DUO_MS_PID = 0x2401
    }

    /// <summary>
    /// Parameter ids of SettingsUnsupportedFirmwareVersion: the values Settings uses for the same jobs
    /// (audio name 4, telephony control 2404, target softphone 10005).
    /// </summary>
    enum Biz2400_LINK280Constants
    {
        BIZ2400_AUDIOSOC_FWVERSION_PID = 4,
        BIZ2400_LYNC_PC_MODE_PID = 2404,
        BIZ2400_TARGET_SOFTPHONE_GUID_PID = 10005
    }
}
