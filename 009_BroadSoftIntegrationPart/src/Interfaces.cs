/*
 * Declares the call model and the two sides of the call manager for this integration part.
 * CallState and CallDirection describe a call, and ICall and ICalls hold the calls being tracked.
 * ICallManager takes events from the headset and the softphone, and ISoftphone is the target of
 * its commands. Nothing here has behaviour, so implementations must keep these contracts.
 */
using System;
using System.Collections.Generic;
using FenlarioTelephonyApi;

namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// Each member has an explicit value, so the numbers stay fixed if members are reordered or
    /// added.
    /// </summary>
    public enum CallState
    {
        OutgoingRing = 0,
        IncomingRing = 1,
        InProgress = 2,
        OnLocalHold = 3,
        FinishPending = 4,
        InProgressPending = 5,
        OnHoldPending = 6,
        IncomingRingInProgressPending = 7
    }

    public enum CallDirection
    {
        IncomingCall = 0,
        OutgoingCall = 1
    }

    public interface ICall
    {
        /// <summary>
        /// Every property is settable, so whoever holds an ICall can change its state in place as
        /// well as through ICalls.SetCallState.
        /// </summary>
        string CallId { get; set; }
        CallState CallState { get; set; }
        string CallerId { get; set; }
        string ConferenceId { get; set; }
        bool OnRemotehold { get; set; }
    }

    public interface ICalls
    {
        List<ICall> AllCalls { get; }
        int NumberOfCalls { get; }
        List<ICall> GetConferenceCalls(string conferenceId);
        /// <summary>
        /// The caller supplies the call id; caller id and conference id default to null when
        /// omitted.
        /// </summary>
        void PlaceCall(string callId, CallState callState, CallDirection callDirection, string callerId = null, string conferenceId = null);
        ICall GetNextOnHoldCall();
        bool Any(CallState callState);
        ICall FindCall(string callId);
        /// <summary>
        /// There are two lookups, by call id or by state; the softphone events of ICallManager
        /// identify calls by the string id.
        /// </summary>
        ICall FindCall(CallState callState);
        void EndCall(string callId);
        void SetCallState(string callId, CallState newCallState);
    }

    /// <summary>Keeps the calls and moves events between the headset and the softphone.</summary>
    public interface ICallManager : IDisposable
    {
        ICalls Calls { get; }
        /// <summary>
        /// Headset and Softphone are settable, so the endpoints can be attached or swapped after
        /// the manager is built.
        /// </summary>
        ITelephonyDevice Headset { get; set; }
        ISoftphone Softphone { get; set; }
        bool IsDeviceBusy { get; }
        bool IsDeviceIdleBusy { get; }
        bool SetPresenceEnabled { get; set; }
        void SetBusyLight(bool state);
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
        void FromSoftphoneCallResumed(string callId);
        /// <summary>
        /// conferenceId defaults to null, matching the optional parameter of PlaceCall.
        /// </summary>
        void FromSoftphoneIncomingCall(string callId, string callerId, string conferenceId = null);
        void FromSoftphoneMicrophoneMute(bool mute);
        void FromSoftphoneOutgoingCall(string callId, string callerId, string conferenceId = null);
        void FromSoftphoneSignOut();
    }

    /// <summary>The softphone side of the call manager: the commands it sends to the softphone.</summary>
    public interface ISoftphone
    {
        void AcceptCall(string callId);
        void BringInFocus();
        void Dial(string number);
        void EndCall(string callId);
        void RejectCall(string callId);
        void ResumeHeldCall(string callId);
        void SetCallOnHold(string callId);
        void SetMicrophoneMute(bool muted);
        void UpdatePresence(bool inActiveCall);
        void UpdatePresenceBasedOnSoftphoneAvailability();
        void UpdatePresenceForIdleBusy(bool idleBusy);
    }
}
