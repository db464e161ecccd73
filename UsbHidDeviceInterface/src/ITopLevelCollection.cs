using System;

namespace UsbHidDeviceInterface
{
    /// <summary>
    /// One top-level collection of a HID device. Button usages are one-bit usages in input,
    /// output or feature reports; raw reports carry the vendor protocol on the vendor collection.
    /// </summary>
    public interface ITopLevelCollection
    {
        int MainUsagePage { get; }
        string DevicePath { get; }

        /// <summary>Raised on the device's read thread for every button input usage the device reports.</summary>
        event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;

        /// <summary>Raised on the device's read thread for every raw input report.</summary>
        event EventHandler<HidReportInputEventArgs> InputReportReceived;

        bool HasUsage(int usagePage, int usage);
        bool HasUsage(int usagePage, int usage, UsageType usageType, ReportType reportType);
        void SetHidButtonOutput(int usagePage, int usage, bool value);
        bool GetHidButtonFeature(int usagePage, int usage);
        void SetHidButtonFeature(int usagePage, int usage, bool value);

        /// <summary>Sends one raw output report.</summary>
        void SendOutputReport(byte[] report);
    }
}
