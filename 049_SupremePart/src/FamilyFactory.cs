using System;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace Supreme_Part
{
    /// <summary>
    /// Discovered through MEF as one of the host's device family factories, as 048 STEALTH's: the Supreme headset over
    /// USB (HID), behind a base (child major type and sub type) and offline (product id, or major type and sub type).
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;
        // Placeholders: the first commit gives no product id, major type or sub type for the Supreme headset (the sub
        // type follows Settings' "For device 08").
        private const int SUPREME_PID = 0x0908;
        private const int SUPREME_MAJOR_TYPE = 1;
        private const int SUPREME_SUB_TYPE = 8;

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;
            if (usbHidDeviceId != null)
                return usbHidDeviceId.VendorId == VENDOR_ID && usbHidDeviceId.ProductId == SUPREME_PID;

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                    return offlineDeviceId.VendorId == VENDOR_ID && offlineDeviceId.ProductId == SUPREME_PID;
                return offlineDeviceId.MajorType == SUPREME_MAJOR_TYPE && offlineDeviceId.SubType == SUPREME_SUB_TYPE;
            }

            var childDeviceId = deviceId as ChildDeviceIdentifier;
            return childDeviceId != null && childDeviceId.ChildDeviceMajorType == SUPREME_MAJOR_TYPE && childDeviceId.ChildDeviceSubType == SUPREME_SUB_TYPE;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            if (!CanCreateInstance(deviceId))
                return null;
            if (deviceId is UsbHidDeviceIdentifier)
                return new PluginDevice((UsbHidDeviceIdentifier)deviceId);
            if (deviceId is OfflineDeviceIdentifier)
                return new PluginDevice((OfflineDeviceIdentifier)deviceId);
            return new PluginDevice((ChildDeviceIdentifier)deviceId);
        }

        public Version Version
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            get { return new Guid("9E4B2C18-6F3D-4A57-B0E2-7C1D5A8F0908"); }
        }
    }
}
