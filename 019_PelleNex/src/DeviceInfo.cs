/*
 * Public identity of a device: its handle, name, USB ids, firmware and serial number, plus an
 * internal index.
 */
namespace PelleNex
{
    public struct DeviceInfo
    {
        internal ushort deviceIndex;
        public int deviceHandle;
        public string deviceName;
        public int vendorId;
        public string productId;
        public string productSubId;
        public string productTypeId;
        public string firmwareVersion;
        public string serialNumber;
    }
}
