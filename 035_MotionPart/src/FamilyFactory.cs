using System;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace Motion_Part
{
    /// <summary>
    /// Discovered through MEF as one of the host's device family factories, as 048 STEALTH's: the Motion headset over
    /// USB (HID), behind a base (child major type and sub type) and offline (product id, or major type and sub type).
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;
        // Placeholders: the first commit gives no product id, major type or sub type for the Motion headset.
        private const int MOTION_PID = 0x1070;
        private const int MOTION_MAJOR_TYPE = 1;
        private const int MOTION_SUB_TYPE = 41;

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;
            if (usbHidDeviceId != null)
                return usbHidDeviceId.VendorId == VENDOR_ID && usbHidDeviceId.ProductId == MOTION_PID;

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                    return offlineDeviceId.VendorId == VENDOR_ID && offlineDeviceId.ProductId == MOTION_PID;
                return offlineDeviceId.MajorType == MOTION_MAJOR_TYPE && offlineDeviceId.SubType == MOTION_SUB_TYPE;
            }

            var childDeviceId = deviceId as ChildDeviceIdentifier;
            return childDeviceId != null && childDeviceId.ChildDeviceMajorType == MOTION_MAJOR_TYPE && childDeviceId.ChildDeviceSubType == MOTION_SUB_TYPE;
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
            get { return new Guid("5D0C7E41-2B6A-4F0E-9C3D-8A1E6B7F0351"); }
        }
    }
}
