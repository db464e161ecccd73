/*
 * Exported through MEF as an IDeviceFamilyFactoryPart, this factory lets the host test a device
 * identifier against one vendor id and two product ids. On a match it builds a PluginDevice: a
 * live one from a USB HID identifier, or an offline one from an offline record. CreateInstance
 * repeats the check itself, so an unmatched identifier gives null instead of an exception.
 */
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace LINK350
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// The two product ids SettingsVp3 names (LINK350_UC_PID, LINK350_MS_PID).
        /// </summary>
        private const int LINK350_UC_PID = 0xA342;
        private const int LINK350_MS_PID = 0xA340;

        /// <summary>
        /// Accepts HID identifiers and offline records of vendor 0x0B0E with either product id;
        /// anything else is refused.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // The pattern binds hidDevice only when the type test succeeds; a null deviceId
            // matches neither pattern and ends at false.
            if (deviceId is UsbHidDeviceIdentifier hidDevice)
            {
                return hidDevice.VendorId == 0x0B0E && (hidDevice.ProductId == LINK350_UC_PID || hidDevice.ProductId == LINK350_MS_PID);
            }

            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                return offlineDevice.VendorId == 0x0B0E && (offlineDevice.ProductId == LINK350_UC_PID || offlineDevice.ProductId == LINK350_MS_PID);
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            if (CanCreateInstance(deviceId))
            {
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
            // The version of the assembly holding this factory, not of any device.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // A new Guid is parsed on each read, but the text is constant, so the value never
            // changes.
            get { return new Guid("C81F4A62-7E39-4D05-A2B8-19E6F3D07C54"); }
        }
    }
}
