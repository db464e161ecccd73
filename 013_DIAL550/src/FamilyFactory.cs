/*
 * Exposes, through MEF, a factory that accepts this handset's HID and offline identifiers and
 * builds a PluginDevice for each. Other identifier types, including plain USB ones, are refused,
 * and CreateInstance returns null for them.
 */
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace DIAL550
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// The two product ids Settings names (DIAL550_UC_PID, DIAL550_MS_PID).
        /// </summary>
        private const int DIAL550_UC_PID = 4177;
        private const int DIAL550_MS_PID = 4178;

        /// <summary>
        /// Accepts HID identifiers and offline records of vendor 0x0B0E with either product id;
        /// anything else is refused.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // A plain UsbDeviceIdentifier fails both tests and falls through to false.
            if (deviceId is UsbHidDeviceIdentifier hidDevice)
            {
                return hidDevice.VendorId == 0x0B0E && (hidDevice.ProductId == DIAL550_UC_PID || hidDevice.ProductId == DIAL550_MS_PID);
            }

            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                // VendorId and ProductId are nullable here, and a lifted comparison with null is
                // false, so a record missing either id is refused.
                return offlineDevice.VendorId == 0x0B0E && (offlineDevice.ProductId == DIAL550_UC_PID || offlineDevice.ProductId == DIAL550_MS_PID);
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            if (CanCreateInstance(deviceId))
            {
                // CanCreateInstance has already limited the type to these two, so one branch
                // always runs.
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
            // A fixed identity for this factory part, returned as a new but equal Guid on every
            // read.
            get { return new Guid("5A3C09E7-1D6B-4F82-9E45-B8C27D60F1A3"); }
        }
    }
}
