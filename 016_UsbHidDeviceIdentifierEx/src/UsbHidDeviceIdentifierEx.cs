/*
 * Plain data holders: the derived identifier adds an instance id and a list of per-collection
 * records, each with ids, version, serial, path, usage page and two ancestor instance ids.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;

namespace UsbHidDeviceIdentifierEx
{
    public class TopLevelCollection
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string Name { get; set; }
        public Version FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public string DevicePath { get; set; }
        public int MainUsagePage { get; set; }
        public string MainUsagePageName { get; set; }

        public string ParentDeviceInstanceId { get; set; }
        public string ParentParentDeviceInstanceId { get; set; }
    }

    public class UsbHidDeviceIdentifierEx : UsbHidDeviceIdentifier
    {
        public UsbHidDeviceIdentifierEx()
        {
            // The list is created here so it is never null, and callers add to it because its
            // setter is private.
            TopLevelCollections = new List<TopLevelCollection>();
        }

        public string DeviceInstanceId { get; set; }

        public List<TopLevelCollection> TopLevelCollections { get; private set; }
    }
}
