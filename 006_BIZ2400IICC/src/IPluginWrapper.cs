/*
 * Declares what a wrapper shares: the device, a lock for accessing it, the focused softphone id
 * and change notification.
 */
using System;
using DeviceApi;

namespace BIZ2400_II_CC
{
    interface IPluginWrapper
    {
        object deviceAccessLock { get; }
        IDevice device { get; }
        Guid SoftphoneInFocus { get; set; }

        void NotifyPropertyChanged(string propertyName);
    }
}
