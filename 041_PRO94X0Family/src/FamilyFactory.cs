/*
 * Tells the device host whether a device identifier belongs to the PRO 94x0 family and builds its
 * plug-in. CanCreateInstance checks the vendor and product ids of USB identifiers, and of offline
 * identifiers that carry both ids. CreateInstance calls it first and returns null for anything it
 * rejects. It then chooses the PluginDevice constructor by identifier type, and that choice fixes
 * whether the plug-in is live, in firmware update mode or offline.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using DevicePluginInterface;

using DeviceFamilyFactoryPartInterface;

namespace PRO94X0Family
{
    /// <summary>
    /// Serves the PRO 94x0 bases of vendor 0x0B0E: Basic 0x1061/0x1062 and Performance/Advanced
    /// 0x1041-0x1043, live (HID), in firmware update mode (plain USB) and offline.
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

            // This is null when CanCreateInstance rejected the identifier.
            return plugin;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // This cast also matches HID identifiers, so live bases and bases in update mode pass
            // the same vendor and product test.
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                return usbDeviceId.VendorId == 0x0B0E && IsFamilyProductId(usbDeviceId.ProductId);
            }

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            // An offline identifier without a stored vendor or product id is rejected rather than
            // assumed to belong to this family.
            if (offlineDeviceId != null && offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
            {
                return offlineDeviceId.VendorId.Value == 0x0B0E && IsFamilyProductId(offlineDeviceId.ProductId.Value);
            }

            return false;
        }

        private static bool IsFamilyProductId(int productId)
        {
            // For example, 0x1042 falls through the stacked cases to return true, while 0x1044 or
            // 0x1063 reaches return false.
            switch (productId)
            {
                case 0x1061:
                case 0x1062:
                case 0x1041:
                case 0x1042:
                case 0x1043: return true;
            }

            return false;
        }

        public Version Version
        {
            // This is the version of the assembly that holds this factory, so it follows each
            // build.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // The value is fixed, so every call returns an equal Guid that identifies this factory
            // part.
            get { return new Guid("2C5E7A94-0B41-4F3D-9E6A-94A0C1D2E3F4"); }
        }
    }
}
