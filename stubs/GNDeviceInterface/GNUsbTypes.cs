// Stand-in for the types of the native USB driver layer under PelleNex (the GN_USB_* API):
// return codes, device and usage descriptions, callbacks, and the reply codes of the GN protocol.
// Global namespace, as PelleNex uses them; IGNDeviceInterface in namespace GNDeviceInterface.

public enum GN_USB_RetCode
{
    USB_RC_OK = 0,
    GN_USB_SUCCESS = USB_RC_OK,
    USB_RC_FAILED,
    USB_RC_PARAMETER_INVALID,
    USB_RC_DEVICE_INVALID,
    USB_RC_DEVICE_BUSY,
    USB_RC_DEVICE_TIMEOUT,
    USB_RC_DEVICE_ACCESS_DENIED,
    USB_RC_UNKNOWN_COMMAND,
    GN_USB_ERR_NOT_SUPPORTED = USB_RC_UNKNOWN_COMMAND,
    USB_RC_DATA_IN_INVALID,
    USB_RC_DATA_IN_ERROR,
    USB_RC_DATA_OUT_ERROR,
    USB_RC_TRANSFER_ERROR,
    USB_RC_TRANSFER_ONGOING,
    USB_RC_TRANSFER_COMPLETED,
    USB_RC_FILE_NOT_FOUND,
    USB_RC_FILENAME_INVALID
}

public enum GN_USB_ReportType { GN_USB_INPUT_REPORT, GN_USB_OUTPUT_REPORT, GN_USB_FEATURE_REPORT }

public struct GN_USB_DeviceInfo
{
    public ushort DeviceID;
    public string DeviceName;
    public ushort VendorID;
    public ushort ProductID;
    /// <summary>BCD: 0x0152 is version 1.52.</summary>
    public ushort VersionNumber;
    public ushort MainUsagePage;
    public string SerialNumber;
}

public struct GN_USB_UsageInfo
{
    public ushort DeviceID;
    public ushort UsagePage;
    public ushort Usage;
    public GN_USB_ReportType ReportType;
    public bool IsAbsolute;
}

/// <summary>Byte 4 of a refused reply.</summary>
public enum GNProtocolDeviceReplyEvent : byte { CMD_NOT_SUPPORTED = 0xFC, CMD_INVALID_IN_CURRENT_STATE = 0xFD, NACK = 0xFE }

/// <summary>Byte 5 of a NACK reply (0xFD there means access denied).</summary>
public enum GNProtocolNackError : byte { NACK_CAUSE_NOT_AVAILABLE = 0xFE, NACK_CMD_NOT_ALLOWED = 0xFF }

public delegate void GN_USB_DeviceAttachedDel(GN_USB_DeviceInfo deviceInfo);
public delegate void GN_USB_DeviceRemovedDel(ushort deviceIndex);
public delegate void GN_USB_InputButtonDataDel(ushort deviceIndex, ushort usagePage, ushort usage, bool buttonSet);
public delegate void GN_USB_InputValueDataDel(ushort deviceIndex, ushort usagePage, ushort usage, ushort valueBytes, uint value);
public delegate void GN_USB_InputValueArrDataDel(ushort deviceIndex, ushort usagePage, ushort usage, ushort valueBytes, byte[] valueData);
public delegate void GN_USB_ProtocolInputDataDel(ushort deviceIndex, byte[] protocolPacket);

namespace GNDeviceInterface
{
    public interface IGNDeviceInterface
    {
        bool GN_USB_IsLyncCompliant(ushort deviceIndex);
        GN_USB_RetCode GN_USB_InitializeInputButtonOnUsage(ushort deviceIndex, ushort usagePage, ushort usage);
    }
}
