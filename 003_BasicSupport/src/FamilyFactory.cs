using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

using DevicePluginInterface;

using DeviceFamilyFactoryPartInterface;

namespace BasicSupport
{
    /// <summary>
    /// Exported through MEF as IDeviceFamilyFactoryPart. The plug-in only recognises its products
    /// (it has no device I/O), so it serves live HID devices and offline records of vendor 0x0B0E
    /// with one of the product ids PluginDevice names.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        private const int VendorId = 0x0B0E;

        /// <summary>
        /// The product ids PluginDevice.InitializeProductInformations knows; any other id throws there.
        /// </summary>
        private static readonly int[] ProductIds =
        {
            2116, 2117, 41776, 41781, 41784, 864, 865, 866, 867, 868, 2352, 2353, 6400, 8448, 33056, 37680, 37712
        };

        #region Interface implementation

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;

            // Null comes back for any identifier this family does not claim.
            if (this.CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    plugin = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    plugin = new PluginDevice(deviceId as OfflineDeviceIdentifier);
                }
            }

            return plugin;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // PluginDevice has no constructor for a plain USB identifier, so only HID ones match.
            var hidDeviceId = deviceId as UsbHidDeviceIdentifier;
            if (hidDeviceId != null)
            {
                return hidDeviceId.VendorId == VendorId && ProductIds.Contains(hidDeviceId.ProductId);
            }

            var offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // Offline identifiers carry nullable codes, so both must be present before
                // comparing.
                return offlineDeviceId.VendorId == VendorId && offlineDeviceId.ProductId != null && ProductIds.Contains(offlineDeviceId.ProductId.Value);
            }

            return false;
        }

        public Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Fixed identity of this factory part.
        /// </summary>
        public Guid Id
        {
            get { return new Guid("9A1F0C44-2B7E-4D3A-8F61-0E5C3B2A7D19"); }
        }
        #endregion
    }
}
