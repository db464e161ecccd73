/*
 * Decides whether a device identifier belongs to this plugin and, if it does, builds a
 * PluginDevice for it. The class is exported through MEF as an IDeviceFamilyFactoryPart.
 * CreateInstance calls CanCreateInstance first, so the two methods always agree on which
 * identifiers are accepted. USB identifiers are matched by vendor and product ID. Offline
 * identifiers are matched by those IDs, or by major and sub type when an ID is missing. Child
 * identifiers are matched by major and sub type alone.
 */
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace SPEAK450
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            
            // A USB identifier matches on vendor 0x0B0E with product 2376 or 2377. Any other
            // product falls through to the type checks below.
            if (deviceId is UsbDeviceIdentifier usbDevice && 
               usbDevice.VendorId == 0x0B0E)
            {
                switch (usbDevice.ProductId)
                {
                    case 2376:
                    case 2377:
                        return true;
                }
            }
            
            if (deviceId is OfflineDeviceIdentifier offlineDevice)
            {
                // When both IDs are present, only product 2377 is accepted, so an offline
                // identifier for 2376 returns false. The major/sub type test is reached only when
                // either ID is null.
                if (offlineDevice.VendorId != null && offlineDevice.ProductId != null)
                {
                    if (offlineDevice.VendorId == 0x0B0E && offlineDevice.ProductId == 2377)
                    {
                        return true;
                    }
                }
                else if ((offlineDevice.MajorType != null && offlineDevice.MajorType == 8) && (offlineDevice.SubType != null && offlineDevice.SubType == 2))
                {
                    return true;
                }
            }

            // Child devices are matched only by major type 8 with sub type 2; vendor and product
            // IDs are not consulted.
            if (deviceId is ChildDeviceIdentifier childDevice)
            {
                if (childDevice.ChildDeviceMajorType != null &&
                   childDevice.ChildDeviceMajorType == 8 && 
                   childDevice.ChildDeviceSubType != null && 
                   childDevice.ChildDeviceSubType == 2)
                {
                    return true;
                }
            }
            
            return false;
        }
        

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            if (CanCreateInstance(deviceId))
            {
                // The HID identifier is tested before the plain USB one, so a HID identifier
                // reaches the PluginDevice constructor for its own type.
                if ((deviceId is UsbHidDeviceIdentifier))
                {
                    UsbHidDeviceIdentifier id = deviceId as UsbHidDeviceIdentifier;
                    instance = new PluginDevice(id);
                }
                else if ((deviceId is UsbDeviceIdentifier))
                {
                    UsbDeviceIdentifier id = deviceId as UsbDeviceIdentifier;
                    instance = new PluginDevice(id);
                }
                else if ((deviceId is OfflineDeviceIdentifier))
                {
                    OfflineDeviceIdentifier id = deviceId as OfflineDeviceIdentifier;
                    instance = new PluginDevice(id);
                }
                else if ((deviceId is ChildDeviceIdentifier))
                {
                    ChildDeviceIdentifier id = deviceId as ChildDeviceIdentifier;
                    instance = new PluginDevice(id);
                }
            }
            // This is null when CanCreateInstance rejects the identifier, or when it is none of
            // the four types tested.
            return instance;
        }

        public Version Version
        {
            // Reports the version of the assembly this code runs in, which is the plugin's own
            // assembly.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // A constant value, so every call returns an equal Guid that identifies this factory.
            get { return new Guid("37685954-261E-4CD5-8E2E-5216F65EAAF9"); }
        }

    }
}
