namespace PelleNex
{
    /// <summary>
    /// Attributes specific for a device
    /// </summary>
    public struct DeviceAttributes
    {
        /// <summary>USB vendor id for the device</summary>
        public int vendorId;
        /// <summary>USB product id for the device</summary>
        public string productId;
        /// <summary>The product type id of the device</summary>
        public string productTypeId;
        /// <summary>The firmware version of the device</summary>
        public string firmwareVersion;
        /// <summary>The device produt name</summary>
        public string productName;
        /// <summary>Override the name reported from the device</summary>
        public bool overrideName;
        /// <summary>Do not display in GUI</summary>
        public bool hidden;

        /// <summary>USB product sub id for the device</summary>
        internal string productSubId;
        /// <summary>Bytes not to be regarded as child addresses</summary>
        internal byte[] ignoreChildAddresses;
        /// <summary>The parameters for the device</summary>
        internal DeviceParameter[] deviceParameters;
    }
}
