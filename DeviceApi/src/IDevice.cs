using System;

namespace DeviceApi
{
    /// <summary>
    /// Raised when a device reports a new value; value is null when the change is not absolute.
    /// </summary>
    public delegate void ParameterValueChangedHandler(IParameter sender, int parameterId, string parameterName, object value);

    public delegate void ChildDeviceAttachedHandler(IDevice parent, IChildDevice device);

    public delegate void ChildDeviceDetachedHandler(IDevice parent, IChildDevice device);

    /// <summary>
    /// Parameter access of a device. targetGnpAddress -1 sends to the device's own address.
    /// </summary>
    public interface IParameter
    {
        event ParameterValueChangedHandler ParameterValueChanged;

        bool IsParameterSupported(int parameterId);

        void SendCommand(int parameterId, int targetGnpAddress = -1);
        void SetParameter(int parameterId, bool value, int targetGnpAddress = -1);
        void SetParameter(int parameterId, int value, int targetGnpAddress = -1);
        void SetParameter(int parameterId, string value, int targetGnpAddress = -1);
        void SetParameter(int parameterId, byte[] value, int targetGnpAddress = -1);
        bool GetBooleanParameter(int parameterId, int targetGnpAddress = -1);
        int GetIntegerParameter(int parameterId, int targetGnpAddress = -1);
        string GetStringParameter(int parameterId, int targetGnpAddress = -1);
        byte[] GetByteArrayParameter(int parameterId, int targetGnpAddress = -1);

        /// <summary>
        /// Ids of string parameters kept by the PC (values chosen here: 9900-9901).
        /// </summary>
        public enum StringParameter
        {
            STRINGPARAMETERPERSISTEDCUSTOMNAME = 9900,
            TARGETSOFTPHONEGUID = 9901
        }

        /// <summary>
        /// Ids of string parameters not shown to the user (value chosen here: 9910).
        /// </summary>
        public enum StringHiddenParameters
        {
            SKUNUMBER = 9910
        }
    }

    public interface IDeviceBase : IParameter
    {
        string Name { get; }
        int ProductId { get; }
        Version FirmwareVersion { get; }
    }

    public interface IChildDevice : IDeviceBase
    {
        int Address { get; }
    }

    /// <summary>
    /// A USB attached device (a base or a corded headset); headsets behind a base come as child devices.
    /// </summary>
    public interface IDevice : IDeviceBase, IDisposable
    {
        event ChildDeviceAttachedHandler ChildDeviceAttached;
        event ChildDeviceDetachedHandler ChildDeviceDetached;

        bool IsLyncCompliant { get; }
        string SerialNumber { get; }

        /// <summary>Sets the PC-side value of a parameter for the given USB product id, without device traffic.</summary>
        void SetLocalParameter(int productId, int parameterId, bool value);
        void SetLocalParameter(int productId, int parameterId, string value);
    }

    public interface IDeviceFactory
    {
        IDevice CreateInstance(string usbDevicePath);
    }
}
