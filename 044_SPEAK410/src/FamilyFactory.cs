using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace SPEAK410
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// The one product id the plug-in names (Settings.MS_PID).
        /// </summary>
        private const int MS_PID = 0x410;

        /// <summary>
        /// Accepts USB identifiers (HID, or plain USB for update mode) and offline records of
        /// vendor 0x0B0E with product MS_PID; anything else, including null, returns false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbDeviceIdentifier usbDevice)
            {
                return usbDevice.VendorId == 0x0B0E && usbDevice.ProductId == MS_PID;
            }

            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                return offlineDevice.VendorId == 0x0B0E && offlineDevice.ProductId == MS_PID;
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            // Returns null when the identifier is not recognised.
            if (CanCreateInstance(deviceId))
            {
                // HID is tested before plain USB, which is the device in firmware update mode.
                if ((deviceId is UsbHidDeviceIdentifier))
                {
                    instance = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if ((deviceId is UsbDeviceIdentifier))
                {
                    instance = new PluginDevice(deviceId as UsbDeviceIdentifier);
                }
                else if ((deviceId is OfflineDeviceIdentifier))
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

        /// <summary>
        /// Parsed from the same fixed text on every read, so the value never changes.
        /// </summary>
        public Guid Id
        {
            get { return new Guid("6D2E8A17-4C93-4B0F-A5D1-3F7B9E0C4A82"); }
        }
    }
}
