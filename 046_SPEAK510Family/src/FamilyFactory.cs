using System;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace SPEAK510Family
{
    /// <summary>
    /// Discovered through MEF as one of the host's device family factories, as 045 SPEAK 450's: the SPEAK 510 over USB
    /// (HID; the Microsoft variant SettingsBase.MS_PID and the UC variant), behind a Bluetooth base (child major type 8,
    /// speakerphone, and a sub type) and offline (product id, or major type and sub type).
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;
        // Placeholders: the first commit gives no product id for the UC variant and no sub type (major type 8 is the
        // speakerphone type of 045 and 047).
        private const int UC_PID = 0x0420;
        private const int SPEAK510_MAJOR_TYPE = 8;
        private const int SPEAK510_SUB_TYPE = 4;

        private static bool IsSpeak510(int productId)
        {
            return productId == SettingsBase.MS_PID || productId == UC_PID;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;
            if (usbHidDeviceId != null)
                return usbHidDeviceId.VendorId == VENDOR_ID && IsSpeak510(usbHidDeviceId.ProductId);

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                    return offlineDeviceId.VendorId == VENDOR_ID && IsSpeak510(offlineDeviceId.ProductId.Value);
                return offlineDeviceId.MajorType == SPEAK510_MAJOR_TYPE && offlineDeviceId.SubType == SPEAK510_SUB_TYPE;
            }

            var childDeviceId = deviceId as ChildDeviceIdentifier;
            return childDeviceId != null && childDeviceId.ChildDeviceMajorType == SPEAK510_MAJOR_TYPE && childDeviceId.ChildDeviceSubType == SPEAK510_SUB_TYPE;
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
            get { return new Guid("B51E0C7A-4D29-4E83-9F6A-2C8D1E3B0510"); }
        }
    }
}
