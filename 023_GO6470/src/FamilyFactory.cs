/*
 * Exported through MEF as a device family factory part, this factory accepts identifiers of vendor
 * 0x0B0E that carry one of the two product ids in SettingsBase. They can come from a live USB
 * device or from an offline record, and the factory builds a PluginDevice for them. CreateInstance
 * repeats CanCreateInstance's test itself, so it returns null for anything that test rejects
 * instead of throwing.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using DevicePluginInterface;

using DeviceFamilyFactoryPartInterface;

namespace GO6470
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region Interface implementation

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            // Stays null when CanCreateInstance rejects the identifier.
            IDevicePlugin plugin = null;

            if (this.CanCreateInstance(deviceId))
            {
                // The HID test must come before the plain USB test: a HID identifier is also a
                // UsbDeviceIdentifier, which means firmware update mode.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    plugin = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    plugin = new PluginDevice(deviceId as UsbDeviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    plugin = new PluginDevice(deviceId as OfflineDeviceIdentifier);
                }
            }

            return plugin;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                return usbDeviceId.VendorId == 0x0B0E && IsGo6470(usbDeviceId.ProductId);
            }

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            // An offline record missing either id is rejected rather than dereferenced; both Value
            // reads below rely on these null checks.
            if (offlineDeviceId != null && offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
            {
                return offlineDeviceId.VendorId.Value == 0x0B0E && IsGo6470(offlineDeviceId.ProductId.Value);
            }

            return false;
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // Parsed anew on each read, but always the same value.
            get { return new Guid("3C1E0B7A-6470-4D2B-9F5E-8A41C2D7E690"); }
        }

        #endregion

        private static bool IsGo6470(int productId)
        {
            // Only these two ids pass: 0x6470 and 0x6471 are accepted, while for example 0x6472 is
            // not.
            return productId == SettingsBase.GO6470_MS_PID || productId == SettingsBase.GO6470_UC_PID;
        }
    }
}
