using System;
using System.ComponentModel.Composition;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace LINK230_260
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VENDOR_ID = 0x0B0E;

        /// <summary>
        /// Placeholder: the first commit gives no product id for the LINK 230.
        /// </summary>
        internal const int LINK230_PID = 0x0230;

        /// <summary>
        /// Placeholder: the first commit gives no product id for the LINK 260.
        /// </summary>
        internal const int LINK260_PID = 0x0260;

        /// <summary>
        /// Accepts HID identifiers and offline records of LINK230_PID and LINK260_PID; anything
        /// else, including null, returns false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier)
            {
                var hidId = (UsbHidDeviceIdentifier)deviceId;
                return hidId.VendorId == VENDOR_ID && (hidId.ProductId == LINK230_PID || hidId.ProductId == LINK260_PID);
            }

            if (deviceId is OfflineDeviceIdentifier)
            {
                var offlineId = (OfflineDeviceIdentifier)deviceId;
                return offlineId.VendorId == VENDOR_ID && (offlineId.ProductId == LINK230_PID || offlineId.ProductId == LINK260_PID);
            }

            return false;
        }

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
                    plugin = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
            }
            return plugin;
        }

        public Guid Id
        {
            get { return new Guid("A7C4E219-0B6D-4F83-8E52-19D3F60B7C48"); }
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
