/*
 * Opens a headset from the paths of its HID collections and exposes it under this namespace's
 * interface. CreateInstance builds a device info that carries only those paths, opens it, asks the
 * HID telephony factory for a device and wraps the result. The wrapper passes every call straight
 * through. It translates HID button and state events into this API's enums, drops those it cannot
 * map, and raises them on the synchronizer's thread when one is given and a switch is needed.
 * Dispose detaches its handlers before disposing the HID device.
 */
using System;
using System.ComponentModel;
using System.Linq;
using UsbDeviceInfo;
using Hid = UsbHidTelephonyDevice;

namespace FenlarioTelephonyApi
{
    /// <summary>
    /// Opens a headset by the USB paths of its HID top-level collections and gives it as an
    /// ITelephonyDevice: the USB HID telephony device (UsbHidTelephonyDevice) under this API's names.
    /// </summary>
    public class TelephonyDeviceFactory
    {
        /// <summary>
        /// mainUsbDevicePath is the device's main collection, auxUsbDevicePaths its others (e.g. the
        /// telephony collection). Events are raised through eventSynchronizer when one is given.
        /// Returns null when nothing can be opened there or the device is no telephony device.
        /// </summary>
        public ITelephonyDevice CreateInstance(string mainUsbDevicePath, string[] auxUsbDevicePaths, ISynchronizeInvoke eventSynchronizer)
        {
            // The ids are left at 0 and the strings at null; only the collection paths added below
            // fill this info.
            var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
            // The main path always comes first, then the aux paths; a null aux array counts as
            // empty. For example, main "A" with aux null gives one collection, "A".
            foreach (string path in new[] { mainUsbDevicePath }.Concat(auxUsbDevicePaths ?? new string[0]))
            {
                info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = path });
            }
            UsbHidDevice.UsbHidDevice usbHidDevice;
            try
            {
                usbHidDevice = new UsbHidDevice.UsbHidDevice(info);
            }
            catch (Exception)
            {
                // Any exception while opening yields null here, while DeviceService only catches
                // IOException.
                return null;
            }
            var device = Hid.TelephonyDeviceFactory.CreateInstance(usbHidDevice);
            if (device == null)
            {
                // Disposed here because no telephony device was made to hold it.
                usbHidDevice.Dispose();
                return null;
            }
            // eventSynchronizer may be null; events are then raised on whatever thread the HID
            // device raises them.
            return new TelephonyDevice(device, eventSynchronizer);
        }
    }

    /// <summary>Passes calls through to the USB HID telephony device and maps its names to this API's.</summary>
    internal class TelephonyDevice : ITelephonyDevice
    {
        private readonly Hid.ITelephonyDevice device;
        private readonly ISynchronizeInvoke eventSynchronizer;

        public TelephonyDevice(Hid.ITelephonyDevice device, ISynchronizeInvoke eventSynchronizer)
        {
            this.device = device;
            this.eventSynchronizer = eventSynchronizer;
            // Named methods rather than lambdas, so Dispose can detach exactly these handlers.
            device.ButtonInput += OnButtonInput;
            device.StateChanged += OnStateChanged;
        }

        public event EventHandler<ButtonInputEventArgs> ButtonInput;
        public event EventHandler<StateChangeEventArgs> StateChanged;

        public string Name { get { return device.Name; } }
        public string UsbDevicePath { get { return device.UsbDevicePath; } }
        public Version FirmwareVersion { get { return device.FirmwareVersion; } }
        public int ProductId { get { return device.ProductId; } }
        public bool IsLocked { get { return device.IsLocked; } }
        public bool IsCallOnHoldSupported { get { return device.IsCallOnHoldSupported; } }
        public bool IsCallerIdSupported { get { return device.IsCallerIdSupported; } }
        public bool IsSetBusylightSupported { get { return device.IsSetBusylightSupported; } }
        public bool IsBusylightOn { get { return device.IsBusylightOn; } }
        public bool IsMicrophoneMuted { get { return device.IsMicrophoneMuted; } }

        public bool Lock() { return device.Lock(); }
        public void Unlock() { device.Unlock(); }
        /// <summary>
        /// The setters call the HID device directly, with no lock check or exception translation of
        /// their own.
        /// </summary>
        public void SetHookState(bool offHook) { device.SetHookState(offHook); }
        public void SetRinger(bool ringing) { device.SetRinger(ringing); }
        public void SetCallOnHold(bool onHold) { device.SetCallOnHold(onHold); }
        public void SetCallerId(string callerId) { device.SetCallerId(callerId); }
        public void SetMicrophoneMuted(bool muted) { device.SetMicrophoneMuted(muted); }
        public void SetBusylightState(bool on) { device.SetBusylightState(on); }

        /// <summary>
        /// id is not read: any value asks for the same stored number.
        /// </summary>
        public string GetPhoneNumber(PhoneNumberId id)
        {
            // The Work number is the one the device dials for its fire alarm button.
            return device.GetPhoneNumber(Hid.PhoneNumberId.FIRE_ALARM_NUMBER);
        }

        public void Dispose()
        {
            // The handlers are detached first, so the wrapper stops forwarding events before the
            // device is disposed.
            device.ButtonInput -= OnButtonInput;
            device.StateChanged -= OnStateChanged;
            device.Dispose();
        }

        private void OnButtonInput(object sender, Hid.ButtonInputEventArgs e)
        {
            ButtonId button;
            // Digit keys map by offset: PhoneKey0 + 3 gives Key0 + 3, which is Key3. MicMute and
            // the star, pound and clear keys map explicitly. Any other button is matched by name
            // with Enum.TryParse, so HookSwitch, Redial, RejectCall, Flash and FireAlarm pass, and
            // a HID button with no same-named member here is dropped.
            if (e.Button >= Hid.ButtonId.PhoneKey0 && e.Button <= Hid.ButtonId.PhoneKey9)
                button = ButtonId.Key0 + (e.Button - Hid.ButtonId.PhoneKey0);
            else if (e.Button == Hid.ButtonId.MicMute)
                button = ButtonId.MicrophoneMute;
            else if (e.Button == Hid.ButtonId.PhoneKeyStar)
                button = ButtonId.KeyStar;
            else if (e.Button == Hid.ButtonId.PhoneKeyPound)
                button = ButtonId.KeyPound;
            else if (e.Button == Hid.ButtonId.PhoneKeyClear)
                button = ButtonId.KeyClear;
            else if (!Enum.TryParse(e.Button.ToString(), out button))
                return;
            // The HID Value is kept as it is, including null for a button without state.
            Raise(ButtonInput, new ButtonInputEventArgs { Button = button, Value = e.Value });
        }

        private void OnStateChanged(object sender, Hid.StateChangeEventArgs e)
        {
            // Only two HID states are forwarded: LineBusy keeps its name and IdleBusy becomes
            // PhoneStateBusy; every other state is dropped.
            if (e.State == Hid.StateId.LineBusy || e.State == Hid.StateId.IdleBusy)
                Raise(StateChanged, new StateChangeEventArgs { State = e.State == Hid.StateId.LineBusy ? StateId.LineBusy : StateId.PhoneStateBusy, Value = e.Value });
        }

        /// <summary>
        /// The handler arrives as a parameter, so the null check and the invocation use the same
        /// delegate even if subscribers change meanwhile.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler == null)
                return;
            // BeginInvoke queues the call on the synchronizer's thread and returns without
            // waiting. With no synchronizer, or when already on its thread, the handler runs at
            // once on the current thread.
            if (eventSynchronizer != null && eventSynchronizer.InvokeRequired)
                eventSynchronizer.BeginInvoke(handler, new object[] { this, args });
            else
                handler(this, args);
        }
    }
}
