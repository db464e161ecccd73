/*
 * Defines one base exception derived from ApplicationException and many subclasses, each carrying
 * the context of a failed device operation. That context is a device handle, a parameter id or
 * name, or an address type or value. Each subclass that adds fields writes them into
 * SerializationInfo in GetObjectData, after the base data. Its serialization constructor reads
 * them back under the same string keys, so the context survives a serialization round trip.
 * Callers can catch GNDeviceAPIException to handle all of these types in one place, or catch one
 * subclass to act on a single case.
 */
using System;
using System.Runtime.Serialization;

namespace PelleNex
{
    /// <summary>
    /// Root of the hierarchy with no state of its own, so each constructor only forwards its
    /// arguments to ApplicationException.
    /// </summary>
    [Serializable]
    public class GNDeviceAPIException : ApplicationException
    {
        public GNDeviceAPIException() : base()
        {
        }

        public GNDeviceAPIException(string message) : base(message)
        {
        }

        public GNDeviceAPIException(string message, Exception innerException) : base(message, innerException)
        {            
        }

        /// <summary>
        /// Runs during deserialization; the base restores message and inner exception before any
        /// subclass reads its own keys.
        /// </summary>
        public GNDeviceAPIException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Writes only the base Exception data; every subclass override below calls this first and
        /// then appends its own keys.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// Carries the device handle and the numeric id of a parameter, so a handler can report both
    /// without parsing the message text.
    /// </summary>
    [Serializable]
    public class UnsupportedParameterException : GNDeviceAPIException
    {
        /// <summary>
        /// Fields are set only in constructors and exposed through read-only properties, so the
        /// context cannot change after creation.
        /// </summary>
        private int deviceHandle;
        private int parameterId;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public int ParameterId
        {
            get { return parameterId; }
        }

        /// <summary>
        /// Handle and id are stored as given; nothing here checks them, so zero or negative values
        /// pass through unchanged.
        /// </summary>
        public UnsupportedParameterException(int deviceHandle, int parameterId, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        public UnsupportedParameterException(int deviceHandle, int parameterId, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        /// <summary>
        /// Reads the "deviceHandle" and "parameterId" keys written by GetObjectData; GetInt32
        /// throws SerializationException if either key is absent, so both sides must use identical
        /// strings.
        /// </summary>
        public UnsupportedParameterException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
            parameterId = info.GetInt32("parameterId");
        }

        /// <summary>
        /// Base data first, then the two ints under the keys the serialization constructor expects.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
            info.AddValue("parameterId", parameterId);
        }
    }

    /// <summary>
    /// Same shape as UnsupportedParameterException, but it identifies the parameter by a string
    /// name instead of an int id.
    /// </summary>
    [Serializable]
    public class UnsupportedParameterNameException : GNDeviceAPIException
    {
        private int deviceHandle;
        private string parameterName;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public string ParameterName
        {
            get { return parameterName; }
        }

        /// <summary>
        /// parameterName is kept exactly as passed, including null or an empty string.
        /// </summary>
        public UnsupportedParameterNameException(int deviceHandle, string parameterName, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
            this.parameterName = parameterName;
        }

        public UnsupportedParameterNameException(int deviceHandle, string parameterName, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
            this.parameterName = parameterName;
        }

        /// <summary>
        /// Restores the handle with GetInt32 and the name with GetString; renaming a key here or in
        /// GetObjectData alone breaks deserialization of this type.
        /// </summary>
        public UnsupportedParameterNameException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
            parameterName = info.GetString("parameterName");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
            info.AddValue("parameterName", parameterName);
        }
    }    

    /// <summary>
    /// Carries a handle and parameter id for a refused parameter access, using the same fields and
    /// serialization keys as UnsupportedParameterException.
    /// </summary>
    [Serializable]
    public class ParameterAccessViolationException : GNDeviceAPIException
    {
        private int deviceHandle;
        private int parameterId;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public int ParameterId
        {
            get { return parameterId; }
        }

        public ParameterAccessViolationException(int deviceHandle, int parameterId, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        public ParameterAccessViolationException(int deviceHandle, int parameterId, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        /// <summary>
        /// Key names match every other handle-and-id exception in this file, so code reading
        /// SerializationInfo directly can treat them alike.
        /// </summary>
        public ParameterAccessViolationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
            parameterId = info.GetInt32("parameterId");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
            info.AddValue("parameterId", parameterId);
        }
    }

    /// <summary>
    /// Handle and parameter id for a value whose type does not fit the parameter; only the message
    /// can describe the types involved.
    /// </summary>
    [Serializable]
    public class ParameterTypeMismatchException : GNDeviceAPIException
    {
        private int deviceHandle;
        private int parameterId;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public int ParameterId
        {
            get { return parameterId; }
        }

        public ParameterTypeMismatchException(int deviceHandle, int parameterId, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        public ParameterTypeMismatchException(int deviceHandle, int parameterId, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        public ParameterTypeMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
            parameterId = info.GetInt32("parameterId");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
            info.AddValue("parameterId", parameterId);
        }
    }

    /// <summary>
    /// Handle and parameter id for a value outside the parameter's range; the value itself is not
    /// stored, so only the message can report it.
    /// </summary>
    [Serializable]
    public class ParameterValueOutOfRangeException : GNDeviceAPIException
    {
        private int deviceHandle;
        private int parameterId;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public int ParameterId
        {
            get { return parameterId; }
        }

        public ParameterValueOutOfRangeException(int deviceHandle, int parameterId, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        public ParameterValueOutOfRangeException(int deviceHandle, int parameterId, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
            this.parameterId = parameterId;
        }

        /// <summary>
        /// Restores the two ints written by GetObjectData below, under the same keys.
        /// </summary>
        public ParameterValueOutOfRangeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
            parameterId = info.GetInt32("parameterId");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
            info.AddValue("parameterId", parameterId);
        }
    }

    /// <summary>
    /// Carries only a device handle. This class and the handle-only classes after it add the same
    /// single field, so the exception type and message are all that tell them apart.
    /// </summary>
    [Serializable]
    public class DeviceDetachedException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        /// <summary>
        /// The handle is stored unchecked; a message is required, unlike the single-argument
        /// timeout constructor further down.
        /// </summary>
        public DeviceDetachedException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceDetachedException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceDetachedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception, serialized under the single key "deviceHandle".
    /// </summary>
    [Serializable]
    public class HeadsetNotConnectedException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public HeadsetNotConnectedException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public HeadsetNotConnectedException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public HeadsetNotConnectedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception; the handle is the only context kept for an unrecognised device.
    /// </summary>
    [Serializable]
    public class DeviceUnknownException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceUnknownException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceUnknownException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceUnknownException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception with the same constructors and serialization key as
    /// DeviceDetachedException.
    /// </summary>
    [Serializable]
    public class DeviceInvalidException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceInvalidException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceInvalidException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceInvalidException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception; the handle lets a catcher decide which device to retry or release.
    /// </summary>
    [Serializable]
    public class DeviceBusyException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceBusyException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceBusyException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceBusyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception; no byte count or packet data is kept, only the handle and message.
    /// </summary>
    [Serializable]
    public class DeviceTransferErrorException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceTransferErrorException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceTransferErrorException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceTransferErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    } 

    /// <summary>
    /// Handle-only exception; the missing file name is not stored, so it can only appear in the
    /// message.
    /// </summary>
    [Serializable]
    public class DeviceFileNotFoundException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceFileNotFoundException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceFileNotFoundException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceFileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception; the rejected file name is likewise not stored as a field.
    /// </summary>
    [Serializable]
    public class DeviceFilenameInvalidException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceFilenameInvalidException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceFilenameInvalidException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceFilenameInvalidException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Handle-only exception that alone among these types also offers a constructor taking no
    /// message.
    /// </summary>
    [Serializable]
    public class DeviceTimeoutException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        /// <summary>
        /// Chains implicitly to the parameterless base constructor, so Message falls back to the
        /// framework's default exception text rather than a device-specific one.
        /// </summary>
        public DeviceTimeoutException(int deviceHandle)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceTimeoutException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceTimeoutException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        /// <summary>
        /// Restores the handle from "deviceHandle", whichever of the three constructors built the
        /// original.
        /// </summary>
        public DeviceTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }    
    }

    /// <summary>
    /// Handle-only exception with the same constructor set and serialization key as the other
    /// device exceptions.
    /// </summary>
    [Serializable]
    public class DeviceAccessDeniedException : GNDeviceAPIException
    {
        private int deviceHandle;

        public int DeviceHandle
        {
            get { return deviceHandle; }
        }

        public DeviceAccessDeniedException(int deviceHandle, string message) : base(message)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceAccessDeniedException(int deviceHandle, string message, Exception innerException) : base(message, innerException)
        {
            this.deviceHandle = deviceHandle;
        }

        public DeviceAccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            deviceHandle = info.GetInt32("deviceHandle");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("deviceHandle", deviceHandle);
        }
    }

    /// <summary>
    /// Carries no device handle, only the address type text it was given, serialized under the key
    /// "addressType".
    /// </summary>
    [Serializable]
    public class AddressTypeException : GNDeviceAPIException
    {
        private string addressType;

        public string AddressType
        {
            get { return addressType; }
        }

        /// <summary>
        /// addressType is stored as passed; null survives until serialization writes it under
        /// "addressType".
        /// </summary>
        public AddressTypeException(string addressType, string message) : base(message)
        {
            this.addressType = addressType;
        }

        public AddressTypeException(string addressType, string message, Exception innerException) : base(message, innerException)
        {
            this.addressType = addressType;
        }

        public AddressTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            addressType = info.GetString("addressType");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("addressType", addressType);
        }
    }

    /// <summary>
    /// Carries the address value string only, serialized under "addressValue"; the property and key
    /// names both use AddressValue.
    /// </summary>
    [Serializable]
    public class AddressTypeValueException : GNDeviceAPIException
    {
        private string addressValue;

        public string AddressValue
        {
            get { return addressValue; }
        }

        public AddressTypeValueException(string addressValue, string message) : base(message)
        {
            this.addressValue = addressValue;
        }

        public AddressTypeValueException(string addressValue, string message, Exception innerException) : base(message, innerException)
        {
            this.addressValue = addressValue;
        }

        /// <summary>
        /// Reads "addressValue" with GetString; it must match the key written in GetObjectData.
        /// </summary>
        public AddressTypeValueException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            addressValue = info.GetString("addressValue");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("addressValue", addressValue);
        }
    }

    /// <summary>
    /// Carries only a message; GetObjectData is inherited, so only base exception data is
    /// serialized.
    /// </summary>
    [Serializable]
    public class DeviceParametersFileException : GNDeviceAPIException
    {
        public DeviceParametersFileException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Message-only exception with no extra fields or constructors beyond the message one.
    /// </summary>
    [Serializable]
    public class DeviceSettingsFileException : GNDeviceAPIException
    {
        public DeviceSettingsFileException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Message-only exception; any attribute detail must be placed in the message text.
    /// </summary>
    [Serializable]
    public class DeviceAttributesException : GNDeviceAPIException
    {
        public DeviceAttributesException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Message-only exception; no handle is kept, so the message must identify the device if that
    /// matters.
    /// </summary>
    [Serializable]
    public class AttachedDeviceException : GNDeviceAPIException
    {
        public AttachedDeviceException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Message-only exception; like the four above, it has a single constructor taking a message.
    /// </summary>
    [Serializable]
    public class GnProtocolMutexException : GNDeviceAPIException
    {
        public GnProtocolMutexException(string message) : base(message)
        {
        }
    }
}
