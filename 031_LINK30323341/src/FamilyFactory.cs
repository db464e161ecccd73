/*
 * Decides which device identifiers this plugin family handles and builds a PluginDevice for them.
 * CanCreateInstance accepts a fixed set of USB product IDs under one vendor ID. It probes one HID
 * product by constructing and disposing a PluginDevice, and accepts two product IDs for offline
 * identifiers. CreateInstance reruns that check, then picks the PluginDevice constructor overload
 * matching the identifier's runtime type, and returns null when the check fails.
 */
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;

namespace LINK30_32_33_41
{
    using System.ComponentModel.Composition;
    using System.Reflection;

    /// <summary>
    /// The MEF Export attribute lets a composition container discover this class as an
    /// IDeviceFamilyFactoryPart without a direct reference to it.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if ((deviceId as UsbDeviceIdentifier) is UsbDeviceIdentifier)
            {
                UsbDeviceIdentifier usbidentifier = deviceId as UsbDeviceIdentifier;
                // A USB identifier with another vendor ID, or with a product ID outside the cases
                // below, falls through to the offline check and ends as false unless it is also an
                // OfflineDeviceIdentifier.
                if (usbidentifier.VendorId == 0xb1e)
                {
                    switch (usbidentifier.ProductId)
                    {
                        case 0x0925:
                        case 0x0926:
                        case 0x0927:
                        case 0x0928:
                            return true;

                        case 0x9350:
                            // For this product the only test is whether a PluginDevice can be
                            // built. Any exception from the constructor or from Dispose makes the
                            // answer false, and a non-HID identifier is rejected.
                            if (deviceId is UsbHidDeviceIdentifier)
                            {
                                try
                                {
                                    IDevicePlugin invalidPlugin = new PluginDevice(deviceId as UsbHidDeviceIdentifier);

                                    invalidPlugin.Dispose();
                                    return true;
                                }
                                catch (Exception)
                                {
                                    return false;
                                }
                            }
                            return false;
                    }
                }
            }

            bool result = false;

            if (deviceId is OfflineDeviceIdentifier)
            {
                OfflineDeviceIdentifier identifier = deviceId as OfflineDeviceIdentifier;

                // Both nullable IDs must be present and the vendor must match. For example, vendor
                // 0xb1e with product 0x0926 passes this test, but the switch still yields false,
                // since only 0x0925 and 0x0927 are accepted offline.
                if ((identifier.VendorId != null)
                    && (identifier.ProductId != null)
                    && (identifier.VendorId == 0xb1e)
                    && (identifier.ProductId != null))
                {
                    switch (identifier.ProductId ?? 0)
                    {
                        case 0x0925:
                        case 0x0927:
                            result = true;
                            break;
                        default:
                            result = false;
                            break;
                    }
                }
            }

            return result;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin plugin = null;

            if (CanCreateInstance(deviceId))
            {
                // The HID type is tested first, so an identifier that passes both the HID and the
                // plain USB checks reaches the HID constructor overload.
                if ((deviceId as UsbHidDeviceIdentifier) is UsbHidDeviceIdentifier)
                {
                    UsbHidDeviceIdentifier hidId = deviceId as UsbHidDeviceIdentifier;

                    plugin = new PluginDevice(hidId);
                }
                else if ((deviceId as UsbDeviceIdentifier) is UsbDeviceIdentifier)
                {
                    UsbDeviceIdentifier usbId = deviceId as UsbDeviceIdentifier;

                    plugin = new PluginDevice(usbId);
                }
                else if ((deviceId as OfflineDeviceIdentifier) is OfflineDeviceIdentifier)
                {
                    OfflineDeviceIdentifier offlineId = deviceId as OfflineDeviceIdentifier;

                    plugin = new PluginDevice(offlineId);
                }
            }

            return plugin;
        }

        public Guid Id
        {
            // A new Guid is built on each call, but always with the same value, so the family's
            // identity stays stable across calls.
            get { return new Guid("5C7BBC80-3392-4EC7-BB22-FFF988DBE02A"); }
        }

        public Version Version
        {
            // Reports the version of the assembly that contains this factory.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
