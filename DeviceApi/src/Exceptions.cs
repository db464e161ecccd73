/*
 * Defines the device API's exceptions as one tree under DeviceApiException. ParameterException
 * adds the id of the parameter involved and has six subclasses, while DeviceBusyException and
 * DeviceRemovedException derive straight from the base and carry no id. A catch of
 * ParameterException thus takes the six parameter errors, and a catch of DeviceApiException takes
 * every type here.
 */
using System;

namespace DeviceApi
{
    public class DeviceApiException : Exception
    {
        public DeviceApiException(string message, Exception inner) : base(message, inner) { }
    }

    public class ParameterException : DeviceApiException
    {
        /// <summary>
        /// Set only by the constructor, so the id stays as thrown.
        /// </summary>
        public int ParameterId { get; private set; }

        public ParameterException(int parameterId, string message, Exception inner) : base(message, inner)
        {
            ParameterId = parameterId;
        }
    }

    public class UnsupportedParameterException : ParameterException
    {
        public UnsupportedParameterException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    public class ParameterTypeMismatchException : ParameterException
    {
        public ParameterTypeMismatchException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    public class ParameterAccessViolationException : ParameterException
    {
        public ParameterAccessViolationException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    public class TransferErrorException : ParameterException
    {
        public TransferErrorException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    /// <summary>
    /// Not a System.TimeoutException, so a catch of that type misses it, and code importing both
    /// System and DeviceApi must qualify the name.
    /// </summary>
    public class TimeoutException : ParameterException
    {
        public TimeoutException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    public class DeviceAccessDeniedException : ParameterException
    {
        public DeviceAccessDeniedException(int parameterId, string message, Exception inner) : base(parameterId, message, inner) { }
    }

    public class DeviceBusyException : DeviceApiException
    {
        public DeviceBusyException(string message, Exception inner) : base(message, inner) { }
    }

    public class DeviceRemovedException : DeviceApiException
    {
        public DeviceRemovedException(string message, Exception inner) : base(message, inner) { }
    }
}
