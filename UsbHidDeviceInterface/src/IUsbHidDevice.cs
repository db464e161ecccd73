using System;
using System.Collections.Generic;

namespace UsbHidDeviceInterface
{
    /// <summary>
    /// An opened USB HID device: its identity and its top-level collections, each with its own device path.
    /// </summary>
    public interface IUsbHidDevice : IDisposable
    {
        int VendorId { get; }
        int ProductId { get; }
        string ProductName { get; }
        Version FirmwareVersion { get; }
        string SerialNumber { get; }
        /// <summary>Path of the device's main top-level collection.</summary>
        string DevicePath { get; }
        string DeviceInstanceId { get; }
        IEnumerable<ITopLevelCollection> TopLevelCollections { get; }
    }
}
