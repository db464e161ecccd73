/*
 * Decides whether a device identifier is a PRO 920/930 of vendor 0x0B0E and builds its plug-in.
 * CanCreateInstance matches USB identifiers, HID ones included since they are USB identifiers too,
 * and offline identifiers that carry both ids. CreateInstance runs that check first, then picks
 * the PluginDevice constructor by identifier type, and otherwise returns null.
 */
namespace PRO920_930
{
    using DevicePluginInterface;

    using DeviceFamilyFactoryPartInterface;

    using System;
    using System.ComponentModel.Composition;
    using System.Reflection;

    /// <summary>
    /// Exported through MEF as IDeviceFamilyFactoryPart. A HID identifier gets a live plug-in (or, with the update
    /// mode product id, one in firmware update mode), an offline identifier an offline one; a plain USB identifier is
    /// accepted but gets no plug-in.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                // 0xB0E is the same value as 0x0B0E; for example, product 0x1016 passes and 0x1017
                // fails.
                return usbDeviceId.VendorId == 0xB0E && IsPro9x0(usbDeviceId.ProductId);
            }
            OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            // An offline identifier that is missing either stored id is rejected and never reaches
            // the id comparison.
            if (offlineDeviceId != null && offlineDeviceId.VendorId.HasValue && offlineDeviceId.ProductId.HasValue)
            {
                return offlineDeviceId.VendorId.Value == 0xB0E && IsPro9x0(offlineDeviceId.ProductId.Value);
            }
            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            if (this.CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    devicePlugin = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    devicePlugin = new PluginDevice(deviceId as OfflineDeviceIdentifier);
                }
            }
            // This is null when the check failed or when the identifier is of neither handled
            // type.
            return devicePlugin;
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
            get
            {
                // The value is fixed, so every call returns an equal Guid that identifies this
                // factory part.
                return new Guid("{5E2B9C41-0930-4A7D-8B15-1015D2F6A3C8}");
            }
        }

        private static bool IsPro9x0(int productId)
        {
            // Compares against the enum's numeric values, 0x1015 and 0x1016.
            return productId == (int)UsbProductId.PRO920 || productId == (int)UsbProductId.PRO920DFU;
        }
    }
}
