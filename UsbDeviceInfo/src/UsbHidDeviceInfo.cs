using System;

namespace UsbDeviceInfo
{
    /// <summary>
    /// What is known of a USB HID device before it is opened: the same fields as the plug-in
    /// contract's UsbHidDeviceIdentifierEx, whose top-level collection entries it holds.
    /// </summary>
    public class UsbHidDeviceInfo : UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx, IDisposable
    {
        public UsbHidDeviceInfo(int vendorId, int productId, string productName, Version firmwareVersion, string serialNumber, string deviceInstanceId)
        {
            VendorId = vendorId;
            ProductId = productId;
            ProductName = productName;
            FirmwareVersion = firmwareVersion;
            SerialNumber = serialNumber;
            DeviceInstanceId = deviceInstanceId;
        }

        public void AddTopLevelCollection(UsbHidDeviceInterfaceInfo topLevelCollection)
        {
            TopLevelCollections.Add(topLevelCollection);
            if (DevicePath == null)
            {
                DevicePath = topLevelCollection.DevicePath;
            }
        }

        public void Dispose()
        {
            TopLevelCollections.Clear();
        }
    }

    /// <summary>One top-level collection of the device, with its own device path.</summary>
    public class UsbHidDeviceInterfaceInfo : UsbHidDeviceIdentifierEx.TopLevelCollection
    {
    }
}
