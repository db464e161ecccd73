using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace LINK180a
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Placeholder: the first commit gives no product id for the LINK 180a.
        /// </summary>
        private const int LINK180A_PID = 0x0180;

        /// <summary>
        /// Accepts HID identifiers (a device the device layer can't open is served in update mode)
        /// and offline records of vendor 0x0B0E with product LINK180A_PID; anything else is refused.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier hidDevice)
            {
                return hidDevice.VendorId == 0x0B0E && hidDevice.ProductId == LINK180A_PID;
            }

            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                return offlineDevice.VendorId == 0x0B0E && offlineDevice.ProductId == LINK180A_PID;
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
            get { return new Guid("2E5D7C41-9A08-4F36-B1C2-7D84E03A5F19"); }
        }
    }
}
