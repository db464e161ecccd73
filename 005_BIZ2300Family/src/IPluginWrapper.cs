/*
 * Contract that exposes a device, a lock object, a focused softphone Guid, and property-change
 * notification.
 */
using System;
using DeviceApi;

namespace BIZ2300Family
{
    interface IPluginWrapper
    {
        object deviceAccessLock { get; }
        IDevice device { get; }
        Guid SoftphoneInFocus { get; set; }
        void NotifyPropertyChanged(string propertyName);
    }
}
