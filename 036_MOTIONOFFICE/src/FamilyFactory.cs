/*
 * Exported through MEF as a device family factory part, this class decides from a device
 * identifier whether this family handles the device and, if so, builds a PluginDevice for it.
 * CreateInstance always runs CanCreateInstance first and returns null when that refuses or the
 * identifier is none of the three handled kinds. Version follows the executing assembly, and Id is
 * a fixed Guid.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using DevicePluginInterface;

using DeviceFamilyFactoryPartInterface;

namespace MOTIONOFFICE
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region Interface implementation

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;

            if (this.CanCreateInstance(deviceId))
            {
                // The HID test comes before the general USB test, so a HID identifier reaches the
                // PluginDevice constructor that takes the HID type.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    var hidDeviceId = deviceId as UsbHidDeviceIdentifier;
                    plugin = new PluginDevice(hidDeviceId);
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    var usbDeviceId = deviceId as UsbDeviceIdentifier; // try to cast to tell apart a regular usb from a USB HID device
                    plugin = new PluginDevice(usbDeviceId);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
                    plugin = new PluginDevice(offlineDeviceId);
                }
            }

            return plugin;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                // Live USB devices accept four product ids under vendor 2830, but offline ones
                // accept only two, so product 0x1065 passes here and fails offline.
                if (usbDeviceId.VendorId == 2830)
                {
                    switch (usbDeviceId.ProductId)
                    {
                        case 0x1060:
                        case 0x1061:
                        case 0x1062:
                        case 0x1065: return true;
                    }
                }
            }

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // Offline ids are nullable, and if either is missing the device is refused.
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                {
                    if (offlineDeviceId.VendorId.Value == 2830)
                    {
                        switch (offlineDeviceId.ProductId.Value)
                        {
                            case 0x1061:
                            case 0x1062: return true;
                        }
                    }
                }
            }

            return false;
        }

        public Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public Guid Id
        {
            // Each call builds a new Guid, always with the same value.
            get { return new Guid("4B83C220-8B9C-4A6E-9643-97ACE81E6238"); }
        }
        #endregion
    }
}
