using System;
using DeviceApi;

namespace PRO94X0Family
{
    /// <summary>
    /// Contract a plugin wrapper exposes for shared, serialized headset access.
    /// </summary>
    interface IPluginWrapper
    {
        /// <summary>
        /// Lock on this before touching device so accesses never interleave.
        /// </summary>
        object deviceAccessLock { get; }
        IDevice device { get; }
        Guid SoftphoneInFocus { get; set; }
        /// <summary>
        /// Set when the settings change whether the host shows its communication link (PC audio) control.
        /// </summary>
        bool ShowCommunicationLinkControl { set; }
        void NotifyPropertyChanged(string propertyName);
    }
}
