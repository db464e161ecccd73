/*
 * Decides whether a device identifier belongs to this family and builds a PluginDevice for it.
 * CanCreateInstance matches vendor and product IDs from either a live USB identifier or an offline
 * one. CreateInstance calls it first and then picks the PluginDevice constructor by identifier
 * type. Version and Id report the executing assembly's version and a fixed GUID.
 */
namespace UCVoiceFamily
{
    #region Using directives

    using DevicePluginInterface;

    using DeviceFamilyFactoryPartInterface;

    using System;
    using System.ComponentModel.Composition;
    using System.Reflection;

    #endregion
    
    #region Sourcecode

    /// <summary>
    /// MEF exports the class under the IDeviceFamilyFactoryPart contract, so a composition
    /// container can discover it without a direct reference to this type.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region IDeviceFamilyFactoryPart Members

        /// <summary>
        /// Returns true only for vendor 0xB0E with one of the fourteen listed product IDs. The same
        /// list appears once per identifier type, so a change to one list must be repeated in the
        /// other.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                // A USB identifier from another vendor skips the switch and falls through to the
                // offline check, and then, unless it is also an OfflineDeviceIdentifier, to the
                // final return false.
                if (usbDeviceId.VendorId == 0xB0E)
                {
                    switch (usbDeviceId.ProductId)
                    {
                        case 0x0030:
                        case 0x0031:
                        case 0x0032:
                        case 0x0033:
                        case 0x0040:
                        case 0x0041:
                        case 0x0042:
                        case 0x0043:
                                return true;
                        case 0x0340:
                        case 0x0341:
                        case 0x0750:
                        case 0x0751:
                        case 0x0752:
                        case 0x0753:
                                return true;
                        default:
                            return false;
                    }
                }
            }
            OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // Offline IDs are nullable, and a missing one rejects the device: vendor 0xB0E
                // with no product ID returns false.
                if (offlineDeviceId.VendorId.HasValue  && offlineDeviceId.ProductId.HasValue)
                {
                    if (offlineDeviceId.VendorId.Value == 0xB0E)
                    {
                        // There is no default case here, so an unlisted product drops out of the
                        // switch to the final return false.
                        switch (offlineDeviceId.ProductId.Value)
                        {
                            case 0x0030:
                            case 0x0031:
                            case 0x0032:
                            case 0x0033:
                            case 0x0040:
                            case 0x0041:
                            case 0x0042:
                            case 0x0043:
                                return true;
                            case 0x0340:
                            case 0x0341:
                            case 0x0750:
                            case 0x0751:
                            case 0x0752:  
                            case 0x0753:  
                                    return true;
                        } 
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when CanCreateInstance rejects the identifier. An accepted identifier is
        /// passed to the PluginDevice constructor that matches its runtime type.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            if (this.CanCreateInstance(deviceId))
            {
                // The HID test comes first. Any other USB identifier accepted by CanCreateInstance
                // is excluded by the next branch and leaves devicePlugin null.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    UsbHidDeviceIdentifier usbDeviceId = deviceId as UsbHidDeviceIdentifier;
                    devicePlugin = new PluginDevice(usbDeviceId);
                }
                else if (!(deviceId is UsbDeviceIdentifier))
                {
                    if (deviceId is OfflineDeviceIdentifier)
                    {
                        OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
                        devicePlugin = new PluginDevice(offlineDeviceId);
                    }
                }
            }
            return devicePlugin;
        }

        public Version Version
        {
            get
            {
                // Reports the version of the assembly that contains this code, so the factory
                // version follows the build of this plugin assembly.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }


        public Guid Id
        {
            get
            {
                // The GUID is built anew on each call but always has the same value, so it
                // identifies this factory part.
                return new Guid("{C4630DE7-551D-40DE-B2B1-379B3DE4A877}");
            }
        }

        #endregion
    }

    #endregion
}
