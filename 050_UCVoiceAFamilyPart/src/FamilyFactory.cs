namespace UCVoiceAFamily_Part
{
    #region Using directives

    using DevicePluginInterface;

    using DeviceFamilyFactoryPartInterface;

    using System;
    using System.ComponentModel.Composition;
    using System.Reflection;

    #endregion
    
    #region Sourcecode

    /// <summary>
    /// MEF discovers this class through the export and hands it device identifiers to match against
    /// the vendor 0xB0E and the products 0x0342 to 0x034F (UC Voice 150a, 250a, 550a, 750a), each of
    /// which PluginDevice names and gives a firmware check URL.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region IDeviceFamilyFactoryPart Members

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                return usbDeviceId.VendorId == 0xB0E && IsFamilyProduct(usbDeviceId.ProductId);
            }
            OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // An offline description missing either number is never accepted.
                return offlineDeviceId.VendorId == 0xB0E && offlineDeviceId.ProductId.HasValue && IsFamilyProduct(offlineDeviceId.ProductId.Value);
            }
            return false;
        }

        /// <summary>
        /// Returns null for unsupported identifiers, and also for a USB identifier that is not a
        /// UsbHidDeviceIdentifier even though CanCreateInstance accepts it. A HID device that cannot
        /// be opened gives a plug-in in firmware update mode.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            if (this.CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    devicePlugin = new PluginDevice((UsbHidDeviceIdentifier)deviceId);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    devicePlugin = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
            }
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
                return new Guid("{671A98B9-D1FA-4033-9A10-C74010FD2DFC}");
            }
        }

        #endregion

        private static bool IsFamilyProduct(int productId)
        {
            return productId >= 0x0342 && productId <= 0x034F;
        }
    }

    #endregion
}
