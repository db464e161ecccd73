/*
 * Decides whether a device identifier belongs to this headset family and, if it does, builds the
 * matching PluginDevice. CreateInstance first runs the same test as CanCreateInstance and then
 * picks the PluginDevice constructor by identifier type. A refused identifier therefore yields
 * null rather than an exception. Vendor and product ids are checked the same way for live and
 * offline identifiers.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using DevicePluginInterface;

using DeviceFamilyFactoryPartInterface;

namespace BIZ2400_LINK280
{
    /// <summary>
    /// Serves the BIZ 2400 MS headsets of vendor 0x0B0E (ProductId: placeholder ids),
    /// live (HID), in firmware update mode (plain USB) and offline.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;
            if (this.CanCreateInstance(deviceId))
            {
                // HID before plain USB: a HID identifier is also a UsbDeviceIdentifier.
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
                // A HID identifier derives from UsbDeviceIdentifier, so this branch covers both
                // live devices and devices in firmware update mode.
                return usbDeviceId.VendorId == 0x0B0E && IsFamilyProductId(usbDeviceId.ProductId);
            }

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            // Offline records carry nullable ids, and a record missing either id is refused before
            // .Value is read.
            if (offlineDeviceId != null && offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
            {
                return offlineDeviceId.VendorId.Value == 0x0B0E && IsFamilyProductId(offlineDeviceId.ProductId.Value);
            }

            return false;
        }

        private static bool IsFamilyProductId(int productId)
        {
            // Only the two ProductId members match; for example, product id 0x2402 returns false.
            return productId == (int)ProductId.BIZ2400_MONO_MS_PID || productId == (int)ProductId.BIZ2400_DUO_MS_PID;
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // A fixed identity for this factory part, returned as a new but equal Guid on every
            // read.
            get { return new Guid("7E3A2400-5D8C-4B1F-A280-0B0E24002401"); }
        }
    }
}
