namespace LINK850
{
    /// <summary>
    /// The device parameter ids Settings reads and writes (the same ids as the sibling plug-ins and
    /// Resources/DeviceParameters.xml).
    /// </summary>
    internal static class Parameters
    {
        public const int LOCALNAME_WIN = 4;
        public const int SKU_NO_ID = 5050;
        public const int TARGET_SOFTPHONE_GUID = 10005;
    }
}
