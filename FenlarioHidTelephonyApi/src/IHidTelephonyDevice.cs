/*
 * Wraps a USB HID telephony device behind this namespace's interface and enums. The constructor
 * forwards the device's button and state events by casting their enum values, which works because
 * every enum here takes its values from the HID names. Property getters, Lock and Unlock pass
 * straight through. Every setter goes through Set, which checks the lock inside Call; Call refuses
 * all work once Remove has run and turns IOException and System.TimeoutException into this API's
 * exception types, all of which derive from HidTelephonyException.
 */
using System;
using System.IO;
using Hid = UsbHidTelephonyDevice;

namespace FenlarioHidTelephonyApi
{
    /// <summary>
    /// A HID telephony headset: its buttons and states come in as events, and the owner of its lock
    /// drives its hook, ringer, hold, mute, links, busylight and caller id.
    /// </summary>
    public interface IHidTelephonyDevice
    {
        event EventHandler<ButtonInputEventArgs> ButtonInput;
        event EventHandler<StateChangeEventArgs> StateChanged;

        int ProductId { get; }
        string Name { get; }
        string AudioDeviceName { get; }
        Version FirmwareVersion { get; }
        string UsbDevicePath { get; }
        bool IsLocked { get; }
        bool IsAudioLinkSupported { get; }
        bool IsCommunicationLinkSupported { get; }
        bool IsMicrophoneMuteSupported { get; }
        bool IsInBandRingerSupported { get; }
        bool IsCallOnHoldSupported { get; }
        bool UseInBandRinger { get; }
        bool IsLineBusySupported { get; }
        bool IsSetBusylightSupported { get; }
        bool IsCallerIdSupported { get; }
        bool IsBusylightOn { get; }

        /// <summary>Locks the device for exclusive use; false if it is locked already. Every Set needs the lock.</summary>
        bool Lock();
        void Unlock();
        void SetHookState(bool offHook);
        void SetCallOnHold(bool onHold);
        void SetMicrophoneMuted(bool muted);
        void SetRinger(bool ringing);
        void SetAudioLinkState(bool linkOpen);
        void SetCommunicationLinkState(bool linkOpen);
        void SetBusylightState(bool on);
        void SetCallerId(string callerId);

        /// <summary>A number stored in the device, or null when it has none.</summary>
        string GetPhoneNumber(PhoneNumberId id);
    }

    public class ButtonInputEventArgs : EventArgs
    {
        public ButtonId Button { get; set; }

        /// <summary>true pressed, false released, null for a button without state.</summary>
        public bool? Value { get; set; }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public StateId State { get; set; }
        public bool Value { get; set; }
    }

    // The values are those of the USB HID telephony device's (UsbHidTelephonyDevice) names for the same
    // buttons, states and numbers, so its events pass on by a cast; its others have no name here.
    public enum ButtonId
    {
        /// <summary>
        /// The names differ from the HID ones (MicMute becomes MuteToggle, RejectCall becomes
        /// Reject), but the values match, so the cast in the HidTelephonyDevice constructor keeps
        /// the button.
        /// </summary>
        HookSwitch = (int)Hid.ButtonId.HookSwitch,
        MuteToggle = (int)Hid.ButtonId.MicMute,
        Flash = (int)Hid.ButtonId.Flash,
        Redial = (int)Hid.ButtonId.Redial,
        Reject = (int)Hid.ButtonId.RejectCall,
        VoiceMail = (int)Hid.ButtonId.VoiceMail,
        FireAlarm = (int)Hid.ButtonId.FireAlarm,
        Speed = (int)Hid.ButtonId.SpeedDial,
        /// <summary>
        /// Key1 to Key9 take the values after Key0 one by one, so they line up with the HID keys as
        /// long as PhoneKey1 to PhoneKey9 follow PhoneKey0 in the same order. OnButtonInput in
        /// TelephonyDeviceFactory.cs relies on the same order.
        /// </summary>
        Key0 = (int)Hid.ButtonId.PhoneKey0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        /// <summary>
        /// KeyA, KeyB and KeyC carry the values of the star, pound and clear keys.
        /// </summary>
        KeyA = (int)Hid.ButtonId.PhoneKeyStar,
        KeyB = (int)Hid.ButtonId.PhoneKeyPound,
        KeyC = (int)Hid.ButtonId.PhoneKeyClear
    }

    public enum StateId
    {
        LineBusy = (int)Hid.StateId.LineBusy,
        /// <summary>
        /// Online carries the audio link state's value, and PseudoOffHook further down carries the
        /// communication link's value.
        /// </summary>
        Online = (int)Hid.StateId.AudioLink,
        OutOfRange = (int)Hid.StateId.OutOfRange,
        /// <summary>The HID device reports no busylight state.</summary>
        BusyLed = -1,
        PseudoOffHook = (int)Hid.StateId.CommunicationLink
    }

    public enum PhoneNumberId
    {
        /// <summary>
        /// GetPhoneNumber casts the id by value, so Direct asks the device for its
        /// FIRE_ALARM_NUMBER.
        /// </summary>
        Direct = (int)Hid.PhoneNumberId.FIRE_ALARM_NUMBER
    }

    /// <summary>The USB HID telephony device under this API's names; every Set needs the device locked.</summary>
    internal class HidTelephonyDevice : IHidTelephonyDevice
    {
        private readonly Hid.ITelephonyDevice device;
        /// <summary>
        /// volatile so that a Remove on one thread is seen by the check in Call on another.
        /// </summary>
        private volatile bool removed;

        public HidTelephonyDevice(Hid.ITelephonyDevice device)
        {
            this.device = device;
            // The ?. raises nothing when no handler is attached. The sender is this wrapper, not
            // the HID device, and the lambdas stay attached for the device's life; Remove disposes
            // the device instead of detaching them.
            device.ButtonInput += (s, e) => ButtonInput?.Invoke(this, new ButtonInputEventArgs { Button = (ButtonId)e.Button, Value = e.Value });
            device.StateChanged += (s, e) => StateChanged?.Invoke(this, new StateChangeEventArgs { State = (StateId)e.State, Value = e.Value });
        }

        public event EventHandler<ButtonInputEventArgs> ButtonInput;
        public event EventHandler<StateChangeEventArgs> StateChanged;

        /// <summary>
        /// The getters bypass Call: they neither check for removal nor translate exceptions.
        /// </summary>
        public int ProductId { get { return device.ProductId; } }
        public string Name { get { return device.Name; } }
        public string AudioDeviceName { get { return device.AudioDeviceName; } }
        public Version FirmwareVersion { get { return device.FirmwareVersion; } }
        public string UsbDevicePath { get { return device.UsbDevicePath; } }
        public bool IsLocked { get { return device.IsLocked; } }
        public bool IsAudioLinkSupported { get { return device.IsAudioLinkSupported; } }
        public bool IsCommunicationLinkSupported { get { return device.IsCommunicationLinkSupported; } }
        public bool IsMicrophoneMuteSupported { get { return device.IsMicrophoneMuteSupported; } }
        public bool IsInBandRingerSupported { get { return device.IsInBandRingerSupported; } }
        public bool IsCallOnHoldSupported { get { return device.IsCallOnHoldSupported; } }
        public bool UseInBandRinger { get { return device.UseInBandRinger; } }
        public bool IsLineBusySupported { get { return device.IsLineBusySupported; } }
        public bool IsSetBusylightSupported { get { return device.IsSetBusylightSupported; } }
        public bool IsCallerIdSupported { get { return device.IsCallerIdSupported; } }
        public bool IsBusylightOn { get { return device.IsBusylightOn; } }

        public bool Lock() { return device.Lock(); }
        public void Unlock() { device.Unlock(); }
        /// <summary>
        /// Each setter goes through Set, so it fails with DeviceNotLockedException unless the
        /// device is locked, and with DeviceRemovedException after Remove.
        /// </summary>
        public void SetHookState(bool offHook) { Set(() => device.SetHookState(offHook)); }
        public void SetCallOnHold(bool onHold) { Set(() => device.SetCallOnHold(onHold)); }
        public void SetMicrophoneMuted(bool muted) { Set(() => device.SetMicrophoneMuted(muted)); }
        public void SetRinger(bool ringing) { Set(() => device.SetRinger(ringing)); }
        public void SetAudioLinkState(bool linkOpen) { Set(() => device.SetAudioLinkState(linkOpen)); }
        public void SetCommunicationLinkState(bool linkOpen) { Set(() => device.SetCommunicationLinkState(linkOpen)); }
        public void SetBusylightState(bool on) { Set(() => device.SetBusylightState(on)); }
        public void SetCallerId(string callerId) { Set(() => device.SetCallerId(callerId)); }

        public string GetPhoneNumber(PhoneNumberId id)
        {
            // Needs no lock, but still goes through Call for the removal check and exception
            // mapping.
            return Call(() => device.GetPhoneNumber((Hid.PhoneNumberId)id));
        }

        /// <summary>The device is gone: later calls raise DeviceRemovedException.</summary>
        public void Remove()
        {
            // The flag is set before Dispose, so a call that checks it afterwards fails with
            // DeviceRemovedException instead of reaching the disposed device.
            removed = true;
            device.Dispose();
        }

        /// <summary>
        /// Runs inside Call, so the removal check comes before the lock check; the returned true
        /// only satisfies Func&lt;T&gt; and is discarded.
        /// </summary>
        private void Set(Action set)
        {
            Call(() =>
            {
                // IsLocked is read from the device itself. Call catches neither this exception nor
                // any other that is not an IOException or System.TimeoutException, so it reaches
                // the caller unchanged.
                if (!device.IsLocked)
                    throw new DeviceNotLockedException("Device not locked");
                set();
                return true;
            });
        }

        /// <summary>
        /// Rejects the call first if the device is removed, then runs it, translating only two
        /// exception types. For example, an IOException from a write becomes a
        /// TransferErrorException with the same message and the IOException as inner exception; any
        /// other exception passes through as it is.
        /// </summary>
        private T Call<T>(Func<T> call)
        {
            if (removed)
                throw new DeviceRemovedException("Device removed");
            try
            {
                return call();
            }
            catch (IOException e)
            {
                throw new TransferErrorException(e.Message, e);
            }
            catch (System.TimeoutException e)
            {
                // Fully qualified because the name TimeoutException alone means this namespace's
                // own class, which is what gets thrown.
                throw new TimeoutException(e.Message, e);
            }
        }
    }

    /// <summary>
    /// Catching this type catches every exception that Set and Call raise on their own.
    /// </summary>
    public class HidTelephonyException : Exception
    {
        public HidTelephonyException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class DeviceNotLockedException : HidTelephonyException
    {
        public DeviceNotLockedException(string message) : base(message) { }
    }

    public class DeviceInvalidException : HidTelephonyException
    {
        public DeviceInvalidException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class DeviceBusyException : HidTelephonyException
    {
        public DeviceBusyException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class TransferErrorException : HidTelephonyException
    {
        public TransferErrorException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class TimeoutException : HidTelephonyException
    {
        public TimeoutException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class DeviceRemovedException : HidTelephonyException
    {
        public DeviceRemovedException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class DeviceAccessDeniedException : HidTelephonyException
    {
        public DeviceAccessDeniedException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
