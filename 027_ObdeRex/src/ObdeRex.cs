/*
 * Adapts one lower-layer PelleNex Device to the DeviceApi IDevice contract. The constructor copies
 * the name, serial number and firmware version and parses the product id. Every later access takes
 * deviceLock and calls CheckDisposed, so once Dispose has nulled device, each call throws
 * ObjectDisposedException. Event subscribers are bridged by Subscribe and Unsubscribe, which keep
 * lowerHandlers and the lower device's subscriptions in step. Child attach and detach events are
 * mapped to ChildDevice wrappers through GetChildDevice. Get, set and command calls run through
 * Call, which turns PelleNex exceptions into DeviceApi ones.
 */
namespace ObdeRex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using DeviceApi;

    using PelleNex;

    /// <summary>
    /// Wraps one USB attached device of the lower layer. Every call to the device, and to the
    /// headsets behind it (ChildDevice), goes through deviceLock, and lower-layer errors from get,
    /// set and command calls are rethrown as DeviceApi exceptions.
    /// </summary>
    public class ObdeRex : IDevice
    {
        /// <summary>
        /// Guards device, lowerHandlers and childDevices; every member here except ToString takes
        /// it before touching them.
        /// </summary>
        internal readonly object deviceLock = new object();

        /// <summary>
        /// Null after Dispose; CheckDisposed treats null as the disposed state.
        /// </summary>
        internal Device device;

        // One lower-layer handler per subscriber, so the lower layer's replay on subscription
        // reaches only the new subscriber.
        private readonly Dictionary<Delegate, Delegate> lowerHandlers = new Dictionary<Delegate, Delegate>();

        /// <summary>
        /// Keyed by the lower headset Device, holding entries only for headsets reported as
        /// attached and not yet detached.
        /// </summary>
        private readonly Dictionary<Device, ChildDevice> childDevices = new Dictionary<Device, ChildDevice>();

        public string Name { get; private set; }

        public int ProductId { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public string SerialNumber { get; private set; }

        internal ObdeRex(Device nativeDevice)
        {
            this.device = nativeDevice;
            this.Name = nativeDevice.ProductName;
            this.SerialNumber = nativeDevice.SerialNumber;
            // Unlike the product id below, a firmware string that Version cannot parse is not
            // caught, so construction fails.
            this.FirmwareVersion = new Version(nativeDevice.FirmwareVersion);

            try
            {
                // The lower layer names products "DRANOZA" + four hex digits of the USB product id.
                string productId = nativeDevice.ProductId;
                // The last four characters are read as hex: "DRANOZA245E" gives 0x245E. A name
                // shorter than four characters or with non-hex digits throws, is caught, and
                // leaves ProductId at 0.
                this.ProductId = int.Parse(productId.Substring(productId.Length - 4), NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                // Just ignore product id
            }
        }

        public bool IsLyncCompliant
        {
            get
            {
                lock (this.deviceLock)
                {
                    this.CheckDisposed();
                    return this.device.LyncCompliant;
                }
            }
        }

        public event ParameterValueChangedHandler ParameterValueChanged
        {
            add
            {
                // Subscribers see this wrapper as sender, and they receive null instead of the new
                // value when the lower event is not absolute.
                EventParameterChangedEventHandler lower = e => value(this, e.parameterId, e.parameterName, e.isAbsolute ? e.newValue : null);
                // Adding the same delegate twice subscribes it only once, unlike a plain event; a
                // null delegate is ignored.
                this.Subscribe(value, lower, () => this.device.ParameterChanged += lower);
            }

            remove
            {
                // The lower handler is found by the subscriber delegate; removing one never added
                // does nothing. The cast is needed because the map stores plain Delegate values.
                this.Unsubscribe(value, lower => this.device.ParameterChanged -= (EventParameterChangedEventHandler)lower);
            }
        }

        public event ChildDeviceAttachedHandler ChildDeviceAttached
        {
            add
            {
                // Passing true registers a new wrapper, so later calls for the same headset get
                // this same ChildDevice.
                DeviceAttachedEventHandler lower = child => value(this, this.GetChildDevice(child, true));
                this.Subscribe(value, lower, () => this.device.ChildDeviceAttached += lower);
            }

            remove
            {
                this.Unsubscribe(value, lower => this.device.ChildDeviceAttached -= (DeviceAttachedEventHandler)lower);
            }
        }

        public event ChildDeviceDetachedHandler ChildDeviceDetached
        {
            add
            {
                // Passing false drops the mapping; the subscriber receives the wrapper it saw on
                // attach, or a fresh unregistered one if the headset was unknown.
                DeviceDetachedEventHandler lower = child => value(this, this.GetChildDevice(child, false));
                this.Subscribe(value, lower, () => this.device.ChildDeviceDetached += lower);
            }

            remove
            {
                this.Unsubscribe(value, lower => this.device.ChildDeviceDetached -= (DeviceDetachedEventHandler)lower);
            }
        }

        /// <summary>
        /// Not routed through Call, so lower-layer exceptions from this query reach the caller
        /// untranslated.
        /// </summary>
        public bool IsParameterSupported(int parameterId)
        {
            lock (this.deviceLock)
            {
                this.CheckDisposed();
                return this.device.IsParameterSupported(parameterId);
            }
        }

        public void SendCommand(int parameterId, int targetGnpAddress = -1)
        {
            // The lambda returns 0 only so a void call fits Call's Func<T>; a targetGnpAddress of
            // -1 is passed on unchanged.
            this.Call(parameterId, () => { this.device.SendCommand(parameterId, targetGnpAddress); return 0; });
        }

        public void SetParameter(int parameterId, bool value, int targetGnpAddress = -1)
        {
            this.Call(parameterId, () => { this.device.SetParameter(parameterId, value, targetGnpAddress); return 0; });
        }

        public void SetParameter(int parameterId, int value, int targetGnpAddress = -1)
        {
            this.Call(parameterId, () => { this.device.SetParameter(parameterId, value, targetGnpAddress); return 0; });
        }

        public void SetParameter(int parameterId, string value, int targetGnpAddress = -1)
        {
            this.Call(parameterId, () => { this.device.SetParameter(parameterId, value, targetGnpAddress); return 0; });
        }

        public void SetParameter(int parameterId, byte[] value, int targetGnpAddress = -1)
        {
            // The byte[] overload passes null for the extra lower-layer argument, as
            // GetByteArrayParameter does.
            this.Call(parameterId, () => { this.device.SetParameter(parameterId, value, null, targetGnpAddress); return 0; });
        }

        public bool GetBooleanParameter(int parameterId, int targetGnpAddress = -1)
        {
            return this.Call(parameterId, () => this.device.GetBooleanParameter(parameterId, targetGnpAddress));
        }

        public int GetIntegerParameter(int parameterId, int targetGnpAddress = -1)
        {
            return this.Call(parameterId, () => this.device.GetIntegerParameter(parameterId, targetGnpAddress));
        }

        public string GetStringParameter(int parameterId, int targetGnpAddress = -1)
        {
            return this.Call(parameterId, () => this.device.GetStringParameter(parameterId, targetGnpAddress));
        }

        public byte[] GetByteArrayParameter(int parameterId, int targetGnpAddress = -1)
        {
            return this.Call(parameterId, () => this.device.GetBinaryParameter(parameterId, null, targetGnpAddress));
        }

        public void SetLocalParameter(int productId, int parameterId, bool value)
        {
            // The int product id is turned back into the lower layer's name form, for example
            // 0x245E into "DRANOZA245E".
            this.Call(parameterId, () => { this.device.SetLocalBooleanParameter(parameterId, value, LowerProductId(productId)); return 0; });
        }

        public void SetLocalParameter(int productId, int parameterId, string value)
        {
            this.Call(parameterId, () => { this.device.SetLocalStringParameter(parameterId, value, LowerProductId(productId)); return 0; });
        }

        /// <summary>
        /// Unhooks every subscriber from the lower device and releases it; later calls, here and on
        /// the child devices, throw ObjectDisposedException. The device manager is disposed by the factory.
        /// </summary>
        public void Dispose()
        {
            lock (this.deviceLock)
            {
                // A second Dispose finds device null and returns, so disposing twice is harmless.
                if (this.device == null)
                {
                    return;
                }

                // lowerHandlers holds only the three handler types the event accessors create, so
                // the final else branch gets the detach handlers.
                foreach (var lower in this.lowerHandlers.Values)
                {
                    if (lower is EventParameterChangedEventHandler)
                    {
                        this.device.ParameterChanged -= (EventParameterChangedEventHandler)lower;
                    }
                    else if (lower is DeviceAttachedEventHandler)
                    {
                        this.device.ChildDeviceAttached -= (DeviceAttachedEventHandler)lower;
                    }
                    else
                    {
                        this.device.ChildDeviceDetached -= (DeviceDetachedEventHandler)lower;
                    }
                }

                this.lowerHandlers.Clear();
                this.childDevices.Clear();
                // From here on, CheckDisposed throws in every member, including event add and
                // remove.
                this.device = null;
            }
        }

        public override string ToString()
        {
            return this.Name;
        }

        private static string LowerProductId(int productId)
        {
            // X4 pads to at least four uppercase hex digits: 0x5A gives "DRANOZA005A", while a
            // value above 0xFFFF gives more than four digits.
            return String.Format("DRANOZA{0:X4}", productId);
        }

        private void CheckDisposed()
        {
            if (this.device == null)
            {
                throw new ObjectDisposedException("ObdeRex");
            }
        }

        private void Subscribe(Delegate value, Delegate lower, Action hook)
        {
            lock (this.deviceLock)
            {
                this.CheckDisposed();
                if (value == null || this.lowerHandlers.ContainsKey(value))
                {
                    return;
                }

                // The mapping is stored before hooking, inside the same lock, so a concurrent
                // remove cannot miss it.
                this.lowerHandlers[value] = lower;
                hook();
            }
        }

        private void Unsubscribe(Delegate value, Action<Delegate> unhook)
        {
            lock (this.deviceLock)
            {
                this.CheckDisposed();
                Delegate lower;
                if (value != null && this.lowerHandlers.TryGetValue(value, out lower))
                {
                    this.lowerHandlers.Remove(value);
                    unhook(lower);
                }
            }
        }

        /// <summary>
        /// The one ChildDevice of a lower headset device: created on attach, forgotten on detach.
        /// </summary>
        private ChildDevice GetChildDevice(Device child, bool attached)
        {
            lock (this.deviceLock)
            {
                ChildDevice childDevice;
                // Attaching an unknown headset creates and stores a wrapper; attaching a known one
                // returns it. Detaching a known headset removes and returns it, and detaching an
                // unknown one returns a new wrapper that is never stored.
                if (!this.childDevices.TryGetValue(child, out childDevice))
                {
                    childDevice = new ChildDevice(child, this);
                    if (attached)
                    {
                        this.childDevices[child] = childDevice;
                    }
                }
                else if (!attached)
                {
                    this.childDevices.Remove(child);
                }

                return childDevice;
            }
        }

        /// <summary>
        /// Runs a device call under deviceLock and translates the lower-layer exceptions as
        /// ChildDevice does.
        /// </summary>
        private T Call<T>(int parameterId, Func<T> call)
        {
            try
            {
                // The try encloses the lock, so the translated exceptions are thrown after
                // deviceLock is released.
                lock (this.deviceLock)
                {
                    this.CheckDisposed();
                    return call();
                }
            }
            catch (PelleNex.UnsupportedParameterException upe)
            {
                // Exceptions that carry their own ParameterId keep it, while transfer, timeout and
                // access-denied errors take the caller's parameterId instead. Any other exception,
                // including ObjectDisposedException from CheckDisposed, passes through unchanged.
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
                // A device detached during the call surfaces as DeviceRemovedException, with no
                // parameter id.
                throw new DeviceApi.DeviceRemovedException(dde.Message, dde.InnerException);
            }
            catch (PelleNex.DeviceAccessDeniedException dade)
            {
                throw new DeviceApi.DeviceAccessDeniedException(parameterId, dade.Message, dade.InnerException);
            }
        }
    }
}
