/*
 * Presents one lower-layer PelleNex Device to callers as a DeviceApi IChildDevice. The constructor
 * copies the device's identity (name, address, firmware version, hex product id) into read-only
 * properties once, so later reads of these never touch the device. Every other member follows the
 * same path: take the parent's deviceLock, throw ObjectDisposedException if a null check fails,
 * then forward the call to the wrapped device. The typed get, set and command calls also map each
 * known PelleNex or device-layer exception to its DeviceApi counterpart. Parameter-change
 * notifications flow from device.ParameterChanged through OnParameterChanged to the handlers
 * stored in parameterValueChangedHandler.
 */
namespace ObdeRex
{
    using System;
    using System.Globalization;

    using DeviceApi;

    using PelleNex;

    /// <summary>
    /// Wraps one device reached through a ObdeRex base unit. Every call to the device goes through
    /// the parent's deviceLock, and lower-layer errors from get, set and command calls are rethrown
    /// as DeviceApi exceptions.
    /// </summary>
    public class ChildDevice : IChildDevice
    {
        /// <summary>
        /// Owning base unit; its deviceLock serialises this wrapper's calls with the rest of the
        /// unit, and some members treat a null parent.device as disposal.
        /// </summary>
        private ObdeRex parent;

        /// <summary>
        /// Lower-layer device that every query, set, get and command is forwarded to; assigned once
        /// in the constructor.
        /// </summary>
        private readonly Device device;

        /// <summary>
        /// Combined delegate of all current ParameterValueChanged subscribers; it is changed only
        /// under the parent's deviceLock, and it is null once the last subscriber has been removed.
        /// </summary>
        private ParameterValueChangedHandler parameterValueChangedHandler;

        /// <summary>
        /// Copied from the device's ProductName at construction and not refreshed afterwards.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Stays 0 when the device's product type id cannot be parsed as hexadecimal.
        /// </summary>
        public int ProductId { get; private set; }

        /// <summary>
        /// Device address; Equals and GetHashCode use only this value.
        /// </summary>
        public int Address { get; private set; }

        /// <summary>
        /// Built from the device's firmware version string; System.Version throws on a null or
        /// malformed string, and because this line is outside the try below, that exception escapes
        /// the constructor.
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// Only ObdeRex in this assembly creates these. The parent must be non-null, because every
        /// member reads its deviceLock.
        /// </summary>
        internal ChildDevice(Device childDevice, ObdeRex parent)
        {
            this.parent = parent;
            this.device = childDevice;
            this.Name = childDevice.ProductName;
            this.Address = childDevice.DeviceAddress;
            this.FirmwareVersion = new Version(childDevice.FirmwareVersion);

            // Only the product id parse is guarded: on a null, non-hex or too-long string the
            // exception is swallowed and ProductId keeps its default of 0.
            try
            {
                // HexNumber takes bare hex digits with optional surrounding white space, so "1A"
                // gives 26 and "FFFFFFFF" wraps to -1, while "0x1A" fails and leaves 0.
                this.ProductId = int.Parse(childDevice.ProductTypeId, NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                // Just ignore product id
            }
        }

        /// <summary>
        /// Subscribing or unsubscribing takes the same lock as the device calls, so changing
        /// handlers cannot interleave with a get, set or command made through this wrapper.
        /// </summary>
        public event ParameterValueChangedHandler ParameterValueChanged
        {
            add
            {
                lock (this.parent.deviceLock)
                {
                    if (this.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    // Handlers are combined in order, and adding the same handler twice makes it
                    // run twice for each change.
                    this.parameterValueChangedHandler += value;

                    // The lower device's ParameterChanged is wired to OnParameterChanged once,
                    // however many handlers are combined into parameterValueChangedHandler; the
                    // remove below unwires it when the last handler goes.
                    this.device.ParameterChanged -= this.OnParameterChanged;
                    // On the first add the removal above has nothing to undo, so this line creates
                    // the single subscription.
                    this.device.ParameterChanged += this.OnParameterChanged;
                }
            }

            remove
            {
                lock (this.parent.deviceLock)
                {
                    if (this.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    // Removing a handler that was never added leaves parameterValueChangedHandler
                    // unchanged.
                    this.parameterValueChangedHandler -= value;

                    // Only when every handler is gone is the lower subscription dropped, so
                    // OnParameterChanged stops receiving events while nobody is listening.
                    if (this.parameterValueChangedHandler == null)
                    {
                        this.device.ParameterChanged -= this.OnParameterChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Answers whether the wrapped device supports the id; no exceptions are translated here,
        /// so lower-layer errors reach the caller unchanged.
        /// </summary>
        public bool IsParameterSupported(int parameterId)
        {
            lock (this.parent.deviceLock)
            {
                // Disposal is judged from the parent's device field, not from this wrapper's own
                // device field.
                if (this.parent.device == null)
                {
                    throw new ObjectDisposedException("ObdeRex");
                }

                return this.device.IsParameterSupported(parameterId);
            }
        }

        /// <summary>
        /// Returns whatever name the lower device reports for the id; lower-layer exceptions pass
        /// through untranslated.
        /// </summary>
        public string GetParameterNameFromId(int parameterId)
        {
            lock (this.parent.deviceLock)
            {
                if (this.device == null)
                {
                    throw new ObjectDisposedException("ObdeRex");
                }

                return this.device.GetParameterNameFromId(parameterId);
            }
        }

        /// <summary>
        /// Builds a DeviceApi attribute array with one entry for each parameter the device reports,
        /// in the same order; an empty list from the device gives an empty array.
        /// </summary>
        public DeviceApi.ParameterAttributes[] GetSupportedParameters()
        {
            lock (this.parent.deviceLock)
            {
                if (this.device == null)
                {
                    throw new ObjectDisposedException("ObdeRex");
                }

                // Only the id of each lower entry is used; every other attribute is fetched again
                // below.
                var gpnpSupportedParameters = this.device.GetSupportedParameters();
                var parametersSupported = new DeviceApi.ParameterAttributes[gpnpSupportedParameters.Length];

                for (int i = 0; i < gpnpSupportedParameters.Length; i++)
                {
                    // GetParameterAttributes takes deviceLock again on this same thread, which the
                    // C# lock statement allows, so each entry costs one more lower call while the
                    // outer lock is still held.
                    parametersSupported[i] = this.GetParameterAttributes(gpnpSupportedParameters[i].id);
                }

                return parametersSupported;
            }
        }

        /// <summary>
        /// Copies one parameter's attributes from the lower types into a
        /// DeviceApi.ParameterAttributes, translating the data type and access mode enums case by
        /// case.
        /// </summary>
        public DeviceApi.ParameterAttributes GetParameterAttributes(int parameterId)
        {
            // Created before the lock, so any field that no case below assigns keeps the default
            // value of a new ParameterAttributes.
            DeviceApi.ParameterAttributes parameterAttributes = new DeviceApi.ParameterAttributes();
            lock (this.parent.deviceLock)
            {
                if (this.device == null)
                {
                    throw new ObjectDisposedException("ObdeRex");
                }

                var gnpParameterAttribs = this.device.GetParameterAttributes(parameterId);
                // The id comes from the argument rather than from the lower attributes, so the
                // result always carries the id that was asked for.
                parameterAttributes.id = parameterId;
                parameterAttributes.name = gnpParameterAttribs.name;
                parameterAttributes.isAbsolute = gnpParameterAttribs.isAbsolute;
                parameterAttributes.isSetting = gnpParameterAttribs.isSetting;
                parameterAttributes.isEvent = gnpParameterAttribs.isEvent;
                parameterAttributes.requiresConfigMode = gnpParameterAttribs.requiresConfigMode;

                // Five lower data types are mapped by name; any other lower value matches no case
                // and leaves dataType unset.
                switch (gnpParameterAttribs.dataType)
                {
                    case PelleNex.DataType.Byte:
                        parameterAttributes.dataType = DeviceApi.DataType.Byte;
                        break;
                    case PelleNex.DataType.Int16:
                        parameterAttributes.dataType = DeviceApi.DataType.Int16;
                        break;
                    case PelleNex.DataType.Int32:
                        parameterAttributes.dataType = DeviceApi.DataType.Int32;
                        break;
                    case PelleNex.DataType.String:
                        parameterAttributes.dataType = DeviceApi.DataType.String;
                        break;
                    case PelleNex.DataType.Boolean:
                        parameterAttributes.dataType = DeviceApi.DataType.Boolean;
                        break;
                }

                // Four access modes are mapped one to one; an unlisted lower value leaves access
                // at its default.
                switch (gnpParameterAttribs.access)
                {
                    case PelleNex.AccessMode.NotDeclared:
                        parameterAttributes.access = DeviceApi.AccessMode.NotDeclared;
                        break;
                    case PelleNex.AccessMode.GetSet:
                        parameterAttributes.access = DeviceApi.AccessMode.GetSet;
                        break;
                    case PelleNex.AccessMode.Get:
                        parameterAttributes.access = DeviceApi.AccessMode.Get;
                        break;
                    case PelleNex.AccessMode.Event:
                        parameterAttributes.access = DeviceApi.AccessMode.Event;
                        break;
                }
            }

            // Returned after the lock is released; lower-layer exceptions from the attribute read
            // are not translated in this method.
            return parameterAttributes;
        }

        /// <summary>
        /// Sends a command for the id through the wrapped device; targetGnpAddress is passed
        /// through unchanged and defaults to -1.
        /// </summary>
        public void SendCommand(int parameterId, int targetGnpAddress = -1)
        {
            // The try encloses the lock, so translation happens after the lock is released; the
            // ObjectDisposedException thrown inside matches no catch and reaches the caller as it
            // is.
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    // Any exception outside the eight caught types, such as an argument error from
                    // the device, propagates without translation.
                    this.device.SendCommand(parameterId, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                // Parameter-level errors keep the id carried by the lower exception, and every
                // translated exception takes the lower message and inner exception, so the lower
                // exception object itself is not chained.
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                // The busy and detached translations carry no parameter id, since their DeviceApi
                // types are built from message and inner exception only.
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                // Transfer, timeout and access-denied errors take the id from this method's
                // argument rather than from the lower exception.
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                // A detached device surfaces as DeviceRemovedException; the wrapper itself is not
                // marked disposed here, so later calls still reach the device.
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Writes a boolean value; the locking, disposal check and exception translation are the
        /// same as in SendCommand.
        /// </summary>
        public void SetParameter(int parameterId, bool value, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    this.device.SetParameter(parameterId, value, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Writes an integer value to the id, with the same lock, disposal check and exception
        /// mapping as the other setters.
        /// </summary>
        public void SetParameter(int parameterId, int value, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    this.device.SetParameter(parameterId, value, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Writes a string value; a null string is handed to the lower call as is.
        /// </summary>
        public void SetParameter(int parameterId, string value, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    this.device.SetParameter(parameterId, value, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Writes a byte array through the lower SetParameter overload that takes an extra
        /// argument, passed here as null.
        /// </summary>
        public void SetParameter(int parameterId, byte[] value, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    this.device.SetParameter(parameterId, value, null, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Reads a boolean value while holding the lock; the value is returned from inside the
        /// lock, and lower exceptions are translated after it is released.
        /// </summary>
        public bool GetBooleanParameter(int parameterId, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    // A value of the wrong type for the id surfaces as the translated
                    // ParameterTypeMismatchException.
                    return this.device.GetBooleanParameter(parameterId, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Reads an integer value; the same lock, disposal check and translation as the boolean
        /// read.
        /// </summary>
        public int GetIntegerParameter(int parameterId, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    return this.device.GetIntegerParameter(parameterId, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Reads a string value; whatever the lower call returns, including null, is passed
        /// straight to the caller.
        /// </summary>
        public string GetStringParameter(int parameterId, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    return this.device.GetStringParameter(parameterId, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Convenience overload that sends no request data; it forwards null to the overload below,
        /// which does all the locking and translation.
        /// </summary>
        public byte[] GetByteArrayParameter(int parameterId, int targetGnpAddress = -1)
        {
            return this.GetByteArrayParameter(parameterId, null, targetGnpAddress);
        }

        /// <summary>
        /// Reads a binary value through the lower GetBinaryParameter, optionally sending data with
        /// the request; a null data argument is forwarded as null.
        /// </summary>
        public byte[] GetByteArrayParameter(int parameterId, byte[] data, int targetGnpAddress = -1)
        {
            try
            {
                lock (this.parent.deviceLock)
                {
                    if (this.parent.device == null)
                    {
                        throw new ObjectDisposedException("ObdeRex");
                    }

                    // The returned array comes straight from the lower call.
                    return this.device.GetBinaryParameter(parameterId, data, targetGnpAddress);
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                throw new DeviceApi.UnsupportedParameterException(upe.ParameterId, upe.Message, upe.InnerException);
            }
            catch (PelleNex.ParameterTypeMismatchException ptme)
            {
                throw new DeviceApi.ParameterTypeMismatchException(ptme.ParameterId, ptme.Message, ptme.InnerException);
            }
            catch (PelleNex.ParameterAccessViolationException pave)
            {
                throw new DeviceApi.ParameterAccessViolationException(pave.ParameterId, pave.Message, pave.InnerException);
            }
            catch (PelleNex.DeviceBusyException dbe)
            {
                throw new DeviceApi.DeviceBusyException(dbe.Message, dbe.InnerException);
            }
            catch (DeviceTransferErrorException dtee)
            {
                throw new DeviceApi.TransferErrorException(parameterId, dtee.Message, dtee.InnerException);
            }
            catch (DeviceTimeoutException dte)
            {
                throw new DeviceApi.TimeoutException(parameterId, dte.Message, dte.InnerException);
            }
            catch (DeviceDetachedException dde)
            {
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }

        /// <summary>
        /// Relays one lower parameter-change event to all combined subscribers, with this wrapper
        /// as the sender; it runs on whatever thread the lower device raises its event on and does
        /// not take deviceLock.
        /// </summary>
        private void OnParameterChanged(EventParameterChangedEventArgs eventParameterChangedEventArgs)
        {
            if (parameterValueChangedHandler != null)
            {
                // The new value is forwarded only when the event is marked absolute; otherwise
                // subscribers receive null as the value, while the id and name are always passed.
                this.parameterValueChangedHandler(
                    this,
                    eventParameterChangedEventArgs.parameterId,
                    eventParameterChangedEventArgs.parameterName,
                    eventParameterChangedEventArgs.isAbsolute ? (object)eventParameterChangedEventArgs.newValue : null);
            }    
        }

        /// <summary>
        /// Returns the product name copied at construction, so two devices of the same product
        /// print the same.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Two wrappers are equal when their addresses match, even if they came from different
        /// parents; null or a non-ChildDevice object gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                var objAsChildDevice = obj as ChildDevice;

                if (objAsChildDevice != null)
                {
                    return objAsChildDevice.Address == this.Address;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the address itself as the hash, which keeps it consistent with Equals: a device at
        /// address 5 hashes to 5.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Address;
        }
    }
}
