/*
 * Decides whether a device identifier belongs to this device family and, if it does, builds the
 * device plugin for it. A match needs vendor id 0x0B0E and product id 0x245D or 0x245E, on either
 * a live USB identifier or an offline identifier. CreateInstance reuses that test and then
 * resolves IDevicePlugin from the Autofac container, passing the identifier as a typed parameter.
 * The class is exported through MEF as an IDeviceFamilyFactoryPart.
 */
namespace LINK370
{
    using System;
    using System.ComponentModel.Composition;
    using Autofac;
    using DevicePluginInterface;
    using DeviceFamilyFactoryPartInterface;

    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region IDeviceFamilyFactoryPart members
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceIdentifier = deviceId as UsbDeviceIdentifier;
            OfflineDeviceIdentifier offlineDeviceIdentifier;

            // The 'as' cast gives null for any identifier that is not a UsbDeviceIdentifier, so
            // the vendor and product checks run only on USB identifiers.
            if (usbDeviceIdentifier != null && usbDeviceIdentifier.VendorId == 0x0B0E && (usbDeviceIdentifier.ProductId == 0x245D || usbDeviceIdentifier.ProductId == 0x245E))
            {
                return true;
            }

            // Offline identifiers carry nullable ids, so a missing vendor or product id rejects
            // the device. For example, vendor 0x0B0E with no product id returns false.
            if ((offlineDeviceIdentifier = deviceId as OfflineDeviceIdentifier) != null
                && offlineDeviceIdentifier.VendorId.HasValue
                && offlineDeviceIdentifier.ProductId.HasValue
                && offlineDeviceIdentifier.VendorId.Value == 0x0B0E
                && (offlineDeviceIdentifier.ProductId.Value == 0x245D || offlineDeviceIdentifier.ProductId.Value == 0x245E))
            {
                return true;
            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin instance = null;
            // Returns null when the identifier fails the family test, or when it is none of the
            // three handled kinds.
            if (CanCreateInstance(deviceId))
            {
                // Any identifier that gets here passed CanCreateInstance, so it is a
                // UsbDeviceIdentifier or an OfflineDeviceIdentifier. The HID test must therefore
                // come first, or a HID identifier would be taken by one of the later branches.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    UsbHidDeviceIdentifier usbHidDeviceId = deviceId as UsbHidDeviceIdentifier;
                    // Autofac matches the TypedParameter by its declared type against the plugin
                    // constructor's parameters.
                    instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), usbHidDeviceId));
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
                    instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbDeviceIdentifier), usbDeviceId));
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
                    instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(OfflineDeviceIdentifier), offlineDeviceId));
                }
            }

            return instance;
        }

        public Version Version
        {
            get
            {
                // Reports the version of the assembly that contains this factory.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public Guid Id
        {
            get
            {
                // Returns the same fixed GUID on every call.
                return new Guid("{88638BE4-FB2D-49F6-A123-C17AB329B275}");
            }
        }

        #endregion

    }
}
