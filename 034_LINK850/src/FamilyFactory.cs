using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace LINK850
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Placeholder: the first commit gives no product id for the LINK 850 (2129, 0x0851, is its update mode).
        /// </summary>
        private const int LINK850_PID = 0x0850;

        /// <summary>
        /// The product id the LINK 850 has in firmware update mode (PluginDevice's 2129).
        /// </summary>
        private const int LINK850_UPDATE_PID = 0x0851;

        /// <summary>
        /// Accepts HID identifiers of vendor 0x0B0E with product LINK850_PID or, in update mode,
        /// LINK850_UPDATE_PID, and offline records with LINK850_PID; anything else is refused.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier hidDevice)
            {
                return hidDevice.VendorId == 0x0B0E && (hidDevice.ProductId == LINK850_PID || hidDevice.ProductId == LINK850_UPDATE_PID);
            }

            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                return offlineDevice.VendorId == 0x0B0E && offlineDevice.ProductId == LINK850_PID;
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            // Returns null when the identifier is not recognised.
            if (CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    instance = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    instance = new PluginDevice(deviceId as OfflineDeviceIdentifier);
                }
            }
            return instance;
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            get { return new Guid("9B41E6D2-3C57-4A80-8F1E-52D0A7C36B94"); }
        }
    }
}
