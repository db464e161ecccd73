/*
 * Contracts between the headset side, a central call manager and the softphone. ICallManager sits
 * in the middle: it holds the current ITelephonyDevice headset, an ISoftphone and an ICalls store.
 * Its FromHeadset* methods take headset button and hook events, and its FromSoftphone* methods
 * take call events the softphone reports. ISoftphone points back to the manager through its
 * CallManager property and passes connection text through its status delegate. IHeadsetProvider
 * adds and removes headsets by USB device path.
 */
namespace AvayaOneXV3Integration
{
    using System;
    using System.Collections.Generic;
    using FenlarioTelephonyApi;

    public interface ILogger
    {
        void Write(string logItem);
    }

    /// <summary>Receives the CONNECTED or NOTCONNECTED text, or any other status text, from the adaptor.</summary>
    public delegate void UpdateStatusMessageDelegate(string message);

    /// <summary>
    /// There is no member for an ended call. ICalls offers EndCall(callId) alongside SetCallState
    /// for that.
    /// </summary>
    public enum CallState
    {
        OutgoingRing,
        IncomingRing,
        InProgress,
        OnLocalHold,
        FinishPending,
        InProgressPending,
        OnHoldPending,
        IncomingRingInProgressPending
    }

    public enum CallDirection
    {
        IncomingCall,
        OutgoingCall
    }

    public interface ICall
    {
        string CallId { get; set; }
        CallState CallState { get; set; }
        string ConferenceId { get; set; }
        bool OnRemotehold { get; set; }
        string DisplayName { get; set; }
    }

    public interface ICalls
    {
        /// <summary>
        /// AllCalls is a mutable List, so a caller holding it can change the store directly.
        /// </summary>
        List<ICall> AllCalls { get; }
        int NumberOfCalls { get; }
        List<ICall> GetConferenceCalls(string conferenceId);
        /// <summary>
        /// displayName and conferenceId default to null when a caller leaves them out.
        /// </summary>
        void PlaceCall(string callId, CallState callState, CallDirection callDirection, string displayName = null, string conferenceId = null);
        ICall GetNextOnHoldCall();
        /// <summary>
        /// Two lookups exist: by id, or by state for the first call in a given state.
        /// </summary>
        ICall FindCall(string callId);
        ICall FindCall(CallState callState);
        void EndCall(string callId);
        void SetCallState(string callId, CallState newCallState);
    }

    /// <summary>Keeps the calls and moves events between the headset and the softphone.</summary>
    public interface ICallManager
    {
        ICalls Calls { get; }
        /// <summary>
        /// Headset and Softphone are settable, so the manager can be wired after construction and
        /// the headset swapped when the provider changes device.
        /// </summary>
        ITelephonyDevice Headset { get; set; }
        ISoftphone Softphone { get; set; }
        bool SetPresenceEnabled { get; set; }
        void FromHeadsetFireAlarm();
        void FromHeadsetFlash();
        void FromHeadsetHookSwitch(bool offHook);
        void FromHeadsetIdleBusyChanged(bool idleBusy);
        void FromHeadsetLineBusyChanged(bool lineBusy);
        void FromHeadsetMicrophoneMute();
        void FromHeadsetPhoneKeyClear(bool keyPressed);
        void FromHeadsetPhoneKeyNumber(char key, bool keyPressed);
        void FromHeadsetRedial();
        void FromHeadsetRejectCall();
        void FromSoftphoneCallEnded(string callId);
        void FromSoftphoneCallInProgress(string callId);
        void FromSoftphoneCallOnHold(string callId);
        /// <summary>
        /// conferenceId is optional, matching PlaceCall, so a plain incoming call passes only an id
        /// and a caller id.
        /// </summary>
        void FromSoftphoneIncomingCall(string callId, string callerId, string conferenceId = null);
        void FromSoftphoneMicrophoneMute(bool mute);
        void FromSoftphoneOutgoingCall(string callId, string calledNumber);
    }

    /// <summary>The softphone side of the call manager: commands to the softphone and its connection.</summary>
    public interface ISoftphone : IDisposable
    {
        /// <summary>
        /// Setting this closes the loop between the manager and the softphone. The softphone
        /// reports through it and is commanded through ICallManager.Softphone.
        /// </summary>
        ICallManager CallManager { get; set; }
        UpdateStatusMessageDelegate StatusMessageDelegate { get; set; }
        bool IsSoftphoneInstalled();
        void Connect();
        void Disconnect();
        void AcceptCall(string callId);
        void BringInFocus();
        void Dial(string number);
        void EndCall(string callId);
        void GetActiveCallStatus();
        void RejectCall(string callId);
        void ResumeHeldCall(string callId);
        void SetCallOnHold(string callId);
        /// <summary>
        /// Mute is sent per call and needs a callId, while the headset side raises mute with no
        /// call argument.
        /// </summary>
        void SetMicrophoneMute(string callId, bool muted);
        void SetPhoneKeyNumber(string callId, char key);
        void UpdatePresence(bool inActiveCall);
        void UpdatePresenceBasedOnSoftphoneAvailability();
        void UpdatePresenceForIdleBusy(bool idleBusy);
    }

    /// <summary>Keeps the attached headsets and routes the current one's buttons to the call manager.</summary>
    public interface IHeadsetProvider : IDisposable
    {
        bool IsInFocus { get; set; }
        void Start();
        /// <summary>
        /// Both device methods take lists, so several paths can arrive in one notification.
        /// </summary>
        void DeviceAdded(List<string> usbDevicePaths);
        void DeviceRemoved(List<string> usbDevicePaths);
    }
}
