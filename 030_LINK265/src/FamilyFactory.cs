/*
 * Exports, via MEF, the factory that claims LINK 265 devices. CanCreateInstance accepts a USB HID
 * or offline identifier whose vendor id is VENDOR_ID and product id is LINK265_PID, and
 * CreateInstance builds a PluginDevice from whichever of the two kinds it was given.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace LINK265
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;

        /// <summary>
        /// Placeholder: the first commit gives no product id for the LINK 265.
        /// </summary>
        private const int LINK265_PID = 0x0265;

        /// <summary>
        /// Accepts HID identifiers and offline records of LINK265_PID; anything else, including
        /// null, returns false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier)
            {
                var hidId = (UsbHidDeviceIdentifier)deviceId;
                return hidId.VendorId == VENDOR_ID && hidId.ProductId == LINK265_PID;
            }

            if (deviceId is OfflineDeviceIdentifier)
            {
                var offlineId = (OfflineDeviceIdentifier)deviceId;
                return offlineId.VendorId == VENDOR_ID && offlineId.ProductId == LINK265_PID;
            }

            return false;
        }

        /// <summary>
        /// CreateInstance repeats the CanCreateInstance test, so an identifier it refuses,
        /// including null, yields null rather than an exception.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;
            if (CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    plugin = new PluginDevice((UsbHidDeviceIdentifier)deviceId);
                }
                else
                {
                    // Only an OfflineDeviceIdentifier reaches this branch, since CanCreateInstance
                    // accepts no other kind besides USB HID.
                    plugin = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
            }
            return plugin;
        }

        public Guid Id
        {
            // A fixed GUID; each read builds a new Guid of the same value, so the part's identity
            // stays the same between calls.
            get { return new Guid("5B0D8E3A-94C1-4E27-A6F5-0C3B71D29E84"); }
        }

        public Version Version
        {
            // The version of the assembly this factory is compiled into.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
