/*
 * Checks the Avaya part's Calls bookkeeping and CallManager decisions with no device or process
 * behind them. Both fakes append one short text per command to a single shared list, so each test
 * asserts the exact sequence of commands the manager issued. The fakes never answer back, so a
 * call's state changes only when a test calls a From method or Calls directly. xUnit makes a new
 * instance per test, so every test starts with an empty manager and list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvayaOneXV3Integration;
using FenlarioTelephonyApi;
using Xunit;

namespace Fenlario.Tests.Softphone
{
    /// <summary>The Avaya part's call-state rules (Calls, CallManager), with a recording headset and softphone.</summary>
    public class CallRulesTests
    {
        /// <summary>
        /// Entries keep the order in which the manager called the two fakes, with headset and
        /// softphone commands mixed.
        /// </summary>
        private readonly List<string> done = new List<string>();
        private readonly CallManager manager = new CallManager();

        public CallRulesTests()
        {
            manager.Headset = new Headset(done);
            manager.Softphone = new Softphone(done);
        }

        [Fact]
        public void OnHoldListFollowsCallStates()
        {
            // A standalone Calls, with no manager involved.
            var calls = new Calls();
            calls.PlaceCall("1", CallState.InProgress, CallDirection.IncomingCall);
            calls.PlaceCall("2", CallState.OnLocalHold, CallDirection.OutgoingCall);
            calls.SetCallState("1", CallState.OnLocalHold);
            // The repeated state change must not leave a second entry for call 1: after it ends,
            // no held call is left.
            calls.SetCallState("1", CallState.OnLocalHold);
            // Call 2 was held before call 1, and it is the one returned, so the earliest held call
            // comes first.
            Assert.Equal("2", calls.GetNextOnHoldCall().CallId);
            calls.SetCallState("2", CallState.InProgress);
            Assert.Equal("1", calls.GetNextOnHoldCall().CallId);
            calls.EndCall("1");
            Assert.Null(calls.GetNextOnHoldCall());
            // Call 2 remains, now InProgress, so one call is counted although none is held.
            Assert.Equal(1, calls.NumberOfCalls);
        }

        [Fact]
        public void OnHookEndsActiveCallsButKeepsRingingAndHeldOnes()
        {
            manager.Calls.PlaceCall("1", CallState.InProgress, CallDirection.IncomingCall);
            manager.Calls.PlaceCall("2", CallState.IncomingRing, CallDirection.IncomingCall);
            manager.Calls.PlaceCall("3", CallState.OnLocalHold, CallDirection.IncomingCall);
            // On-hook sends EndCall only for the in-progress call 1; the ringing call 2 and the
            // held call 3 get no command.
            manager.FromHeadsetHookSwitch(false);
            Assert.Equal(new[] { "EndCall 1" }, done);
            // Call 1 is not removed yet: it waits in FinishPending until the softphone confirms
            // the end.
            Assert.Equal(CallState.FinishPending, manager.Calls.FindCall("1").CallState);
        }

        [Fact]
        public void FlashAnswersARingingCallBeforeResumingAHeldOne()
        {
            manager.Calls.PlaceCall("2", CallState.IncomingRing, CallDirection.IncomingCall);
            manager.Calls.PlaceCall("3", CallState.OnLocalHold, CallDirection.IncomingCall);
            manager.FromHeadsetFlash();
            // With one call ringing and one held, flash accepts the ringing call 2 and leaves call
            // 3 alone.
            Assert.Equal(new[] { "AcceptCall 2" }, done);
            // The call stays in a pending state until the softphone reports it in progress.
            Assert.Equal(CallState.IncomingRingInProgressPending, manager.Calls.FindCall("2").CallState);
        }

        [Fact]
        public void FlashHoldsAndResumesOnAHeadsetWithoutHoldSupport()
        {
            // Replaces the constructor's headset with one that has no hold support, so the manager
            // turns flash into hold and resume commands itself.
            manager.Headset = new Headset(done) { HoldSupported = false };
            manager.Calls.PlaceCall("1", CallState.InProgress, CallDirection.IncomingCall);
            manager.FromHeadsetFlash();
            // This confirmation from the softphone is what moves call 1 to OnLocalHold; the second
            // flash then finds it held and resumes it.
            manager.FromSoftphoneCallOnHold("1");
            Assert.Equal(CallState.OnLocalHold, manager.Calls.FindCall("1").CallState);
            manager.FromHeadsetFlash();
            Assert.Equal(new[] { "SetCallOnHold 1", "ResumeHeldCall 1" }, done);
        }

        [Fact]
        public void RejectWithoutARingingCallEndsTheHeldCalls()
        {
            manager.Calls.PlaceCall("3", CallState.OnLocalHold, CallDirection.IncomingCall);
            manager.Calls.PlaceCall("4", CallState.InProgress, CallDirection.IncomingCall);
            // No call is ringing, so reject ends the held call 3 and leaves the in-progress call 4
            // untouched.
            manager.FromHeadsetRejectCall();
            Assert.Equal(new[] { "EndCall 3" }, done);
        }

        [Fact]
        public void KeysWithoutACallAreDialledOnOffHookClearedAndPlusSkipsTheNextDigit()
        {
            // Trace: 1 and 2 give "12", '+' is kept and the following '3' skipped, then 4 and 5
            // give "12+45". The first key locks the headset.
            foreach (char key in "12+345")
                manager.FromHeadsetPhoneKeyNumber(key, false);
            // Clear drops the last key, leaving "12+4". Going off-hook then unlocks, focuses the
            // softphone and dials it.
            manager.FromHeadsetPhoneKeyClear(false);
            manager.FromHeadsetHookSwitch(true);
            Assert.Equal(new[] { "Lock", "Unlock", "BringInFocus", "Dial 12+4" }, done);
        }

        [Fact]
        public void SoftphoneMuteReachesTheHeadsetOnlyDuringACall()
        {
            // With no call, the first mute reaches the headset not at all. The incoming call locks
            // it, rings it and sets the caller id, and only then does a mute pass through.
            manager.FromSoftphoneMicrophoneMute(true);
            manager.FromSoftphoneIncomingCall("1", "Alice");
            manager.FromSoftphoneMicrophoneMute(true);
            Assert.Equal(new[] { "Lock", "Ringer True", "CallerId Alice", "Muted True" }, done);
        }

        [Fact]
        public void LosingTheSoftphoneEndsItsCallsOnTheHeadset()
        {
            manager.FromSoftphoneIncomingCall("1", "Alice");
            manager.FromSoftphoneIncomingCall("2", "Bob");
            // Dropping the softphone clears every call and resets the headset: hook, hold and mute
            // off, then unlock. Only the last four entries are checked.
            manager.Softphone = null;
            Assert.Equal(0, manager.Calls.NumberOfCalls);
            Assert.Equal(new[] { "Hook False", "OnHold False", "Muted False", "Unlock" }, done.Skip(done.Count - 4));
        }

        /// <summary>
        /// Records every command the manager sends. Its events are never raised, so all input comes
        /// from tests calling the manager's From methods.
        /// </summary>
        private class Headset : ITelephonyDevice
        {
            private readonly List<string> done;
            public Headset(List<string> done) { this.done = done; }
            public event EventHandler<ButtonInputEventArgs> ButtonInput;
            public event EventHandler<StateChangeEventArgs> StateChanged;
            public string Name { get { return "headset"; } }
            public string UsbDevicePath { get { return "path"; } }
            public Version FirmwareVersion { get { return new Version(1, 0); } }
            public int ProductId { get { return 0x9350; } }
            public bool IsLocked { get; private set; }
            /// <summary>
            /// A public field, so a test can turn hold support off in an object initializer.
            /// </summary>
            public bool HoldSupported = true;
            public bool IsCallOnHoldSupported { get { return HoldSupported; } }
            public bool IsCallerIdSupported { get { return true; } }
            public bool IsSetBusylightSupported { get { return false; } }
            public bool IsBusylightOn { get { return false; } }
            public bool IsMicrophoneMuted { get { return false; } }
            /// <summary>
            /// Lock always succeeds and sets IsLocked, so the manager is never refused the device.
            /// </summary>
            public bool Lock() { done.Add("Lock"); return IsLocked = true; }
            public void Unlock() { done.Add("Unlock"); IsLocked = false; }
            public void SetHookState(bool offHook) { done.Add("Hook " + offHook); }
            public void SetRinger(bool ringing) { done.Add("Ringer " + ringing); }
            public void SetCallOnHold(bool onHold) { done.Add("OnHold " + onHold); }
            public void SetCallerId(string callerId) { done.Add("CallerId " + callerId); }
            public void SetMicrophoneMuted(bool muted) { done.Add("Muted " + muted); }
            public void SetBusylightState(bool on) { }
            public string GetPhoneNumber(PhoneNumberId id) { return null; }
            public void Dispose() { }
        }

        /// <summary>
        /// Records the call commands. Connect, Disconnect, status and presence calls do nothing,
        /// and SetPhoneKeyNumber is the only one that records just the key.
        /// </summary>
        private class Softphone : ISoftphone
        {
            private readonly List<string> done;
            public Softphone(List<string> done) { this.done = done; }
            public ICallManager CallManager { get; set; }
            public UpdateStatusMessageDelegate StatusMessageDelegate { get; set; }
            public bool IsSoftphoneInstalled() { return true; }
            public void Connect() { }
            public void Disconnect() { }
            public void AcceptCall(string callId) { done.Add("AcceptCall " + callId); }
            public void BringInFocus() { done.Add("BringInFocus"); }
            public void Dial(string number) { done.Add("Dial " + number); }
            public void EndCall(string callId) { done.Add("EndCall " + callId); }
            public void GetActiveCallStatus() { }
            public void RejectCall(string callId) { done.Add("RejectCall " + callId); }
            public void ResumeHeldCall(string callId) { done.Add("ResumeHeldCall " + callId); }
            public void SetCallOnHold(string callId) { done.Add("SetCallOnHold " + callId); }
            public void SetMicrophoneMute(string callId, bool muted) { done.Add("Mute " + callId + " " + muted); }
            public void SetPhoneKeyNumber(string callId, char key) { done.Add("Key " + key); }
            public void UpdatePresence(bool inActiveCall) { }
            public void UpdatePresenceBasedOnSoftphoneAvailability() { }
            public void UpdatePresenceForIdleBusy(bool idleBusy) { }
            public void Dispose() { }
        }
    }
}
