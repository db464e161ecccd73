using System;
using System.Threading;

using UsbHidDeviceInterface;

namespace UsbHidTelephonyDevice
{
    /// <summary>
    /// Button input event arguments for telephony device buttons.
    /// Event generated when a telephony device button is pressed.
    /// </summary>
    public class ButtonInputEventArgs : EventArgs
    {
        /// <summary>
        /// Button identifier.
        /// </summary>
        public ButtonId Button { get; set; }

        /// <summary>
        /// For buttons of the switch type:
        /// true for button pressed, false for button released, null for transient button press.
        /// 
        /// For event type buttons there is no button state, and the property returns null.
        /// </summary>
        public bool? Value { get; set; }
    }

    /// <summary>
    /// State change event arguments for telephony device states.
    /// Event generated when a telephony device state changes.
    /// </summary>
    public class StateChangeEventArgs : EventArgs
    {
        /// <summary>
        /// State identifier.
        /// </summary>
        public StateId State { get; set; }

        /// <summary>
        /// true for state on, false for state off.
        /// </summary>
        public bool Value { get; set; }
    }

    /// <summary>
    /// Battery status event arguments.
    /// Event generated when the battery status of a telephony device changes.
    /// </summary>
    public class BatteryChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Battery level in percent.
        /// </summary>
        public int LevelInPercent { get; set; }

        /// <summary>
        /// true if containing device charging.
        /// </summary>
        public bool Charging { get; set; }

        /// <summary>
        /// true if battery has run low.
        /// </summary>
        public bool BatteryLow { get; set; }
    }

    /// <summary>
    /// The BatteryStatus class describes the battery level,
    /// and whether the containing device is charging or
    /// the battery has run low.
    /// </summary>
    public class BatteryStatus
    {
        /// <summary>
        /// Battery level in percent.
        /// Between 0 and 100 (percent).
        /// </summary>
        public int LevelInPercent { get; set; }

        /// <summary>
        /// true if the containing device is charging.
        /// </summary>
        public bool Charging { get; set; }

        /// <summary>
        /// true if the battery has run low.
        /// </summary>
        public bool BatteryLow { get; set; }
    }

    /// <summary>
    /// Identifier for a telephony button
    /// </summary>
    public enum ButtonId
    {
        /// <summary>
        /// Hook switch button.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        HookSwitch,
        /// <summary>
        /// Microphone mute button.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        MicMute,
        /// <summary>
        /// Redial button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        Redial,
        /// <summary>
        /// Reject call button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        RejectCall,
        /// <summary>
        /// Flash (on-hook dial) button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        Flash,
        /// <summary>
        /// Fire alarm button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        FireAlarm,
        /// <summary>
        /// Speaker phone button.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        SpeakerPhone,
        /// <summary>
        /// Voice mail button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        VoiceMail,
        /// <summary>
        /// Phone handset key 0 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey0,
        /// <summary>
        /// Phone handset key 1 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey1,
        /// <summary>
        /// Phone handset key 2 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey2,
        /// <summary>
        /// Phone handset key 3 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey3,
        /// <summary>
        /// Phone handset key 4 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey4,
        /// <summary>
        /// Phone handset key 5 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey5,
        /// <summary>
        /// Phone handset key 6 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey6,
        /// <summary>
        /// Phone handset key 7 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey7,
        /// <summary>
        /// Phone handset key 8 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey8,
        /// <summary>
        /// Phone handset key 9 button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKey9,
        /// <summary>
        /// Phone handset key star (*) button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKeyStar,
        /// <summary>
        /// Phone handset key pound (#) button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKeyPound,
        /// <summary>
        /// Phone handset key clear button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        PhoneKeyClear,
        /// <summary>
        /// Speed dial button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        SpeedDial,
        /// <summary>
        /// Volume up button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        VolumeUp,
        /// <summary>
        /// Volume down button.
        /// <para>
        /// Event type button.
        /// </para>
        /// </summary>
        VolumeDown,
        /// <summary>
        /// Custom button 1.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        CustomButton1 = 101,
        /// <summary>
        /// Custom button 2.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        CustomButton2 = 102,
        /// <summary>
        /// Custom button 3.
        /// <para>
        /// Switch type button.
        /// </para>
        /// </summary>
        CustomButton3 = 103
    }

    /// <summary>
    /// Identifier for a telephony state
    /// </summary>
    public enum StateId
    {
        /// <summary>
        /// Line busy (on-line) state.
        /// </summary>
        LineBusy,
        /// <summary>
        /// Audio link state.
        /// </summary>
        AudioLink,
        /// <summary>
        /// Communication link state.
        /// </summary>
        CommunicationLink,
        /// <summary>
        /// Out of range state.
        /// </summary>
        OutOfRange,
        /// <summary>
        /// Idle, but in-use (busy) state.
        /// </summary>
        IdleBusy,
        /// <summary>
        /// Device is residing in a charging base (docked).
        /// </summary>
        HeadsetDocked,
        /// <summary>
        /// A QD-cable is connected.
        /// </summary>
        HeadsetQDConnected,
        /// <summary>
        /// A jack-cable is connected.
        /// </summary>
        HeadsetJackConnected,
    }

    /// <summary>
    /// Identifier for telephone numbers known by a telephony device
    /// </summary>
    public enum PhoneNumberId
    {
        /// <summary>
        /// Telephone number called when pressing FireAlarm button
        /// </summary>
        FIRE_ALARM_NUMBER,
        /// <summary>
        /// Telephone number called when pressing VoiceMail button
        /// </summary>
        VOICE_MAIL_NUMBER,
        /// <summary>
        /// Telephone number called when pressing SpeedDial button
        /// </summary>
        SPEED_DIAL_NUMBER
    }

    /// <summary>
    /// Interface for working with telephony device interface.
    /// </summary>
    public interface ITelephonyDevice : IDisposable
    {
        /// <summary>
        /// event for button input
        /// </summary>
        event EventHandler<ButtonInputEventArgs> ButtonInput;

        /// <summary>
        /// event for state change
        /// </summary>
        event EventHandler<StateChangeEventArgs> StateChanged;

        /// <summary>
        /// event for battery status change.
        /// </summary>
        event EventHandler<BatteryChangeEventArgs> BatteryStatusChanged;

        /// <summary>
        /// Gets the product identifier.
        /// </summary>
        int ProductId { get; }

        /// <summary>
        /// Gets the product name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the name of the Windows audio device associated with this device.
        /// </summary>
        string AudioDeviceName { get; }

        /// <summary>
        /// Gets the firmware version of the device.
        /// </summary>
        Version FirmwareVersion { get; }

        /// <summary>
        /// Gets the USB device path.
        /// </summary>
        string UsbDevicePath { get; }

        /// <summary>
        /// Gets the device instance id.
        /// </summary>
        string DeviceInstanceId { get; }

        /// <summary>
        /// Gets the serial number (MID) assigned by the manufacturer.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Gets a value whether the device has a proprietary HidTelephony interface.
        /// </summary>
        bool HasProprietaryHidTelephonyInterface { get; }

        /// <summary>
        /// Gets a value whether the device is Lync compliant.
        /// </summary>
        bool IsLyncCompliant { get; }

        /// <summary>
        /// Gets whether the InBandRinger property is supported.
        /// </summary>
        bool IsInBandRingerSupported { get; }

        /// <summary>
        /// Gets whether the device supports out of band ringing.
        /// </summary>
        bool IsOutBandRingerSupported { get; }

        /// <summary>
        /// Gets or sets a value whether to use in-band ringing (alert).
        /// Setting this property is supported only for the GN929X family
        /// of devices (GN9330 and GN9350).
        /// </summary>
        bool UseInBandRinger { get; set; }

        /// <summary>
        /// Gets whether the device supports hook state.
        /// </summary>
        bool IsHookStateSupported { get; }

        /// <summary>
        /// Gets whether the device supports microphone mute.
        /// </summary>
        bool IsMicrophoneMuteSupported { get; }

        /// <summary>
        /// Gets whether the device supports call on hold.
        /// </summary>
        bool IsCallOnHoldSupported { get; }

        /// <summary>
        /// Gets whether the device supports caller Id.
        /// </summary>
        bool IsCallerIdSupported { get; }

        /// <summary>
        /// Gets whether the device supports battery status.
        /// </summary>
        bool IsBatteryStatusSupported { get; }

        /// <summary>
        /// Gets whether the device supports line busy (online) signalling.
        /// </summary>
        bool IsLineBusySupported { get; }

        /// <summary>
        /// Gets whether the device supports out of range signalling.
        /// </summary>
        bool IsOutOfRangeSupported { get; }

        /// <summary>
        /// Gets whether the device supports busylight.
        /// </summary>
        bool IsSetBusylightSupported { get; }

        /// <summary>
        /// Gets whether the device supports audio link signalling.
        /// </summary>
        bool IsAudioLinkSupported { get; }

        /// <summary>
        /// Gets whether the device supports message waiting signalling.
        /// </summary>
        bool IsMessageWaitingSupported { get; }

        /// <summary>
        /// Gets whether device supports QD throughput.
        /// </summary>
        bool IsQDConnectionStateSupported { get; }

        /// <summary>
        /// Gets whether device supports jack throughput.
        /// </summary>
        bool IsJackConnectionStateSupported { get; }

        /// <summary>
        /// Gets whether the device has an open audio link.
        /// </summary>
        bool IsAudioLinkOpen { get; }

        /// <summary>
        /// Gets whether the device supports communication link signalling.
        /// </summary>
        bool IsCommunicationLinkSupported { get; }

        /// <summary>
        /// Gets whether the device has an open communication link.
        /// </summary>
        bool IsCommunicationLinkOpen { get; }

        /// <summary>
        /// Gets value for microphone mute.
        /// </summary>
        bool IsMicrophoneMuted { get; }

        /// <summary>
        /// Gets value for ringing.
        /// </summary>
        bool IsRinging { get; }

        /// <summary>
        /// Gets value for on-/off-hook.
        /// </summary>
        bool IsOffHook { get; }

        /// <summary>
        /// Gets value for holding a call.
        /// </summary>
        bool IsOnHold { get; }

        /// <summary>
        /// Gets value for line busy (online).
        /// </summary>
        bool IsLineBusy { get; }

        /// <summary>
        /// Gets value for out of range.
        /// </summary>
        bool IsOutOfRange { get; }

        /// <summary>
        /// Gets value for busylight.
        /// </summary>
        bool IsBusylightOn { get; }

        /// <summary>
        /// Gets value for device docked.
        /// </summary>
        bool IsHeadsetDocked { get; }

        /// <summary>
        /// Gets value for device is connected to a QD jack.
        /// </summary>
        bool IsHeadsetQDConnected { get; }

        /// <summary>
        /// Gets value for device is connected to a standard telephone jack.
        /// </summary>
        bool IsHeadsetJackConnected  { get; }

        /// <summary>
        /// Gets value indicating exclusive lock on device.
        /// </summary>
        bool IsLocked { get; }

        /// <summary>
        /// Locks device for exclusive use.
        /// </summary>
        /// <returns>
        /// Returns true, if device is locked, false, if it is already locked.
        /// </returns>
        bool Lock();

        /// <summary>
        /// Unlocks device for exclusive use.
        /// </summary>
        void Unlock();

        /// <summary>
        /// Sets hook state. Produces a logical hook state change for the
        /// device if necessary.
        /// </summary>
        /// <param name="offHook">
        /// true, if device is to be set in off-hook state, false, if device
        /// oto be set in on-hook state.
        /// </param>
        void SetHookState(bool offHook);

        /// <summary>
        /// Sets audio link open/closed.
        /// </summary>
        /// <param name="linkOpen">
        /// true, if device audio link is to be set open, and false, if device
        /// audio link is to be set closed.
        /// </param>
        void SetAudioLinkState(bool linkOpen);

        /// <summary>
        /// Sets communication link open/closed.
        /// </summary>
        /// <param name="linkOpen">
        /// true, if device communication link is to be set open, and false, if device
        /// communication link is to be set closed.
        /// </param>
        void SetCommunicationLinkState(bool linkOpen);

        /// <summary>
        /// Sets microphone state mute/unmute
        /// </summary>
        /// <param name="muted">
        /// true, if microphone is to be muted, and false, if microphone is to be unmuted.
        /// </param>
        void SetMicrophoneMuted(bool muted);

        /// <summary>
        /// Sets ringer state.
        /// </summary>
        /// <param name="ringing">
        /// true, if device is to be set ringing, and false, if device is to be set idle.
        /// </param>
        void SetRinger(bool ringing);

        /// <summary>
        /// Sets ringer state.
        /// </summary>
        /// <param name="ringing">
        /// true, if device is to be set ringing, and false, if device is to be set idle.
        /// </param>
        /// <param name="callerId">
        /// Caller Id. If device does not support caller Id, the Id will be ignored.
        /// </param>
        void SetRinger(bool ringing, string callerId);

        /// <summary>
        /// Sets ringer state.
        /// </summary>
        /// <param name="ringing">
        /// true, if device is to be set ringing, and false, if device is to be set idle.
        /// </param>
        /// <param name="noRingTone">
        /// Only used if device is to be set ringing. true, if no ring tone to be included
        /// in the device audio mix. false, if a ring tone is to be included in the device
        /// audio mix.
        /// </param>
        void SetRinger(bool ringing, bool noRingTone);

        /// <summary>
        /// Sets caller Id.
        /// </summary>
        /// <param name="callerId">
        /// Caller Id. If device does not support caller Id, the Id will be ignored.
        /// </param>
        void SetCallerId(string callerId);

        /// <summary>
        /// Sets call on-hold state.
        /// </summary>
        /// <param name="onHold">
        /// true, if call is to be placed on hold, false if not to be placed on hold.
        /// </param>
        void SetCallOnHold(bool onHold);
        
        /// <summary>
        /// Sets message waiting state.
        /// </summary>
        /// <param name="msgWaiting">
        /// true, if message waiting, false, if not message waiting.
        /// </param>
        void SetMessageWaiting(bool msgWaiting);
        
        /// <summary>
        /// Sets busylight state.
        /// </summary>
        /// <param name="on">
        /// true, if light is to be on, false, if light is to be off.
        /// </param>
        void SetBusylightState(bool on);

        /// <summary>
        /// Gets the battery staus of the device.
        /// </summary>
        BatteryStatus GetBatteryStatus();

        /// <summary>
        /// Gets a telephone number known by the telephony device.
        /// </summary>
        /// <param name="id">
        /// The phone number to return.
        /// </param>
        /// <returns>
        /// The phone number, or null, if the telephone number is unknown.
        /// </returns>
        string GetPhoneNumber(PhoneNumberId id);

        /// <summary>
        /// Selects the proprietary HidTelephony interface, if available.
        /// </summary>
        void SelectProprietaryHidTelephonyInterface();
    }
}
