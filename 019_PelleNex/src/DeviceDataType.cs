namespace PelleNex
{
    /// <summary>
    /// Wire-level types. Settings.GetSettingsValue reads back only Boolean, the integer types and
    /// String.
    /// </summary>
    internal enum DeviceDataType
    {
        // Data types excpected to be part of a GNP data payload
        Void,
        Boolean,
        Byte,
        Int16,
        Int32,
        ByteArray,
        String,
        AsciiStringZeroTerminated,
        Utf8StringZeroTerminated,
        Binary,
        Undefined = Void
    }
}
