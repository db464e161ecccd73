using System;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace EVOLVE65
{
    /// <summary>
    /// Discovered through MEF as one of the host's device family factories, as 048 STEALTH's: the EVOLVE 65 over USB
    /// (HID; the Microsoft and UC variants, mono and duo, and the power-off mode ids), behind a Bluetooth base (child
    /// major type and sub type) and offline (product id, or major type and sub type).
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;
        // Placeholders: the first commit gives no product id for the UC variants and no major type or sub type.
        private const int MONO_UC_PID = 0x030F;
        private const int DUO_UC_PID = 0x030D;
        private const int EVOLVE65_MAJOR_TYPE = 1;
        private const int EVOLVE65_SUB_TYPE = 40;

        private static bool IsEvolve65(int productId)
        {
            switch (productId)
            {
                case 0x030C:
                case 0x030E:
                case 0x0310:
                case 0x0311:
                case MONO_UC_PID:
                case DUO_UC_PID:
                    return true;
            }
            return false;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;
            if (usbHidDeviceId != null)
                return usbHidDeviceId.VendorId == VENDOR_ID && IsEvolve65(usbHidDeviceId.ProductId);

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                    return offlineDeviceId.VendorId == VENDOR_ID && IsEvolve65(offlineDeviceId.ProductId.Value);
                return offlineDeviceId.MajorType == EVOLVE65_MAJOR_TYPE && offlineDeviceId.SubType == EVOLVE65_SUB_TYPE;
            }

            var childDeviceId = deviceId as ChildDeviceIdentifier;
            return childDeviceId != null && childDeviceId.ChildDeviceMajorType == EVOLVE65_MAJOR_TYPE && childDeviceId.ChildDeviceSubType == EVOLVE65_SUB_TYPE;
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
            get { return new Guid("3A7E5C20-91D4-4B68-A2F1-6C0E8B4D0065"); }
        }
    }
}
