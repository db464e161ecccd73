/*
 * Runs the call-control jobs against one shared session, with simulated headsets at one end and a
 * simulated softphone at the other. Softphone calls must drive the headset indicators, and headset
 * buttons must drive the softphone. The session lives across the whole class and test order is not
 * fixed. Each test therefore leaves no call behind and puts back any headset it removed. The
 * static using brings WaitFor and the indicator names in from the session class.
 */
using Xunit;
using static Fenlario.Tests.Softphone.AvayaSession;

namespace Fenlario.Tests.Softphone
{
    /// <summary>The Avaya part's jobs, headset and softphone stand-ins at both ends. Each leaves no call.</summary>
    [Collection("GnpStack")]
    public class AvayaJobTests : IClassFixture<AvayaSession>
    {
        private readonly AvayaSession s;

        public AvayaJobTests(AvayaSession session)
        {
            s = session;
        }

        [Fact]
        public void ConnectsAndReportsItsState()
        {
            // Compares by value with a connected state that carries an empty message.
            Assert.Equal(new SoftphoneIntegrationPartInterface.IntegrationState(true, string.Empty), s.Part.CurrentIntegrationState);
        }

        [Fact]
        public void IncomingCallRingsTheHeadsetAndShowsTheCaller()
        {
            // The returned call id lets the test end the call from the softphone side.
            string id = s.Incoming("Alice");
            WaitFor(() => s.CallerId() == "Alice");
            s.Softphone("end " + id);
            // Ending the call from the softphone must also stop the headset ringing.
            WaitFor(() => !s.Indicator(Ring));
        }

        [Fact]
        public void WhenTheCurrentHeadsetLeavesThePartDrivesTheOtherOne()
        {
            // The removal is delivered on the part's own thread, as are the additions below.
            s.OnPartThread(() => s.Part.DeviceRemoved(s.Paths[0]));
            // The second argument selects headset 1, both for the call and for the indicator
            // checked below.
            string id = s.Incoming("Grace", 1);
            // The headset queried without an index shows no ring.
            Assert.False(s.Indicator(Ring));
            s.Softphone("end " + id);
            WaitFor(() => !s.Indicator(Ring, 1));
            // The first headset comes back and the second leaves and returns, so the part drives the first again.
            s.OnPartThread(() => s.Part.DeviceAdded(s.Paths[0]));
            s.OnPartThread(() => s.Part.DeviceRemoved(s.Paths[1]));
            s.OnPartThread(() => s.Part.DeviceAdded(s.Paths[1]));
        }

        [Fact]
        public void AHeadsetThatComesBackWhileAnotherIsCurrentAnswersForItself()
        {
            s.OnPartThread(() => s.Part.DeviceRemoved(s.Paths[0]));
            s.OnPartThread(() => s.Part.DeviceAdded(s.Paths[0]));
            s.Incoming("Heidi", 1);
            // Taken before the action and passed to WaitForLine as the point to search from, so an
            // earlier matching line does not count.
            int from = s.Lines;
            s.Press(0x26);
            s.WaitForLine("IgnoreRequest", from);
            WaitFor(() => !s.Indicator(Ring, 1));
        }

        [Fact]
        public void HookSwitchAnswersAndHangsUp()
        {
            s.Incoming("Bob");
            s.Answer();
            int from = s.Lines;
            s.HangUp();
            s.WaitForLine("TerminateRequest", from);
        }

        [Fact]
        public void RejectButtonIgnoresTheRingingCall()
        {
            s.Incoming("Carol");
            int from = s.Lines;
            s.Press(0x26);
            s.WaitForLine("IgnoreRequest", from);
            WaitFor(() => !s.Indicator(Ring));
        }

        [Fact]
        public void MuteFromHeadsetAndFromSoftphone()
        {
            s.Incoming("Dave");
            s.Answer();
            int from = s.Lines;
            s.Button(0x2F, true);
            // The headset's mute must appear both in the softphone's output and on the mute
            // indicator.
            s.WaitForLine("\"muted\":\"True\"", from);
            WaitFor(() => s.Indicator(Mute));
            // The reverse direction: unmuting from the softphone clears the indicator.
            s.Softphone("mute off");
            WaitFor(() => !s.Indicator(Mute));
            s.HangUp();
        }

        [Fact]
        public void FlashHoldsAndResumes()
        {
            s.Incoming("Erin");
            s.Answer();
            int from = s.Lines;
            s.Press(0x21);
            // The first press holds the call: the hold indicator comes on and off-hook goes off.
            // The second press resumes and reverses both.
            s.WaitForLine("\"held\":\"True\"", from);
            WaitFor(() => s.Indicator(Hold) && !s.Indicator(OffHook));
            s.Press(0x21);
            s.WaitForLine("\"held\":\"False\"", from);
            WaitFor(() => !s.Indicator(Hold) && s.Indicator(OffHook));
            s.HangUp();
        }

        [Fact]
        public void KeypadSendsDigitsAndDialsAndRedialRepeats()
        {
            s.Incoming("Frank");
            s.Answer();
            int from = s.Lines;
            s.Press(0xB4);
            s.Press(0xB2);
            // The expected line ties the two presses, in order, to the digits 4 and 2.
            s.WaitForLine("DTMF 42", from);
            s.HangUp();

            // Digits keyed with no call are dialled on going off hook.
            from = s.Lines;
            s.Press(0xB7);
            s.Press(0xB1);
            s.Button(0x20, true);
            // The digits 71, keyed with no call, are expected as the remote party once off hook.
            s.WaitForLine("\"remotePartyNumber\":\"71\"", from);
            WaitFor(() => s.Indicator(OffHook));
            s.HangUp();

            from = s.Lines;
            s.Press(0x24);
            // This press is expected to dial 71 again, the last number used.
            s.WaitForLine("\"remotePartyNumber\":\"71\"", from);
            WaitFor(() => s.Indicator(OffHook));
            s.HangUp();
        }

        [Fact]
        public void SoftphoneNotRunningIsReported()
        {
            s.StopSoftphone();
            // Polls until the state reports not connected, with this exact message.
            WaitFor(() => s.Part.CurrentIntegrationState.Equals(new SoftphoneIntegrationPartInterface.IntegrationState(false, "Make sure Avaya Equinox is running and you are logged in")));
            // Restarted and awaited so that later tests find the softphone connected.
            s.StartSoftphone();
            s.WaitForConnection();
        }
    }
}
