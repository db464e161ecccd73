/*
 * Runs BroadSoft's CallManager end to end against a simulated headset. The softphone side is
 * driven by calling the manager's FromSoftphone methods directly. The headset side is driven
 * through TelephonyHeadset.Hook, which reaches the manager only through the ButtonInput handler
 * wired in the constructor. The nested Softphone records each command in a shared list, and for
 * accept and end it reports back to the manager from a pool thread, so tests poll with WaitFor
 * instead of asserting right after a call. Being in the "GnpStack" collection keeps these tests
 * from running in parallel with the other tests of that collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BroadSoftIntegration_Part;
using FenlarioTelephonyApi;
using Xunit;
using static Fenlario.Tests.Softphone.AvayaSession;

namespace Fenlario.Tests.Softphone
{
    /// <summary>
    /// BroadSoft's call manager on the simulated telephony headset (opened through FenlarioTelephonyApi,
    /// its hook switch routed to the manager), with a softphone that records the commands and answers
    /// them as a softphone would, later and on another thread.
    /// </summary>
    [Collection("GnpStack")]
    public class BroadSoftCallManagerTests : System.IDisposable
    {
        /// <summary>
        /// The nested Softphone appends to this list under a lock, and the tests read it only after
        /// WaitFor has seen the manager reach its final state.
        /// </summary>
        private readonly List<string> done = new List<string>();
        private readonly TelephonyHeadset headset = new TelephonyHeadset();
        private readonly CallManager manager = new CallManager();
        private readonly ITelephonyDevice device;

        public BroadSoftCallManagerTests()
        {
            // Opens the headset described by the simulated device list, giving its first
            // collection path as the main path and the rest as the extra ones.
            device = new TelephonyDeviceFactory().CreateInstance(headset.Paths[0], headset.Paths.Skip(1).ToArray(), null);
            device.ButtonInput += (s, e) =>
            {
                // Only the hook switch is forwarded to the manager; an event that carries no value
                // counts as off-hook through GetValueOrDefault(true).
                if (e.Button == ButtonId.HookSwitch)
                    manager.FromHeadsetHookSwitch(e.Value.GetValueOrDefault(true));
            };
            manager.Headset = device;
            // The Softphone gets the manager so it can call the manager's own From methods back,
            // the way a softphone's replies would arrive.
            manager.Softphone = new Softphone(manager, done);
        }

        [Fact]
        public void IncomingCallRingsIsAnsweredAndEndedFromTheHookAndBusylightFollowsPresence()
        {
            // The wait below passes only once the headset shows "+4512345678", without the tel
            // scheme or the part after the @.
            manager.FromSoftphoneIncomingCall("1", "tel:+4512345678@pbx.example.com");
            WaitFor(() => headset.Indicator(TelephonyHeadset.Ring) && headset.CallerId() == "+4512345678");
            // Going off-hook makes the manager send AcceptCall, and its reply comes from a pool
            // thread; the wait covers both the hook indicator turning on and the ringer stopping.
            headset.Hook(true);
            WaitFor(() => headset.Indicator(TelephonyHeadset.OffHook) && !headset.Indicator(TelephonyHeadset.Ring));
            headset.Hook(false);
            WaitFor(() => !headset.Indicator(TelephonyHeadset.OffHook) && manager.Calls.NumberOfCalls == 0);
            // Exactly these two commands, in this order: no focus, dial or hold request is
            // expected on this path.
            Assert.Equal(new[] { "AcceptCall 1", "EndCall 1" }, done);
            Assert.False(device.IsLocked);

            // Presence is still disabled here, so the busylight must stay off; the check is
            // immediate because nothing should change.
            manager.SetBusyLight(true);
            Assert.False(headset.Indicator(TelephonyHeadset.Busylight));
            manager.SetPresenceEnabled = true;
            manager.SetBusyLight(true);
            WaitFor(() => headset.Indicator(TelephonyHeadset.Busylight));
            manager.SetBusyLight(false);
            WaitFor(() => !headset.Indicator(TelephonyHeadset.Busylight));
        }

        [Fact]
        public void SipCallerIdsAreTrimmedToTheExtensionOtherIdsKeptWhole()
        {
            // Each pair is the id the softphone gives and the id the headset should then show: a
            // sip URI keeps only its user part, and a plain name passes through unchanged.
            foreach (var id in new[] { new[] { "sip:200@pbx.example.com", "200" }, new[] { "Alice", "Alice" } })
            {
                manager.FromSoftphoneIncomingCall("2", id[0]);
                WaitFor(() => headset.CallerId() == id[1]);
                // Ending the call and waiting for the ringer to stop before the next round keeps
                // the reused id "2" from meeting a call still in the manager.
                manager.FromSoftphoneCallEnded("2");
                WaitFor(() => !headset.Indicator(TelephonyHeadset.Ring));
            }
        }

        public void Dispose()
        {
            // The manager goes first, then the device it drives, then the simulated headset under
            // both.
            manager.Dispose();
            device.Dispose();
            headset.Dispose();
        }

        /// <summary>
        /// Only AcceptCall and EndCall report back to the manager. Every other command is only
        /// recorded, so a test that needs hold or dial to take effect must call the manager itself.
        /// </summary>
        private class Softphone : ISoftphone
        {
            private readonly CallManager manager;
            private readonly List<string> done;
            public Softphone(CallManager manager, List<string> done) { this.manager = manager; this.done = done; }
            public void AcceptCall(string callId) { Record("AcceptCall " + callId); Task.Run(() => manager.FromSoftphoneCallInProgress(callId)); }
            public void EndCall(string callId) { Record("EndCall " + callId); Task.Run(() => manager.FromSoftphoneCallEnded(callId)); }
            public void BringInFocus() { Record("BringInFocus"); }
            public void Dial(string number) { Record("Dial " + number); }
            public void RejectCall(string callId) { Record("RejectCall " + callId); }
            public void ResumeHeldCall(string callId) { Record("ResumeHeldCall " + callId); }
            public void SetCallOnHold(string callId) { Record("SetCallOnHold " + callId); }
            public void SetMicrophoneMute(bool muted) { Record("Mute " + muted); }
            public void UpdatePresence(bool inActiveCall) { }
            public void UpdatePresenceBasedOnSoftphoneAvailability() { }
            public void UpdatePresenceForIdleBusy(bool idleBusy) { }
            /// <summary>
            /// Pool threads write this list while the test thread reads it, hence the lock.
            /// </summary>
            private void Record(string what) { lock (done) done.Add(what); }
        }
    }
}
