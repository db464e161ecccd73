/*
 * Builds a UsbHidDeviceInfo from a dongle identifier. The device-level fields go to its
 * constructor; then each top-level collection is copied field by field into its own
 * UsbHidDeviceInterfaceInfo and added to it.
 */
using UsbDeviceInfo;

namespace LINK370.Helpers
{
    internal static class UsbHidDeviceHelper
    {
        /// <summary>
        /// The dongle's USB HID device information, as the plug-in opens the dongle, for the
        /// records of its pairing list.
        /// </summary>
        public static UsbHidDeviceInfo CreateDongleUsbHidDeviceInfo(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            var deviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId);
            // An identifier with no top-level collections yields device information with no
            // interface records; the loop copies every collection and filters none.
            foreach (var tlc in id.TopLevelCollections)
            {
                deviceInfo.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo
                {
                    VendorId = tlc.VendorId,
                    ProductId = tlc.ProductId,
                    Name = tlc.Name,
                    DevicePath = tlc.DevicePath,
                    FirmwareVersion = tlc.FirmwareVersion,
                    MainUsagePage = tlc.MainUsagePage,
                    MainUsagePageName = tlc.MainUsagePageName,
                    SerialNumber = tlc.SerialNumber,
                    ParentDeviceInstanceId = tlc.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = tlc.ParentParentDeviceInstanceId
                });
            }

            return deviceInfo;
        }
    }
}
