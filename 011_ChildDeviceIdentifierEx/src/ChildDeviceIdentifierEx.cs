/*
 * Plain data holders that extend a plugin child-device identifier with its parent device's
 * instance id, vendor id, firmware version and a list of top-level collection records, each with
 * its own ids, name, path, usage page and parent links.
 */
using System;
using System.Collections.Generic;

namespace ChildDeviceIdentifierEx
{
    public class ChildDeviceIdentifierEx : DevicePluginInterface.ChildDeviceIdentifier
    {
        public ChildDeviceIdentifierEx()
            : base()
        {
            // The list is created here so it is never null on a new instance; the private setter
            // means outside code can add to it but not replace it.
            ParentDeviceTopLevelCollections = new List<TopLevelCollection>();
        }

        public string ParentDeviceInstanceId { get; set; }

        public int ParentDeviceVendorId { get; set; }

        public Version ParentDeviceFirmwareVersion { get; set; }

        public List<TopLevelCollection> ParentDeviceTopLevelCollections { get; private set; }
    }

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
}
