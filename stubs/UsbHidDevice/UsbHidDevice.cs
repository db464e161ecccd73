// Stand-in for the raw USB HID access library (UsbHidDevice.UsbHidDevice : IUsbHidDevice): no HID
// headset is attached here. A device is opened from the paths of its top-level collections, looked
// up in the shared simulated device list (SimulatedDevices); every opener of one path shares one
// simulated headset (SimulatedHidHeadset), which keeps its HID usages and answers GN protocol frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimulatedDevices;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    public class UsbHidDevice : IUsbHidDevice
    {
        private readonly SimulatedHidHeadset headset;
        private readonly List<TopLevelCollection> topLevelCollections;

        /// <summary>
        /// Opens the simulated device owning any of the info's top-level collection paths; only
        /// those collections are opened. Throws IOException when no simulated device has the path.
        /// </summary>
        public UsbHidDevice(UsbHidDeviceInfo usbHidDeviceInfo)
        {
            var paths = usbHidDeviceInfo.TopLevelCollections.Select(t => t.DevicePath).Where(p => p != null).ToList();
            headset = paths.Select(SimulatedHidHeadset.Find).FirstOrDefault(h => h != null);
            if (headset == null)
            {
                throw new IOException("No HID device at " + string.Join(", ", paths));
            }

            var device = headset.Device;
            topLevelCollections = device.UsagePages
                .Where(page => paths.Any(p => string.Equals(p, device.TopLevelCollectionPath(page), StringComparison.OrdinalIgnoreCase)))
                .Select(page => new TopLevelCollection(headset, page, device.TopLevelCollectionPath(page)))
                .ToList();
            DeviceInstanceId = usbHidDeviceInfo.DeviceInstanceId;
            headset.Open(this);
        }

        public int VendorId => headset.Device.VendorId;

        public int ProductId => headset.Device.ProductId;

        public string ProductName => headset.Device.Name;

        public Version FirmwareVersion => new Version(headset.Device.FirmwareVersion);

        public string SerialNumber => headset.Device.SerialNumber;

        public string DevicePath => headset.Device.Path;

        public string DeviceInstanceId { get; }

        public IEnumerable<ITopLevelCollection> TopLevelCollections => topLevelCollections;

        internal IEnumerable<TopLevelCollection> OpenCollections => topLevelCollections;

        /// <summary>
        /// Simulates the headset reporting a button input usage (a press or release on the headset,
        /// e.g. page 0x0B usage 0x20 hook switch, 0x2F phone mute; page 0xFF30 usage 0x97 line busy).
        /// devicePath is the device's path or the path of any of its top-level collections.
        /// </summary>
        public static void SimulateButtonInput(string devicePath, int usagePage, int usage, bool value)
        {
            var headset = SimulatedHidHeadset.Find(devicePath);
            if (headset == null)
            {
                throw new IOException("No HID device at " + devicePath);
            }

            headset.Input(usagePage, usage, value);
        }

        /// <summary>
        /// Simulates the headset sending a GN protocol event by itself (e.g. command 0x12, data
        /// 02 flags percent 00 00: a battery status change); the headset keeps the data after the
        /// sub-command as that parameter's value. devicePath as for SimulateButtonInput.
        /// </summary>
        public static void SimulateEvent(string devicePath, byte command, byte[] data)
        {
            var headset = SimulatedHidHeadset.Find(devicePath);
            if (headset == null)
            {
                throw new IOException("No HID device at " + devicePath);
            }

            headset.Event(command, data);
        }

        public void Dispose()
        {
            headset.Close(this);
        }

        internal class TopLevelCollection : ITopLevelCollection
        {
            private readonly SimulatedHidHeadset headset;

            public TopLevelCollection(SimulatedHidHeadset headset, int mainUsagePage, string devicePath)
            {
                this.headset = headset;
                MainUsagePage = mainUsagePage;
                DevicePath = devicePath;
            }

            public int MainUsagePage { get; }

            public string DevicePath { get; }

            public event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;

            public event EventHandler<HidReportInputEventArgs> InputReportReceived;

            public bool HasUsage(int usagePage, int usage)
            {
                return SimulatedHidHeadset.Usages(MainUsagePage).Any(u => u.Page == usagePage && u.Usage == usage);
            }

            public bool HasUsage(int usagePage, int usage, UsageType usageType, ReportType reportType)
            {
                return SimulatedHidHeadset.Usages(MainUsagePage).Any(u => u.Page == usagePage && u.Usage == usage && u.Report == reportType)
                    && (usageType == UsageType.None || (int)usageType - 1 == (int)reportType);
            }

            public void SetHidButtonOutput(int usagePage, int usage, bool value)
            {
                Check(usagePage, usage, ReportType.Output);
                headset.Output(MainUsagePage, usagePage, usage, value);
            }

            public bool GetHidButtonFeature(int usagePage, int usage)
            {
                Check(usagePage, usage, ReportType.Feature);
                return headset.Get(usagePage, usage);
            }

            public void SetHidButtonFeature(int usagePage, int usage, bool value)
            {
                Check(usagePage, usage, ReportType.Feature);
                headset.Output(MainUsagePage, usagePage, usage, value);
            }

            public void SendOutputReport(byte[] report)
            {
                if (MainUsagePage != SimulatedHidHeadset.GnUsagePage)
                {
                    throw new IOException("The collection has no raw output report");
                }

                headset.Receive(report);
            }

            internal void RaiseButtonInput(int usagePage, int usage, bool value)
            {
                ButtonInputReceived?.Invoke(this, new HidButtonInputEventArgs { UsageInfo = new HidUsageInfo { UsagePage = usagePage, Usage = usage }, Value = value });
            }

            internal void RaiseInputReport(byte[] report)
            {
                InputReportReceived?.Invoke(this, new HidReportInputEventArgs { Report = report });
            }

            private void Check(int usagePage, int usage, ReportType reportType)
            {
                if (!HasUsage(usagePage, usage, UsageType.None, reportType))
                {
                    throw new IOException(string.Format("No {0} usage 0x{1:X4}/0x{2:X4} in collection 0x{3:X4}", reportType, usagePage, usage, MainUsagePage));
                }
            }
        }
    }
}
