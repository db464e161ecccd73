using System;

namespace FenlarioTelephonyApi
{
    /// <summary>
    /// A headset as the softphone parts see it: its buttons and states come in as events, and
    /// the part drives its hook, ringer, hold, mute, caller id and busylight.
    /// </summary>
    public interface ITelephonyDevice : IDisposable
    {
        event EventHandler<ButtonInputEventArgs> ButtonInput;
        event EventHandler<StateChangeEventArgs> StateChanged;

        string Name { get; }
        string UsbDevicePath { get; }
        Version FirmwareVersion { get; }
        int ProductId { get; }
        bool IsLocked { get; }
        bool IsCallOnHoldSupported { get; }
        bool IsCallerIdSupported { get; }
        bool IsSetBusylightSupported { get; }
        bool IsBusylightOn { get; }
        bool IsMicrophoneMuted { get; }

        /// <summary>Locks the device for exclusive use; false if it is locked already.</summary>
        bool Lock();
        void Unlock();
        void SetHookState(bool offHook);
        void SetRinger(bool ringing);
        void SetCallOnHold(bool onHold);
        void SetCallerId(string callerId);
        void SetMicrophoneMuted(bool muted);
        void SetBusylightState(bool on);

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

    public enum ButtonId
    {
        HookSwitch,
        MicrophoneMute,
        Redial,
        RejectCall,
        Flash,
        FireAlarm,
        Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        KeyStar,
        KeyPound,
        KeyPlus,
        KeyClear
    }

    public enum StateId
    {
        LineBusy,
        PhoneStateBusy
    }

    public enum PhoneNumberId
    {
        /// <summary>The number dialled by the FireAlarm button.</summary>
        Work = 0
    }
}
