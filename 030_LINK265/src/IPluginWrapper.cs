/*
 * Exposes a device with its access lock, the focused softphone id, and property-change
 * notification.
 */
using System;
using DeviceApi;

namespace LINK265
{
    internal interface IPluginWrapper
    {
        object deviceAccessLock { get; }
        IDevice device { get; }
        Guid SoftphoneInFocus { get; set; }
        void NotifyPropertyChanged(string propertyName);
    }
}
