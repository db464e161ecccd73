using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace LINK360
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// The two product ids Settings names (LINK360_UC_PID, LINK360_MS_PID).
        /// </summary>
        private const int LINK360_UC_PID = 41798;
        private const int LINK360_MS_PID = 41797;

        /// <summary>
        /// Accepts HID identifiers of vendor 0x0B0E with either product id; anything else (the
        /// plug-in has no offline settings) is refused.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (deviceId is UsbHidDeviceIdentifier hidDevice)
            {
                return hidDevice.VendorId == 0x0B0E && (hidDevice.ProductId == LINK360_UC_PID || hidDevice.ProductId == LINK360_MS_PID);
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
            }
            return instance;
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            get { return new Guid("4F6B2D98-A1C3-4E57-B90D-6E2A8C15F3B7"); }
        }
    }
}
