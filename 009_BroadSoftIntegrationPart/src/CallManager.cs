/*
 * Bridges a telephony device such as a headset and a softphone. FromHeadset handlers turn button
 * and hook events into softphone commands, and FromSoftphone handlers turn call events into device
 * output: ringer, caller ID, hold indicator, hook state and mute. Every call is tracked in one
 * shared Calls collection. A call's state moves to a pending value when a command is sent and
 * settles when the softphone confirms it. Device output is driven mainly while this manager holds
 * the device lock, which is taken when a call starts or a device is attached and released when the
 * last call ends. Most handlers serialize on thisLock and log exceptions instead of throwing, and
 * two one-shot timers defer a hook change and clear a hold flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FenlarioTelephonyApi;
using BroadSoftIntegration_Part;
using SoftphoneIntegrationPartInterface;
using System.Runtime.Remoting.Contexts;

namespace BroadSoftIntegration_Part
{
    [Synchronization]
    public class CallManager : ICallManager, IDisposable
    {
        /// <summary>
        /// One-shot timer armed for 200 ms by an on-hook press that leaves ringing or locally held
        /// calls alive while a call was in progress; when it fires it clears recentCallsHold.
        /// </summary>
        private readonly Timer noFrontmostApplicationFoundTimer;
        /// <summary>
        /// One-shot timer armed for 400 ms when the last active call is held, or ends after such an
        /// on-hook press; an outgoing call, an in-progress event or a hook-switch press disarms it
        /// before it can set the hook state to false.
        /// </summary>
        private readonly Timer delayTimer;
        private bool disposed;
        /// <summary>
        /// Last mute state, toggled by the device button or set by the softphone; reapplied to a
        /// newly attached device while calls are active.
        /// </summary>
        private bool micMuted;
        /// <summary>
        /// Number used by redial: set from the dialed key buffer and from the caller ID of outgoing
        /// calls; null until one of those happens.
        /// </summary>
        private string recentLocalCallsNumber;
        private bool keyTonesLocalCaching;
        /// <summary>
        /// Keypad digits typed on the device, appended on key release, trimmed by the clear key and
        /// emptied by flash, on-hook, device removal or a call going in progress.
        /// </summary>
        private string keyBuffer = String.Empty;
        private bool deviceIdleBusy;
        private bool lineBusy;
        /// <summary>
        /// Set when an on-hook press keeps ringing or locally held calls alive; while set, a call
        /// ending with no active call left defers the hook change by 400 ms instead of applying it
        /// at once.
        /// </summary>
        private bool recentCallsHold;
        private readonly ICalls calls;
        private ITelephonyDevice telephonyDevice;
        private ISoftphone softphone;
        /// <summary>
        /// Serializes the handlers that read and change calls and the device; the hook-switch and
        /// keypad handlers run without it.
        /// </summary>
        private readonly object thisLock = new object();

        public CallManager()
        {          
            micMuted = false;            
            // Both timers start disarmed (due time Infinite) and are later armed with Change for a
            // single firing, because the period stays Infinite.
            delayTimer = new Timer(DelayTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
            noFrontmostApplicationFoundTimer = new Timer(NoFrontmostApplicationFoundTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
            calls = new Calls();
        }

        /// <summary>
        /// Runs on a thread-pool thread 200 ms after an on-hook press armed it; disarms itself and
        /// drops recentCallsHold, so later call endings change the hook state immediately.
        /// </summary>
        private void NoFrontmostApplicationFoundTimerElapsed(object timerState)
        {
            noFrontmostApplicationFoundTimer.Change(Timeout.Infinite, Timeout.Infinite);
            recentCallsHold = false;
            Log.Write("Connot find any associated applications with the call");
        }

        /// <summary>
        /// Runs on a thread-pool thread 400 ms after being armed; applies the deferred hook state
        /// false only if the device is still locked at that moment.
        /// </summary>
        private void DelayTimerElapsed(object timerState)
        {
            delayTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (telephonyDevice != null)
            {
                if (telephonyDevice.IsLocked)
                {
                    Log.Write("Setting Headset to off-hook state after short delay");
                    telephonyDevice.SetHookState(false);
                }
                else
                {
                    Log.Write("telephonyDevice is not locked");
                }
            }
        }

        /// <summary>
        /// State changes on these calls should go through SetCallState so the held-call list stays
        /// in step.
        /// </summary>
        public ICalls Calls
        {
            get { return calls; }
        }

        /// <summary>
        /// Attaching a different device (the same instance is ignored) makes it mirror the current
        /// calls. With active or locally held calls it is locked, set to hook state true, muted if
        /// needed and given the hold indicator. With only held calls the hook state drops back to
        /// false. With neither but a call ringing, it is locked and rings with caller ID. Clearing
        /// the device empties the key buffer.
        /// </summary>
        public ITelephonyDevice Headset
        {
            set
            {
                if (!Equals(telephonyDevice, value))
                {
                    telephonyDevice = value;
                    keyTonesLocalCaching = false;
                    if (telephonyDevice != null)
                    {
                        bool anyOnLocalHoldCalls = calls.Any(CallState.OnLocalHold);
                        bool anyActiveCalls = Any();
                        if (anyActiveCalls || anyOnLocalHoldCalls)
                        {
                            if (telephonyDevice.Lock())
                            {
                                telephonyDevice.SetHookState(true);
                                if (softphone != null && micMuted)
                                {
                                    telephonyDevice.SetMicrophoneMuted(true);
                                }
                                // Without device hold support, held calls already count in Any(),
                                // so the hook state stays true for them.
                                if (telephonyDevice.IsCallOnHoldSupported)
                                {
                                    if (anyOnLocalHoldCalls)
                                    {
                                        telephonyDevice.SetCallOnHold(true);
                                        if (!anyActiveCalls)
                                        {
                                            telephonyDevice.SetHookState(false);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            ICall incomingCall = calls.FindCall(CallState.IncomingRing);
                            if (incomingCall != null && telephonyDevice.Lock())
                            {
                                telephonyDevice.SetRinger(true);
                                // Calls stored while another call was ringing, or on a device
                                // without caller ID, carry an empty caller ID, which this check
                                // skips.
                                if (telephonyDevice.IsCallerIdSupported && incomingCall.CallerId != String.Empty)
                                {
                                    telephonyDevice.SetCallerId(incomingCall.CallerId);
                                }
                            }
                        }
                    }
                    else
                    {
                        keyBuffer = String.Empty;
                    }
                    // Presence is refreshed only when both device and softphone are present and
                    // presence handling is enabled, including after a device swap.
                    if (softphone != null && telephonyDevice != null && SetPresenceEnabled)
                    {
                        softphone.UpdatePresenceBasedOnSoftphoneAvailability();
                    }
                }
            }
            get { return telephonyDevice; }
        }

        /// <summary>
        /// Last line-busy state reported through FromHeadsetLineBusyChanged.
        /// </summary>
        public bool IsDeviceBusy
        {
            get { return lineBusy; }
        }

        private void SetLineBusy(bool deviceBusy)
        {
            lineBusy = deviceBusy;
        }

        /// <summary>
        /// Last idle-busy state; while true, FromHeadsetLineBusyChanged sends no presence update.
        /// </summary>
        public bool IsDeviceIdleBusy
        {
            get { return deviceIdleBusy; }
        }

        private void SetIdleBusy(bool isDeviceIdleBusy)
        {
            deviceIdleBusy = isDeviceIdleBusy;
        }

        /// <summary>
        /// Gates presence work: the busy light, idle-busy and line-busy presence updates, and the
        /// presence refresh on device change.
        /// </summary>
        public bool SetPresenceEnabled { get; set; }

        /// <summary>
        /// Clearing the softphone ends every tracked call through FromSoftphoneSignOut, which can
        /// also release the device once none remain.
        /// </summary>
        public ISoftphone Softphone
        {
            set
            {
                softphone = value;
                if (softphone == null)
                {
                    FromSoftphoneSignOut();
                }
            }
            get { return softphone; }
        }

        /// <summary>
        /// True when a call is active or about to be: in progress, answer or resume pending, or
        /// ringing out. Held calls count only when the device cannot show hold itself. So on a
        /// hold-capable device a lone held call gives false, and the hook state can drop while the
        /// hold indicator stays on.
        /// </summary>
        private bool Any()
        {
            bool anyInProgessCalls = calls.Any(CallState.InProgress);
            bool anyInProgessPendingCalls = calls.Any(CallState.InProgressPending) ||  calls.Any(CallState.IncomingRingInProgressPending);
            bool anyOutgoingCalls = calls.Any(CallState.OutgoingRing);
            bool anyOnHoldCalls = calls.Any(CallState.OnLocalHold);

            if (telephonyDevice != null && telephonyDevice.IsCallOnHoldSupported)
            {
                return anyInProgessCalls || anyInProgessPendingCalls || anyOutgoingCalls;
            }
            return anyInProgessCalls || anyInProgessPendingCalls || anyOutgoingCalls || anyOnHoldCalls;
        }

        /// <summary>
        /// Copies the buffer but leaves out each character that directly follows a '+'. For example
        /// '12+34' gives '12+4'. An empty buffer gives an empty string.
        /// </summary>
        private string GetKeyNumberBuffer()
        {
            if (keyBuffer.Length > 0)
            {
                string keyBufferWithoutDoubles = string.Empty;
                bool previousIsPlus = false;
                foreach (char c in keyBuffer)
                {
                    if (!previousIsPlus)
                    {
                        keyBufferWithoutDoubles += c;
                    }
                    previousIsPlus = c == '+';
                }
                return keyBufferWithoutDoubles;
            }
            return string.Empty;
        }

        /// <summary>
        /// Changes the light only when presence is enabled, the device supports a busy light and
        /// the state differs. If the device lock is already held, it writes directly. Otherwise it
        /// locks just for the write and unlocks again, so a lock held for a call is never released
        /// here. If Lock fails, nothing changes.
        /// </summary>
        public void SetBusyLight(bool state)
        {            
            try
            {
                lock (thisLock)
                {
                    Log.Write((String.Format("Setting Busy light of Device to {0}", state)));
                    if (telephonyDevice != null && SetPresenceEnabled && telephonyDevice.IsSetBusylightSupported)
                    {
                        if (telephonyDevice.IsBusylightOn != state)
                        {
                            if (telephonyDevice.IsLocked)
                            {
                                telephonyDevice.SetBusylightState(state);
                            }
                            else if (telephonyDevice.Lock())
                            {
                                telephonyDevice.SetBusylightState(state);
                                telephonyDevice.Unlock();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error setting busy light state", e);
            }
        }

        /// <summary>
        /// Reads the device's stored phone number in slot 0 and dials it in the focused softphone;
        /// a null or empty number does nothing.
        /// </summary>
        public void FromHeadsetFireAlarm()
        {
            string number = string.Empty;
            try
            {
                Log.Write("Fire Alarm pressed");

                if (telephonyDevice != null && softphone != null)
                {
                    lock (thisLock)
                    {
                        number = telephonyDevice.GetPhoneNumber(0);
                        if (!String.IsNullOrEmpty(number))
                        {
                            softphone.BringInFocus();
                            softphone.Dial(number);
                        }
                    }
                }
                
            }
            catch (Exception e)
            {
                Log.Write("Fire Alarm pressed", e);
            }
        }

        /// <summary>
        /// Flash swaps calls. First the call in progress, or its whole conference, is asked to
        /// hold. Then a ringing call is answered, or else the first locally held call (or its
        /// conference) is resumed. heldCall is looked up before the hold request, and the held list
        /// only contains OnLocalHold calls, so the call just sent to OnHoldPending is never resumed
        /// by the same press.
        /// </summary>
        public void FromHeadsetFlash()
        {
            try
            {
                if (softphone == null)
                {
                    return;
                }
                Log.Write("Flash pressed");
                lock (thisLock)
                {
                    keyBuffer = string.Empty;

                    ICall inProgressCall = calls.FindCall(CallState.InProgress);
                    ICall incomingCall = calls.FindCall(CallState.IncomingRing);
                    ICall heldCall = calls.GetNextOnHoldCall();

                    Log.Write(String.Format("Flash pressed: InProgress: {0}, incomingCall: {1}, heldCall: {2}", inProgressCall, incomingCall, heldCall));

                    if (inProgressCall != null)
                    {
                        // A call held by the far end is left alone, so flash then only answers or
                        // resumes.
                        if (!inProgressCall.OnRemotehold)
                        {
                            if (string.IsNullOrEmpty(inProgressCall.ConferenceId))
                            {
                                Log.Write(String.Format("Putting Call {0} on hold", inProgressCall.CallId));
                                softphone.SetCallOnHold(inProgressCall.CallId);
                                // Direct assignment is enough here: neither the old state nor
                                // OnHoldPending is OnLocalHold, so the held list needs no update.
                                // FromSoftphoneCallOnHold later moves the call to OnLocalHold.
                                inProgressCall.CallState = CallState.OnHoldPending;
                            }
                            else
                            {
                                // Every leg sharing the conference ID is held, including the one
                                // that was found.
                                List<ICall> conferenceCall = calls.GetConferenceCalls(inProgressCall.ConferenceId);

                                foreach (var call in conferenceCall)
                                {
                                    Log.Write(String.Format("Putting Call {0} on hold", call.CallId));
                                    softphone.SetCallOnHold(call.CallId);
                                    call.CallState = CallState.OnHoldPending;
                                }
                            }
                        }
                    }

                    if (incomingCall != null)
                    {
                        Log.Write(String.Format("Accepting Call {0}", incomingCall.CallId));
                        softphone.AcceptCall(incomingCall.CallId);
                        incomingCall.CallState = CallState.IncomingRingInProgressPending;
                        // Returning here means answering a ring never also takes a call off hold
                        // in the same press.
                        return;
                    }


                    if (heldCall != null)
                    {
                        Log.Write("Getting next held call");
                        if (string.IsNullOrEmpty(heldCall.ConferenceId))
                        {
                            softphone.ResumeHeldCall(heldCall.CallId);
                            // SetCallState is used because the old state is OnLocalHold, and this
                            // removes the call from the held list.
                            calls.SetCallState(heldCall.CallId, CallState.InProgressPending);
                        }
                        else
                        {
                            List<ICall> conferenceCall = calls.GetConferenceCalls(heldCall.ConferenceId);

                            foreach (var call in conferenceCall)
                            {
                                softphone.ResumeHeldCall(call.CallId);
                                calls.SetCallState(call.CallId, CallState.InProgressPending);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Flash pressed", e);
            }
        }

        public void FromHeadsetHookSwitch(bool offHook)
        {
            try
            {
                if (softphone == null)
                {
                    return;
                }
                Log.Write("Hook switch: " + offHook);
                // Any deferred hook change from the delay timer is cancelled, since the hook has
                // now been set from the device.
                delayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (offHook)
                {
                    recentCallsHold = false;
                    ICall activeIncomingCall = calls.FindCall(CallState.IncomingRing);
                    // if incoming call -> answer that call
                    if (activeIncomingCall != null)
                    {
                        softphone.AcceptCall(activeIncomingCall.CallId);
                        calls.SetCallState(activeIncomingCall.CallId, CallState.IncomingRingInProgressPending);
                    }
                    else
                    {
                        // The lock is taken and released at once only to check that the device can
                        // be claimed; if it cannot, nothing is dialed.
                        if (!telephonyDevice.IsLocked)
                        {
                            if (!telephonyDevice.Lock())
                            {
                                return;
                            }
                            telephonyDevice.Unlock(); 
                        }
                        softphone.BringInFocus();
                        Log.Write("Currentkeybuffer - " + keyBuffer);
                        if (keyBuffer != String.Empty)
                        {
                            // The cleaned buffer is stored back, kept for redial and dialed.
                            keyBuffer = GetKeyNumberBuffer();
                            recentLocalCallsNumber  = keyBuffer;
                            softphone.Dial(keyBuffer);
                        }
                    }
                }

                else
                {
                    bool anyInProgessCalls = calls.Any(CallState.InProgress);
                    Log.Write(String.Format("anyInProgessCalls: {0}", anyInProgessCalls));

                    // While any call rings, on-hook ends nothing at all, so the ringing call and
                    // the active one both stay.
                    if (calls.Any(CallState.IncomingRing))
                    {
                        Log.Write("Not ending call due to incoming call pending");
                        return;
                    }

                    // end all outgoing and inprogress, dont hang up incoming call without ringer           
                    keyBuffer = String.Empty;
                    // Each ended call is marked FinishPending so a late in-progress event for it
                    // is ignored. SetCallState here changes only the state field, since neither
                    // the old nor the new state is OnLocalHold, so this step does not alter
                    // AllCalls itself.
                    foreach (ICall call in calls.AllCalls)
                    {
                        Log.Write(String.Format("Checking call callerId {0} state {1}", call.CallerId, call.CallState));

                        if (call.CallState != CallState.IncomingRing && call.CallState != CallState.OnLocalHold)
                        {
                            softphone.EndCall(call.CallId);
                            calls.SetCallState(call.CallId, CallState.FinishPending);
                        }
                        else
                        {
                            // A ringing or held call survives while a call was in progress:
                            // recentCallsHold defers the coming hook change, and the 200 ms timer
                            // clears the flag again.
                            if (anyInProgessCalls)
                            {
                                Log.Write("Attempting to get focus");
                                recentCallsHold = true;
                                noFrontmostApplicationFoundTimer.Change(200, Timeout.Infinite);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing hook switch", e);
            }
        }

        /// <summary>
        /// The flag is stored even without a softphone or with presence disabled, so
        /// FromHeadsetLineBusyChanged can read it later.
        /// </summary>
        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            try
            {
                Log.Write(string.Format("SetDeviceIdleBusy - {0}", idleBusy));
                SetIdleBusy(idleBusy);
                if (softphone == null)
                {
                    return;
                }
                if (!SetPresenceEnabled)
                {
                    return;
                }
                lock (thisLock)
                {
                    {
                        softphone.UpdatePresenceForIdleBusy(idleBusy);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error updating Device Idle Busy Status", e);
            }            
        }

        /// <summary>
        /// The state is stored first for IsDeviceBusy. A busy report needs presence enabled, but a
        /// not-busy report is forwarded even when presence is disabled. While the device reports
        /// idle-busy, no line-busy update reaches the softphone.
        /// </summary>
        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            try
            {
                Log.Write(String.Format("SetDeviceBusy - {0}", lineBusy));
                SetLineBusy(lineBusy);
                if (softphone == null)
                {
                    return;
                }
                if (lineBusy && !SetPresenceEnabled)
                {
                    return;
                }
                if(IsDeviceIdleBusy)
                {
                    return;
                }
                lock (thisLock)
                {
                    {
                          softphone.UpdatePresence(lineBusy);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error updating Device Busy Status", e);
            }
        }

        /// <summary>
        /// Toggles the remembered mute state and sends it to the softphone, but only while the
        /// device is locked.
        /// </summary>
        public void FromHeadsetMicrophoneMute()
        {
            try
            {
                Log.Write("Microphone  mute");
                {
                    if (softphone == null)
                    {
                        return;
                    }
                    if (!telephonyDevice.IsLocked)
                    {
                        return;
                    }
                    lock (thisLock)
                    {
                        {
                            micMuted = !micMuted;                    
                            softphone.SetMicrophoneMute(micMuted);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Microphone  mute", e);
            }
        }

        /// <summary>
        /// Acts on key release only and drops the last typed character: '123' becomes '12'. An
        /// empty buffer stays empty.
        /// </summary>
        public void FromHeadsetPhoneKeyClear(bool keyPressed)
        {
            try
            {
                Log.Write("Key press clear:" + keyPressed);
                {
                    if (!keyPressed && keyBuffer.Length > 0)
                    {
                        string tempBuffer = string.Empty;
                        for (int i = 0; i < keyBuffer.Length - 1; i++)
                        {
                            tempBuffer += keyBuffer[i];
                        }
                        keyBuffer = tempBuffer;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing key press", e);
            }
        }

        /// <summary>
        /// Only the release adds the character, so each press adds it exactly once.
        /// </summary>
        public void FromHeadsetPhoneKeyNumber(char key, bool keyPressed)
        {
            try
            {
                Log.Write("Key press for:" + key + "  pressed:" + keyPressed);
                {
                    if (!keyPressed)
                    {
                        keyBuffer += key;
                        Log.Write("keyBuffer:" + keyBuffer);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("FromHeadsetPhoneKeyNumber", e);
            }
        }

        /// <summary>
        /// Dials the last number from the key buffer or an outgoing call after checking that the
        /// device can be claimed; the lock is not kept.
        /// </summary>
        public void FromHeadsetRedial()
        {
            try
            {
                Log.Write(String.Format("Redial queried returned: {0}", recentLocalCallsNumber));
                if (softphone == null)
                {
                    return;
                }
                lock (thisLock)
                {
                    {
                        if (!telephonyDevice.IsLocked)
                        {
                            if (!telephonyDevice.Lock())
                            {
                                return;
                            }
                            telephonyDevice.Unlock();
                        }
                        softphone.Dial(recentLocalCallsNumber);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing redial button press", e);
            }
        }

        /// <summary>
        /// With a ringing call and the device locked, the ringing call is rejected; otherwise the
        /// button ends every locally held call instead.
        /// </summary>
        public void FromHeadsetRejectCall()
        {
            try
            {
                Log.Write("Reject call");
                {
                    if (softphone == null)
                    {
                        return;
                    }

                    lock (thisLock)
                    {
                        ICall incomingCall = calls.FindCall(CallState.IncomingRing);
                        if (incomingCall != null && Headset.IsLocked)
                        {
                            softphone.RejectCall(incomingCall.CallId);
                        }
                        else
                        {
                            foreach (ICall call in calls.AllCalls.Where(c => c.CallState == CallState.OnLocalHold))
                            {
                                softphone.EndCall(call.CallId);
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                Log.Write("Reject call", e);
            }
        }

        /// <summary>
        /// Removes the call and, if this manager holds the device lock, re-syncs the device. With
        /// held calls left, the hold indicator is on and the hook state follows Any(). Otherwise
        /// the next ringing call rings again if the ended call was ringing. If not, the hook state
        /// is set from the remaining active calls, deferred 400 ms after an on-hook hold, and the
        /// hold indicator turns off. The last call ending unmutes and unlocks the device. Unknown
        /// IDs are logged and ignored.
        /// </summary>
        public void FromSoftphoneCallEnded(string callId)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone end call event fired on callId: {0}, hookSwitchState: {1}", callId, telephonyDevice != null && telephonyDevice.IsMicrophoneMuted));
                    bool wasIncomingCall = false;
                    ICall call = calls.FindCall(callId);
                    if (call == null)
                    {
                        Log.Write(string.Format("Softphone attempted to end call callId: {0} but callId not found.", callId));
                        return;
                    }

                    switch (call.CallState)
                    {
                        case CallState.IncomingRing:
                        case CallState.IncomingRingInProgressPending:
                            {
                                // wasIncomingCall is set only when the device is locked, the same
                                // condition the re-ring step below depends on.
                                if (telephonyDevice != null && telephonyDevice.IsLocked)
                                {
                                    wasIncomingCall = true;
                                    telephonyDevice.SetRinger(false);
                                }
                                break;
                            }
                    }

                    calls.EndCall(callId);
                    Log.Write(String.Format("Calls remaining: {0}", calls.NumberOfCalls));

                    if (telephonyDevice != null && telephonyDevice.IsLocked)
                    {
                        // Held calls remain, so the hold indicator stays on. Example: one active
                        // and one held call, and the active one ends; on a hold-capable device
                        // Any() gives false, so the hook state becomes false while hold is shown.
                        if (calls.GetNextOnHoldCall() != null)
                        {
                            Headset.SetCallOnHold(true);

                            Headset.SetHookState(Any());
                        }
                        else
                        {
                            ICall incomingCall = null;
                            // Only a ring that just ended hands the ringer to the next ringing
                            // call; ending an active call while another rings leaves the ringer as
                            // it was.
                            if (wasIncomingCall)
                            {
                                incomingCall = calls.FindCall(CallState.IncomingRing);
                            }

                            if (incomingCall != null)
                            {
                                telephonyDevice.SetRinger(true);
                                if (telephonyDevice.IsCallerIdSupported)
                                {
                                    if (!string.IsNullOrEmpty(incomingCall.CallerId))
                                    {
                                        telephonyDevice.SetCallerId(incomingCall.CallerId);
                                    }
                                }
                            }
                            else
                            {
                                if (Any())
                                {
                                    telephonyDevice.SetHookState(true);
                                }
                                else if (recentCallsHold)
                                {
                                    Log.Write("Delaying going on hook by 400 ms to avoid losing hold on call");
                                    delayTimer.Change(400, Timeout.Infinite);
                                }
                                else
                                {
                                    telephonyDevice.SetHookState(false);
                                }
                            }
                            telephonyDevice.SetCallOnHold(false);
                        }


                        // With no calls left, mute is cleared and the device lock taken at call
                        // start is released.
                        if (calls.NumberOfCalls == 0)
                        {
                            telephonyDevice.SetMicrophoneMuted(false);
                            telephonyDevice.Unlock();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing call ended event", e);
            }
        }

        /// <summary>
        /// Confirms a call as active. A call waiting for hold or end confirmation ignores the
        /// event. Otherwise any deferred hook change is cancelled and the call becomes InProgress.
        /// A locked device then goes to hook state true, its hold indicator matches the held calls,
        /// and the key buffer is cleared. A ringer started for this call is stopped, then restarted
        /// if another call is still ringing.
        /// </summary>
        public void FromSoftphoneCallInProgress(string callId)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write("Softphone set call in progress event fired on callId - " + callId);
                    bool wasIncomingCall = false;
                    ICall call = calls.FindCall(callId);
                    if (call == null)
                    {
                        Log.Write(string.Format("Softphone attempted to inprogress callId: {0} but callId not found.", callId));
                        return;
                    }

                    // The remote-hold mark is cleared even when the event is then ignored below.
                    if (call.OnRemotehold)
                    {
                        call.OnRemotehold = false;
                    }

                    if (call.CallState == CallState.OnHoldPending || call.CallState == CallState.FinishPending)
                    {
                        Log.Write(String.Format("Ignoring Callin progress for callid :{0}, current state: {1}", callId, call.CallState));
                        return;
                    }

                    delayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    if (call.CallState == CallState.IncomingRingInProgressPending || call.CallState == CallState.IncomingRing)
                    {
                        wasIncomingCall = true;
                    }

                    calls.SetCallState(call.CallId, CallState.InProgress);

                    if (telephonyDevice != null && telephonyDevice.IsLocked)
                    {
                        telephonyDevice.SetHookState(true);
                        // Example: answering a second call while the first is on local hold keeps
                        // the hold indicator on.
                        telephonyDevice.SetCallOnHold(calls.Any(CallState.OnLocalHold));
                        keyBuffer = String.Empty;
                        if (wasIncomingCall)
                        {
                            telephonyDevice.SetRinger(false);
                        }
                        ICall incomingCall = calls.FindCall(CallState.IncomingRing);
                        if (incomingCall != null)
                        {
                            telephonyDevice.SetRinger(true);
                            if (telephonyDevice.IsCallerIdSupported)
                            {
                                if (!string.IsNullOrEmpty(incomingCall.CallerId))
                                { 
                                    telephonyDevice.SetCallerId(incomingCall.CallerId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing call in progress event", e);
            }
        }

        public void FromSoftphoneCallOnHold(string callId)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone on hold event fired for callId: {0}", callId));

                    // Without hold support only a pending hold is completed; repeated hold events
                    // for an already held call are ignored.
                    if (telephonyDevice == null || !telephonyDevice.IsCallOnHoldSupported)
                    {
                        ICall heldCall = calls.FindCall(callId);
                        if (heldCall != null && heldCall.CallState == CallState.OnHoldPending)
                        {
                            calls.SetCallState(heldCall.CallId, CallState.OnLocalHold);
                        }
                        return;
                    }
                 
                    // On a hold-capable device, any tracked call not yet held moves to OnLocalHold
                    // and the hold indicator is set; a repeated event for a held call returns
                    // early.
                    ICall call = calls.FindCall(callId);
                    if (call == null || call.CallState == CallState.OnLocalHold)
                    {
                        return;
                    }
                    
                    bool wasIncomingCall = call.CallState == CallState.IncomingRing;
                    telephonyDevice.SetCallOnHold(true);
                    calls.SetCallState(call.CallId, CallState.OnLocalHold);
                
                    // When nothing is ringing, the hook state stays true if other calls are
                    // active. Otherwise hook state false is deferred 400 ms, so a new call, answer
                    // or hook press within that time cancels it.
                    if (!calls.Any(CallState.IncomingRing))
                    {
                        if (Any())
                        {
                            telephonyDevice.SetHookState(true);
                        }
                        else
                        {
                            delayTimer.Change(400, Timeout.Infinite);
                        }
                    }

                    // A ringing call put straight on hold stops the ringer.
                    if (wasIncomingCall)
                    {
                        telephonyDevice.SetRinger(false);
                    }
                    //if phone was on hook because call was on hold need to griddial number.
                    if (keyTonesLocalCaching && !calls.Any(CallState.OnHoldPending))
                    {
                        // Dials only once every pending hold is confirmed, and records the number
                        // for redial.
                        keyTonesLocalCaching = false;
                        recentLocalCallsNumber = keyBuffer;
                        softphone.Dial(keyBuffer);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing on hold event. Message:" + e.Message);
            }
        }

        /// <summary>
        /// Only a call on local hold returns to InProgress, through SetCallState so it leaves the
        /// held list. The device then gets hook state true, and loses the hold indicator once no
        /// held calls remain. Calls in other states ignore the event.
        /// </summary>
        public void FromSoftphoneCallResumed(string callId)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone resume hold event fired on callId: {0}", callId));
                    ICall call = calls.FindCall(callId);
                    if (call == null)
                    {
                        Log.Write("Softphone attempted to resume held call but call not found");
                        return;
                    }

                    if (call.CallState == CallState.OnLocalHold)
                    {
                        calls.SetCallState(call.CallId, CallState.InProgress);
                        if (telephonyDevice != null)
                        {
                            telephonyDevice.SetHookState(true);
                            if (!calls.Any(CallState.OnLocalHold))
                            {
                                telephonyDevice.SetCallOnHold(false);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing on resume hold event", e);
            }
        }

        /// <summary>
        /// Registers a ringing call. With no device, a known call ID or a failed device lock, the
        /// event is dropped without storing the call. Only the first ringing call starts the ringer
        /// and sets caller ID. Later ones are stored with an empty caller ID and rung when the
        /// earlier ring ends or is answered.
        /// </summary>
        public void FromSoftphoneIncomingCall(string callId, string callerId, string conferenceId = null)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone incoming ringing event fired on callId: {0}, callerId: {1}, conferenceid {2}", callId, callerId, conferenceId));

                    if (telephonyDevice == null)
                    {
                        return;
                    }

                    ICall call = calls.FindCall(callId);
                    if (call != null)
                    {
                        return;
                    }

                    if (!telephonyDevice.Lock())
                    {
                        Log.Write("Failed to lock segment connect headset");
                        return;
                    }
                    string trimmedCallerId = String.Empty;
                    if (!calls.Any(CallState.IncomingRing))
                    {
                        telephonyDevice.SetRinger(true);
                        if(telephonyDevice.IsCallerIdSupported & !string.IsNullOrEmpty(callerId))
                        {
                            int indexOfHost = callerId.IndexOf('@');

                            //  number@host             BG Number with host
                            //  tel:+number             External Call without Host
                            //  tel:+number@host        External Call with Host
                            //  extension               Extension or BG Number without Host
                            //  sip:extension@host      Extension with Host
                            int indexOfPlus = callerId.IndexOf('+');
                            int indexOfColon = callerId.IndexOf(':');

                            // Examples: 'tel:+123@host' has '+' at 4 and '@' at 8, giving '+123';
                            // 'sip:100@host' has no '+', ':' at 3 and '@' at 7, giving '100';
                            // 'tel:+123' has no '@' and is kept whole.
                            try
                            {
                                if(indexOfPlus > 0 && indexOfHost > 0 && indexOfHost > indexOfPlus)
                                {
                                    trimmedCallerId = callerId.Substring(indexOfPlus, indexOfHost - indexOfPlus);
                                }
                                else if (indexOfColon > 0 && indexOfHost > 0 && indexOfHost > indexOfColon)
                                {
                                    trimmedCallerId = callerId.Substring(indexOfColon + 1, indexOfHost - indexOfColon - 1);
                                }
                                else 
                                {
                                    trimmedCallerId = callerId;
                                }
                            }
                            catch(Exception e)
                            {
                                // Any failure while trimming falls back to the untrimmed caller
                                // ID.
                                Log.Write("Error in trimming the calledId", e);
                                trimmedCallerId = callerId;
                            }
                            telephonyDevice.SetCallerId(trimmedCallerId);
                        }
                    }

                    // The stored caller ID is the trimmed one, which the Headset setter and the
                    // re-ring paths show later.
                    calls.PlaceCall(callId, CallState.IncomingRing, CallDirection.IncomingCall, trimmedCallerId, conferenceId);
                    Log.Write(String.Format("Call placed - callId: {0}, CallerId: {1}", callId, trimmedCallerId));
                }
            }

            catch (Exception e)
            {
                Log.Write("Error processing incoming call event", e);
            }
        }

        /// <summary>
        /// Always records the softphone's mute state. It is pushed to the device only during calls
        /// on a locked device, and the Headset setter reapplies it to a device attached later.
        /// </summary>
        public void FromSoftphoneMicrophoneMute(bool mute)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone mute event fired: {0}", mute));
                    micMuted = mute;
                    if (calls.NumberOfCalls != 0 && telephonyDevice != null && telephonyDevice.IsLocked)
                    {
                        telephonyDevice.SetMicrophoneMuted(mute);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing microphone mute call", e);
            }
        }

        /// <summary>
        /// Registers a dialed call. The deferred hook change is cancelled before locking, so it
        /// cannot set hook state false under the new call. A non-empty callerId becomes the redial
        /// number, and the device goes to hook state true. With no device, a duplicate call ID or a
        /// failed lock, the call is skipped entirely.
        /// </summary>
        public void FromSoftphoneOutgoingCall(string callId, string callerId, string conferenceId = null)
        {
            try
            {
                lock (thisLock)
                {
                    Log.Write(String.Format("Softphone outgoing call event fired on callId: {0}, callerId: {1}", callId, callerId));

                    if (telephonyDevice == null)
                    {
                        return;
                    }

                    ICall call = calls.FindCall(callId);
                    if (call != null)
                    {
                        return;
                    }

                    delayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    if (!telephonyDevice.Lock())
                    {
                        return;
                    }

                    if (!string.IsNullOrEmpty(callerId))
                    {
                        recentLocalCallsNumber = callerId;  
                    }

                    calls.PlaceCall(callId, CallState.OutgoingRing, CallDirection.OutgoingCall, callerId, conferenceId);
                    Log.Write("Call placed - callId: " + callId);
                    telephonyDevice.SetHookState(true);
                }
            }
            catch (Exception e)
            {
                Log.Write("Error processing outgoing call event", e);
            }
        }

        /// <summary>
        /// Adapter so ForEach can pass each ICall to FromSoftphoneCallEnded.
        /// </summary>
        private void EndCall(ICall call)
        {
            FromSoftphoneCallEnded(call.CallId);
        }

        public void FromSoftphoneSignOut()
        {
            // ToList copies the list first, because each FromSoftphoneCallEnded removes its call
            // from AllCalls, and iterating the live list would then fail.
            calls.AllCalls.ToList().ForEach(EndCall);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only drops the references to device and softphone; a second call returns at once because
        /// of the disposed flag.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // get rid of managed resources
                telephonyDevice = null;
                softphone = null;
            }

            disposed = true;
        }
    }
}
