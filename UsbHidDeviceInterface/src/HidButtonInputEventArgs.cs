/*
 * Event arguments and enums for HID input: a button usage with its value, a raw input report, and
 * the usage and report kinds that ITopLevelCollection.HasUsage filters by.
 */
using System;

namespace UsbHidDeviceInterface
{
    public class HidUsageInfo
    {
        public int UsagePage { get; set; }
        public int Usage { get; set; }
    }

    public class HidButtonInputEventArgs : EventArgs
    {
        public HidUsageInfo UsageInfo { get; set; }
        public bool Value { get; set; }
    }

    public class HidReportInputEventArgs : EventArgs
    {
        public byte[] Report { get; set; }
    }

    /// <summary>Which kind of usage is asked for; None accepts any.</summary>
    public enum UsageType
    {
        None,
        InputReport,
        OutputReport,
        FeatureReport
    }

    public enum ReportType
    {
        Input,
        Output,
        Feature
    }
}
