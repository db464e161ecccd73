namespace PelleNex
{
    /// <summary>
    /// Attributes that describe a device parameter
    /// </summary>
    public struct ParameterAttributes
    {
        /// <summary>Unique identifier for the parameter within the device</summary>
        public int id;
        /// <summary>Program name for the parameter</summary>
        public string name;
        /// <summary>Human readable name for the parameter</summary>
        public string uiName;
        /// <summary>Human readable description for the parameter</summary>
        public string description;
        /// <summary>Program data type for the parameter</summary>
        public DataType dataType;
        /// <summary>Read/Write access for parameter</summary>
        public AccessMode access;
        /// <summary>
        /// Indicates whether a parameter is an absolute (absolute in respect to zero) or relative value; 
        /// there are some devices where the knowledge about the interpretation of the values is important, for example GN9262 battery device.
        /// relative values will always range from 0 to 65535 (or 100 percent),
        /// absolute parameters will exceed 65535 when the battery is full 
        /// or has spent more than 100% of its energy for a single charge
        /// </summary>
        public bool isAbsolute;
        /// <summary>Setting (can be overridden by SDK)</summary>
        public bool isSetting;
        /// <summary>Regard as event (can be overridden by SDK)</summary>
        public bool isEvent;
        /// <summary>Parameter is initialized from PC to device</summary>
        public bool isInitializedByPc;
        /// <summary>Parameter value is stored in the device settings file</summary>
        public bool isPersistedByPc;
        /// <summary>Headset must be connected before the parameter can be set</summary>
        public bool requiresConnectedHeadset;
        /// <summary>Headset must be in configuration mode for parameter to be set</summary>
        public bool requiresConfigMode;
        /// <summary>
        /// GNP address that writes to this parameter are sent to; its meaning is not defined here.
        /// </summary>
        public int targetGnpAddress;

        /// <summary>
        /// Internal flag, separate from the public hidden flag in DeviceAttributes.
        /// </summary>
        internal bool ishidden;
    }
}
