namespace PelleNex
{
    /// <summary>
    /// A struct, so handlers get a copy; changing its fields has no effect on the sender.
    /// </summary>
    public struct EventParameterChangedEventArgs
    {
        /// <summary>Device object for device that sent event</summary>
        public Device device;
        /// <summary>Parameter Id of the parameter the event was sent on</summary>
        public int parameterId;
        /// <summary>Parameter name</summary>
        public string parameterName;
        /// <summary>
        /// Indicates whether the parameter is an absolute or relative 
        /// value; absolute parameters will exceed 65535 on the GN9262 battery device
        /// when the battery is full or has spent more than 100% of its energy 
        /// for a single charge
        /// </summary>
        public bool isAbsolute;
        /// <summary>New value for the parameter</summary>
        public object newValue;

    }
}
