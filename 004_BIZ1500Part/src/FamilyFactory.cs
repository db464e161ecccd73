/*
 * MEF-exported factory part that claims one vendor id and one product id. It accepts both live HID
 * identifiers and offline identifiers. CreateInstance repeats CanCreateInstance and, on a match,
 * builds the PluginDevice constructor for that identifier type; otherwise it returns null.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace BIZ1500_Part
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;

        /// <summary>
        /// Placeholder: the first commit gives no product id for the BIZ 1500.
        /// </summary>
        private const int BIZ1500_PID = 0x1500;

        /// <summary>
        /// Accepts HID identifiers and offline records of BIZ1500_PID; anything else, including
        /// null, returns false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier)
            {
                var hidId = (UsbHidDeviceIdentifier)deviceId;
                return hidId.VendorId == VENDOR_ID && hidId.ProductId == BIZ1500_PID;
            }

            if (deviceId is OfflineDeviceIdentifier)
            {
                var offlineId = (OfflineDeviceIdentifier)deviceId;
                // OfflineDeviceIdentifier.ProductId is nullable, so the lifted == makes a null
                // product id compare false instead of throwing.
                return offlineId.VendorId == VENDOR_ID && offlineId.ProductId == BIZ1500_PID;
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;
            // CanCreateInstance is true only for the two identifier types, so the else branch
            // always receives an OfflineDeviceIdentifier.
            if (CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    plugin = new PluginDevice((UsbHidDeviceIdentifier)deviceId);
                }
                else
                {
                    plugin = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
            }
            return plugin;
        }

        public Guid Id
        {
            // A new Guid is built on each read, but always with the same value, so the part's
            // identity is stable.
            get { return new Guid("3E91B6D2-5A07-4C8F-9B14-72D0C5E8A613"); }
        }

        public Version Version
        {
            // Reports the version of the assembly this class is compiled into.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
