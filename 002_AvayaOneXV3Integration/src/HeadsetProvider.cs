/*
 * Tracks the attached telephony headsets, picks one as the current device handed to the call
 * manager, and turns device state and button events into call manager calls. DeviceAdded builds a
 * device from its USB paths, DeviceRemoved drops it and switches to the next listed device, and
 * Stop detaches and disposes them all. A button press from any listed device makes it the current
 * device, provided the provider is in focus or that device is locked. Every method that reads or
 * changes the device list or the current device takes deviceLock; OnDeviceStateEvent does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autofac;
using FenlarioTelephonyApi;

namespace AvayaOneXV3Integration
{
    public class HeadsetProvider : IHeadsetProvider, IDisposable
    {
        /// <summary>
        /// Guards availableDevices and currentDevice. C# lock is reentrant on the same thread,
        /// which lets SetEventHandlers call ReSetEventHandlers, and DeviceRemoved call both, while
        /// it is already held.
        /// </summary>
        private readonly object deviceLock = new object();

        /// <summary>
        /// The device which is currently in focus and thus sends button events
        /// </summary>
        private ITelephonyDevice currentDevice;

        /// <summary>
        /// A collection of all current telephony device instances
        /// </summary>
        private readonly List<ITelephonyDevice> availableDevices;

        /// <summary>
        /// The factory delivering device instances
        /// </summary>
        private TelephonyDeviceFactory telephonyDeviceFactory;

        /// <summary>
        /// Resolved from the static container in the constructor, not injected.
        /// </summary>
        private ILogger logger;

        private bool disposed;

        /// <summary>
        /// Set by the caller. While false, button input is acted on only from a device that reports
        /// itself locked.
        /// </summary>
        public bool IsInFocus { get; set; }

        public ICallManager CallManager { get; private set; }

        /// <summary>
        /// Needs IocContainer to be able to build, since the logger comes from it and not from a
        /// parameter.
        /// </summary>
        public HeadsetProvider(ICallManager callmanager)
        {
            logger = IocContainer.Container.Resolve<ILogger>();

            availableDevices = new List<ITelephonyDevice>();
            CallManager = callmanager;
        }

        /// <summary>
        /// Only forgets references: devices still in the list are neither disposed nor detached
        /// here, which Stop does.
        /// </summary>
        public void Start()
        {
            lock (deviceLock)
            {
                logger.Write("AVAYAONEXV3: HeadsetProvider.Start");

                currentDevice = null;
                availableDevices.Clear();
            }
        }

        /// <summary>
        /// Detaches handlers before disposing devices, so no event reaches the provider from a
        /// disposed device. Any exception is logged and swallowed, and the list may then still hold
        /// devices.
        /// </summary>
        public void Stop()
        {
            lock (deviceLock)
            {
                logger.Write("AVAYAONEXV3: HeadsetProvider.Stop");

                try
                {
                    // The call manager's headset is cleared only when there was a current device.
                    if (currentDevice != null)
                    {
                        currentDevice = null;
                        CallManager.Headset = null;
                    }
                    ReSetEventHandlers();
                    availableDevices.ForEach(d => d.Dispose());
                    availableDevices.Clear();

                    logger.Write("AVAYAONEXV3: Disconnected from Fenlario Device Service");
                }
                catch (Exception ex)
                {
                    logger.Write(string.Format("AVAYAONEXV3: HeadsetProvider.Stop - Exception: '{0}'", ex.Message));
                }
            }
        }

        /// <summary>
        /// Wraps one newly attached headset, given as its USB paths, in a device, lists it, and
        /// makes it current if no device is current.
        /// </summary>
        public void DeviceAdded(List<string> usbDevicePaths)
        {
            lock (deviceLock)
            {
                string mainUsbDevicePath = string.Empty;
                var auxUsbDevicePaths = new List<string>();

                // The first path becomes the main path and the rest become auxiliary: ["p1", "p2",
                // "p3"] gives main "p1" and aux ["p2", "p3"]. An empty entry does not take the
                // main slot, so ["", "p2"] gives main "p2".
                foreach (string path in usbDevicePaths)
                {
                    if (string.IsNullOrEmpty(mainUsbDevicePath))
                        mainUsbDevicePath = path;
                    else
                        auxUsbDevicePaths.Add(path);
                }

                // Created on first use and reused for later devices. Dispose sets it to null, so a
                // later call builds a fresh one.
                if (telephonyDeviceFactory == null)
                    telephonyDeviceFactory = new TelephonyDeviceFactory();

                ITelephonyDevice device = telephonyDeviceFactory.CreateInstance(
                    mainUsbDevicePath, auxUsbDevicePaths.ToArray(), null);

                // Throwing here leaves the list and the current device unchanged; the lock is
                // still released on the way out.
                if (device == null)
                {
                    throw new Exception("Unable to create instance");
                }

                logger.Write("AVAYAONEXV3 Device attached: " + device.Name +
                    ", device path: " + device.UsbDevicePath);

                // Listed before handlers are attached, since SetEventHandlers works from this
                // list.
                availableDevices.Add(device);

                //Set first attached device as default            
                if (currentDevice == null)
                {
                    // Only a device added while none is current becomes current. Later ones wait
                    // until a button press or a removal selects them.
                    currentDevice = device;
                    CallManager.Headset = currentDevice;
                    // Handlers are attached on a worker thread, which blocks on deviceLock until
                    // this method releases it. They are attached to every listed device.
                    new MethodInvoker(SetEventHandlers).BeginInvoke(null, null);

                    logger.Write(
                        string.Format("AVAYAONEXV3: HeadsetProvider.DeviceAdded - Call control device = '{0}', FW ver: {1}",
                                      device.Name, device.FirmwareVersion));
                }
                else
                {
                    // Later devices get handlers directly, so a press on them can take over as
                    // current device.
                    device.StateChanged += OnDeviceStateEvent;
                    device.ButtonInput += OnDeviceButtonInput;
                }
            }
        }

        /// <summary>
        /// Removes the first listed device whose UsbDevicePath is among the given paths. Any match
        /// resets line busy to false. If the match was the current device, the first remaining
        /// listed device (the earliest added) becomes current, or null when none is left.
        /// </summary>
        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            lock (deviceLock)
            {
                //Remove device from the list of available devices
                ITelephonyDevice deviceToBeRemoved =
                    availableDevices.FirstOrDefault(device => usbDevicePaths.Contains(device.UsbDevicePath));

                if (deviceToBeRemoved != null)
                {
                    logger.Write("AVAYAONEXV3 Device detached: " + deviceToBeRemoved.Name +
                        ", device path: " + deviceToBeRemoved.UsbDevicePath);

                    availableDevices.Remove(deviceToBeRemoved);
                    // Sent for any removal, not only of the current device.
                    CallManager.FromHeadsetLineBusyChanged(false);

                    //if currentDevice is removed
                    if (currentDevice != null && Equals(currentDevice, deviceToBeRemoved))
                    {
                        logger.Write(
                            "AVAYAONEXV3: HeadsetProvider.DeviceRemoved - Current headset detached: " +
                            deviceToBeRemoved.Name);

                        // Remove event handlers
                        currentDevice = null;
                        ReSetEventHandlers();

                        //Grab next available device in the list
                        if (availableDevices.Count > 0)
                        {
                            currentDevice = availableDevices[0];
                            logger.Write("AVAYAONEXV3: HeadsetProvider.DeviceRemoved - Switch over to device " +
                                        currentDevice.ProductId);
                        }

                        // Set even when no device remains, so the call manager then gets null.
                        CallManager.Headset = currentDevice;

                        // Runs synchronously here, unlike in DeviceAdded; the lock is already held
                        // by this thread.
                        SetEventHandlers();
                        CallManager.FromHeadsetLineBusyChanged(false);
                    }

                    //The device is removed, hence we no longer want to hold a reference to it
                    deviceToBeRemoved.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets event handlers for all devices
        /// </summary>
        private void SetEventHandlers()
        {
            lock (deviceLock)
            {
                logger.Write("AVAYAONEXV3: HeadsetProvider.SetEventHandlers - " +
                    "Setting state event handler for all devices");

                // Attached to every listed device, not only the current one, so any headset can
                // raise button input and take over. Detached first, so each device keeps one.
                ReSetEventHandlers();
                availableDevices.ForEach(d => d.StateChanged += OnDeviceStateEvent);
                availableDevices.ForEach(d => d.ButtonInput += OnDeviceButtonInput);
            }
        }

        /// <summary>
        /// Called at the start of SetEventHandlers and by Stop and DeviceRemoved; it only touches
        /// devices still in the list.
        /// </summary>
        private void ReSetEventHandlers()
        {
            lock (deviceLock)
            {
                logger.Write("AVAYAONEXV3: HeadsetProvider.ReSetEventHandlers - " +
                    "Re-Setting state event handler for all devices");

                availableDevices.ForEach(d => d.StateChanged -= OnDeviceStateEvent);
                availableDevices.ForEach(d => d.ButtonInput -= OnDeviceButtonInput);
            }
        }

        /// <summary>
        /// Runs without deviceLock, on whatever thread the device raises it on. Only line busy and
        /// phone busy states are forwarded; every other state is ignored.
        /// </summary>
        private void OnDeviceStateEvent(object sender, StateChangeEventArgs state)
        {
            switch (state.State)
            {
                case StateId.LineBusy:
                    CallManager.FromHeadsetLineBusyChanged(state.Value);
                    break;
                case StateId.PhoneStateBusy:
                    CallManager.FromHeadsetIdleBusyChanged(state.Value);
                    break;
            }
        }

        /// <summary>
        /// Runs under deviceLock, so button handling never overlaps device list changes. Events
        /// from senders that are not telephony devices are dropped.
        /// </summary>
        private void OnDeviceButtonInput(object sender, ButtonInputEventArgs args)
        {
            lock (deviceLock)
            {
                var device = sender as ITelephonyDevice;
                if (device == null) return;

                // A missing button value is logged as true, matching the default used when
                // forwarding.
                logger.Write("AVAYAONEXV3: HeadsetProvider.OnDeviceButtonInput - " + device.Name +
                    string.Format(" button event: {0} = {1} IsInFocus='{2}' IsLocked='{3}'",
                                    args.Button, args.Value.GetValueOrDefault(true), IsInFocus, device.IsLocked));

                // Decides whether the press counts. In focus, a press from any device is used; out
                // of focus, only a press from a locked device is.
                if (IsInFocus || device.IsLocked)
                {
                    try
                    {
                        //Update the default device. The call manager always operates on the default device.
                        currentDevice = device;
                        CallManager.Headset = device;

                        //if click occurs while agent is in incoming call then reset currente device
                        if (CallManager.Calls.FindCall(CallState.IncomingRing) != null)
                        {
                            availableDevices.ForEach(d =>
                            {
                                if (!Equals(d, device)) //if not current device
                                {
                                    // Failures are caught per device, so one failing headset does
                                    // not stop the reset of the rest.
                                    try
                                    {
                                        //reset status of device
                                        if (d.IsLocked)
                                        {
                                            d.SetRinger(false);
                                            d.SetCallOnHold(false);
                                            d.SetHookState(false);
                                            d.Unlock();
                                        }
                                    }
                                    catch (Exception di)
                                    {
                                        logger.Write("AVAYAONEXV3: HeadsetProvider.OnDeviceButtonInput - Exception reset " + di.Message);
                                    }
                                }
                            });
                        }

                        //route command to call manager                        
                        switch (args.Button)
                        {
                            case ButtonId.HookSwitch:
                                CallManager.FromHeadsetHookSwitch(args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.MicrophoneMute:
                                CallManager.FromHeadsetMicrophoneMute();
                                break;
                            case ButtonId.Redial:
                                CallManager.FromHeadsetRedial();
                                break;
                            case ButtonId.RejectCall:
                                CallManager.FromHeadsetRejectCall();
                                break;
                            case ButtonId.Flash:
                                CallManager.FromHeadsetFlash();
                                break;
                            case ButtonId.FireAlarm:
                                CallManager.FromHeadsetFireAlarm();
                                break;
                            case ButtonId.Key0:
                                CallManager.FromHeadsetPhoneKeyNumber('0', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key1:
                                CallManager.FromHeadsetPhoneKeyNumber('1', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key2:
                                CallManager.FromHeadsetPhoneKeyNumber('2', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key3:
                                CallManager.FromHeadsetPhoneKeyNumber('3', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key4:
                                CallManager.FromHeadsetPhoneKeyNumber('4', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key5:
                                CallManager.FromHeadsetPhoneKeyNumber('5', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key6:
                                CallManager.FromHeadsetPhoneKeyNumber('6', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key7:
                                CallManager.FromHeadsetPhoneKeyNumber('7', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key8:
                                CallManager.FromHeadsetPhoneKeyNumber('8', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Key9:
                                CallManager.FromHeadsetPhoneKeyNumber('9', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.KeyStar:
                                CallManager.FromHeadsetPhoneKeyNumber('*', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.KeyPound:
                                CallManager.FromHeadsetPhoneKeyNumber('#', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.KeyPlus:
                                CallManager.FromHeadsetPhoneKeyNumber('+', false);
                                break;
                            case ButtonId.KeyClear:
                                CallManager.FromHeadsetPhoneKeyClear(args.Value.GetValueOrDefault(true));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("AVAYAONEXV3: HeadsetProvider.OnDeviceButtonInput - exception: " + ex);
                    }
                }
                else
                {
                    logger.Write("AVAYAONEXV3: HeadsetProvider.OnDeviceButtonInput - button event ignored");
                }
            }
        }

        #region IDisposable

        /// <summary>
        /// Runs the release path with disposing true and then skips finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the current device is disposed here; the other listed devices are disposed by Stop,
        /// and handlers are not detached. A second call returns at once. With disposing false, only
        /// the flag is set.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            lock (deviceLock)
            {
                if (disposing)
                {
                    if (currentDevice != null)
                    {
                        currentDevice.Dispose();
                        currentDevice = null;
                    }
                    telephonyDeviceFactory = null;
                }
                disposed = true;
            }
        }

        #endregion
    }
}
