/*
 * Keeps a headset and a softphone in step for call handling, with a Calls list as the shared
 * record of each call's state. FromHeadset* methods turn button and hook-switch events into
 * softphone commands and mark calls with *Pending states. FromSoftphone* methods take the
 * softphone's reports, settle those states and then drive the headset's hook, ringer, hold, caller
 * ID and mute outputs. The headset is only driven while it is locked. It is locked when a call is
 * placed or arrives, or when the Headset setter finds calls to take over. It is unlocked once the
 * last call ends. Two one-shot timers hold back putting the headset on hook right after a call
 * ends or goes on hold.
 */
using Autofac;
using FenlarioTelephonyApi;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using FenlarioTelephonyApi;
using FenlarioTelephonyApi;
using System;
using System.Threading;
using System;
using Autofac;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Runtime.Remoting.Contexts;
using FenlarioTelephonyApi;

namespace AvayaOneXV3Integration 
{
    [Synchronization]
    public class CallManager : ICallManager
    {
        /// <summary>
        /// Due time for onHookTimer. FromSoftphoneCallOnHold and FromSoftphoneCallEnded use it to
        /// wait this long before SetOnHookDelayed puts the headset on hook, instead of doing it at
        /// once.
        /// </summary>
        private const int ON_HOOK_DELAY_MS = 400;
        /// <summary>
        /// How long offHookEventWindowOpen stays true after the user hangs up on an in-progress
        /// call while another call is ringing or locally held.
        /// </summary>
        private const int OFF_HOOK_EVENT_TIMEOUT_MS = 200;

        /// <summary>
        /// Taken by most entry points. SetBusyLight, FromHeadsetPhoneKeyClear and the two timer
        /// callbacks don't take it. FromHeadsetMicrophoneMute, FromHeadsetRedial and the two busy
        /// handlers run their checks before taking it.
        /// </summary>
        private readonly object lockObject = new object();
        /* Private properties */

        private ISoftphone softphone;
        /// <summary>
        /// Null while no device is attached. It is set only through the Headset property, which
        /// also hands existing calls over to the new device.
        /// </summary>
        private ITelephonyDevice headset;

        /// <summary>
        /// Created once in the constructor and never replaced, so the Calls property always returns
        /// the same list.
        /// </summary>
        private readonly ICalls calls;

        /// <summary>
        /// Toggled by the headset mute button and overwritten by softphone mute reports. It is
        /// re-applied to the headset each time a call becomes InProgress.
        /// </summary>
        private bool muted;
        /// <summary>
        /// Digits keyed on the headset while no call is in progress. They are dialed on the next
        /// off-hook. Flash, on-hook, headset removal and a call going InProgress clear them.
        /// </summary>
        private String currentPhoneKeys = "";
        /// <summary>
        /// When true, FromSoftphoneCallOnHold dials currentPhoneKeys once no call is left
        /// OnHoldPending. Assigning a new headset clears it.
        /// </summary>
        private bool redialPending;
        /// <summary>
        /// Number used by FromHeadsetRedial. It is updated by every outgoing-call report, by
        /// off-hook dialing of keyed digits and by the pending redial.
        /// </summary>
        private String redialNumber;


        private ILogger logger;       
        /// <summary>
        /// While true, FromSoftphoneCallEnded delays the on-hook through onHookTimer instead of
        /// setting it at once. This gives the user time to pick up a ringing call without the hook
        /// toggling.
        /// </summary>
        private bool offHookEventWindowOpen;
        /// <summary>
        /// One-shot timer that closes offHookEventWindowOpen after OFF_HOOK_EVENT_TIMEOUT_MS.
        /// </summary>
        private readonly Timer offHookEventWindowTimer;
        /// <summary>
        /// One-shot timer that runs SetOnHookDelayed. New calls, off-hook and in-progress reports
        /// cancel it, so a late on-hook doesn't hit a call that just started.
        /// </summary>
        private readonly Timer onHookTimer;

        /*
        * Conctructor
        */
        public CallManager()
        {
            muted = false;
            // Autofac's Resolve throws if no ILogger is registered, so the container must be set
            // up before a CallManager is created.
            logger = IocContainer.Container.Resolve<ILogger>();

            // Both timers start disarmed, with infinite due time and period. They fire only after
            // a Change call gives them a due time, and then only once.
            onHookTimer = new Timer(SetOnHookDelayed, null, Timeout.Infinite, Timeout.Infinite);            
            offHookEventWindowTimer = new Timer(OffHookEventWindowExpired, null, Timeout.Infinite, Timeout.Infinite);
            
            calls = new Calls();            
        }

        /*
        * External accessor
        */
        public ICalls Calls
        {
            get { return calls; }
        }

        /*
        * External property accessor (-- headset)
        */

        public ITelephonyDevice Headset
        {
            get
            {
                return headset;
            }

            set
            { lock (lockObject)
            {
                // Re-assigning the same device is a no-op, so the device isn't locked again and
                // its state isn't pushed twice.
                if (!Object.Equals(headset, value))
                {
                    headset = value;
                    // A redial waiting on a hold is dropped whenever the device changes.
                    redialPending = false;

                    // A newly attached headset takes over calls already running on the softphone.
                    if (headset != null)
                    {
                        /* The headset has become available. If there are any active calls on the softphone they should be transferred
                         * to the headset. 
                         */

                        ICall onHoldCall = calls.FindCall(CallState.OnLocalHold);
                        // With a hold-capable headset, held calls don't count as active here. They
                        // are shown through SetCallOnHold instead.
                        bool callsActive = AnyCallsActive();

                        if (callsActive || onHoldCall != null)
                        {
                            // If the lock can't be taken, the headset is left alone and the calls
                            // stay on the softphone only.
                            if (headset.Lock())
                            {
                                headset.SetHookState(true);
                                softphone.GetActiveCallStatus();

                                // Example: a hold-capable headset with one held call and nothing
                                // else. callsActive is false, so the headset goes off hook, shows
                                // hold, then goes back on hook, leaving only the hold indicator
                                // lit.
                                if (headset.IsCallOnHoldSupported && onHoldCall != null)
                                {
                                    headset.SetCallOnHold(true);

                                    if (!callsActive)
                                        headset.SetHookState(false);
                                }
                            }
                        }
                        else
                        {
                            // With no active or held call, only a ringing call is shown, by ringer
                            // and caller ID. A call with an empty display name rings without
                            // caller ID.
                            ICall ringingCall = calls.FindCall(CallState.IncomingRing);

                            if (ringingCall != null)
                            {
                                if (headset.Lock())
                                {
                                    headset.SetRinger(true);

                                    if (headset.IsCallerIdSupported && ringingCall.DisplayName != "")
                                        headset.SetCallerId(ringingCall.DisplayName);
                                }
                            }
                        }
                    }
                    else
                        currentPhoneKeys = "";

                    // Presence is refreshed only when both devices are present and presence
                    // updates are enabled. This also runs when the headset could not be locked.
                    if (softphone != null && headset != null && SetPresenceEnabled)
                    {
                        softphone.UpdatePresenceBasedOnSoftphoneAvailability();
                    }
                }
            }                    
            }
        }

        /// <summary>
        /// Set by FromHeadsetLineBusyChanged even when no softphone is attached.
        /// </summary>
        public bool IsDeviceBusy { get; private set;}

        /// <summary>
        /// While true, FromHeadsetLineBusyChanged stops forwarding line-busy changes to the
        /// softphone.
        /// </summary>
        public bool IsDeviceIdleBusy { get; private set; }

        /// <summary>
        /// Gates the presence updates sent to the softphone from the Headset setter and the busy
        /// handlers.
        /// </summary>
        public bool SetPresenceEnabled { get; set; }

        /*
        * External property accessor (-- softphone)
        */
        public ISoftphone Softphone
        {
            get { return softphone; }
            
            set
            {
                lock (lockObject)
                {
                    // The new value is stored before the calls are ended, so
                    // FromSoftphoneCallEnded already sees the softphone as null. ToList copies the
                    // list first, because calls.EndCall inside that method changes the collection
                    // being walked. The monitor lets the nested lock on lockObject through on the
                    // same thread.
                    softphone = value;
                    if (softphone == null)
                    {
                        // End all calls if softphone is disconnected
                        calls.AllCalls.ToList().ForEach(c => FromSoftphoneCallEnded(c.CallId));
                    }
                }
            }
        }

        /// <summary>
        /// Counts a call as active when it is InProgress, InProgressPending,
        /// IncomingRingInProgressPending or OutgoingRing. OnLocalHold counts only without a
        /// hold-capable headset. Example: a single OnLocalHold call gives false with a hold-capable
        /// headset and true otherwise. A single IncomingRing call always gives false.
        /// </summary>
        private bool AnyCallsActive()
        {
            bool inProgress = calls.FindCall(CallState.InProgress) != null;
            bool progressPending = calls.FindCall(CallState.InProgressPending) != null || calls.FindCall(CallState.IncomingRingInProgressPending) != null;
            bool outgoingRing = calls.FindCall(CallState.OutgoingRing) != null;
            bool onHold = calls.FindCall(CallState.OnLocalHold) != null;

            if (headset != null && headset.IsCallOnHoldSupported)
            {
                if (!inProgress && !progressPending && !outgoingRing)
                    return false;
            }
            else
            {
                if (!inProgress && !progressPending && !outgoingRing && !onHold)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread without lockObject. It only clears the window flag.
        /// </summary>
        private void OffHookEventWindowExpired(object state)
        {
            offHookEventWindowTimer.Change(Timeout.Infinite, Timeout.Infinite);
            offHookEventWindowOpen = false;
            logger.Write("AVAYAONEXV3: CallManager.OffHookEventWindowExpired - Off-hook event window closed");
        }

        /*
         * Timer call back used to avoid dual tone due to settling time
         */
        private void SetOnHookDelayed(object state)
        {
            // Disabling the timer
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // Runs on a timer thread without lockObject. The hook is released only if the headset
            // is still locked, so an already released device isn't touched.
            if (headset != null)
            {
                if (headset.IsLocked)
                {
                    logger.Write("AVAYAONEXV3: CallManager.SetOnHookDelayed - Setting hook switch = false delayed");
                    headset.SetHookState(false);
                }
                else
                    logger.Write("AVAYAONEXV3: CallManager.SetOnHookDelayed - SetOnHookDelayed : Device not locked!");
            }
        }

        /// <summary>
        /// Copies currentPhoneKeys but drops each character that directly follows a '+'. A dropped
        /// '+' still drops the character after it. Example: "12+3+45" gives "12++5", "++3" gives
        /// "+", and an empty buffer gives "".
        /// </summary>
        private String SpeedDialCleanup()
        {
            if (currentPhoneKeys.Length > 0)
            {
                String nextDialString = "";
                bool prevCharIsPause = false;

                foreach (Char c in currentPhoneKeys)
                {
                    if (!prevCharIsPause)
                        nextDialString += c.ToString();

                    prevCharIsPause = (c == '+');
                }

                return nextDialString;
            }

            return "";
        }

        /// <summary>
        /// Empty; the state argument is ignored.
        /// </summary>
        public void SetBusyLight(bool state)
        {
        }
        
        /// <summary>
        /// Dials the headset's stored work number through the softphone and brings the softphone
        /// forward. Without a softphone or with no such number, nothing happens.
        /// </summary>
        public void FromHeadsetFireAlarm()
        {
            lock (lockObject)
            {
                if (softphone == null)
                    return;

                string phoneNumber = headset.GetPhoneNumber(PhoneNumberId.Work);

                if (!String.IsNullOrEmpty(phoneNumber))
                {
                    softphone.Dial(phoneNumber);
                    softphone.BringInFocus(); //RT242/RT2110
                }
            }
        }
        
        
        /// <summary>
        /// Takes the call states once, before any change. An in-progress call with nothing ringing
        /// is put on hold, and the hold finishes in FromSoftphoneCallOnHold. A ringing call is
        /// answered instead, and a held call is resumed only when nothing is in progress. Example
        /// with active call A and held call B: the flash marks A OnHoldPending. When the softphone
        /// reports A held, FromSoftphoneCallOnHold resumes the call GetNextOnHoldCall returns,
        /// which gives the swap.
        /// </summary>
        public void FromHeadsetFlash()
        {
            lock (lockObject)
            {
                ICall call = calls.FindCall(CallState.InProgress);
                ICall inComing = calls.FindCall(CallState.IncomingRing);
                ICall onHoldCall = calls.GetNextOnHoldCall();

                // Any exception from the softphone is logged and swallowed, and states already set
                // stay set.
                try
                {
                    currentPhoneKeys = "";

                    // A call held by the remote side is not put on hold again. A conference is
                    // held member by member so the whole conference moves together.
                    if (call != null && inComing == null && !call.OnRemotehold)
                    {
                        if (String.IsNullOrEmpty(call.ConferenceId))
                        {
                            softphone.SetCallOnHold(call.CallId);
                            // OnHoldPending makes a late in-progress report be ignored until the
                            // softphone confirms the hold.
                            calls.SetCallState(call.CallId, CallState.OnHoldPending);
                        }
                        else
                        {
                            //The person you are talking to are in a conference already.
                            foreach (ICall callInConference in calls.GetConferenceCalls(call.ConferenceId))
                            {
                                softphone.SetCallOnHold(callInConference.CallId);
                                calls.SetCallState(callInConference.CallId, CallState.OnHoldPending);
                            }
                        }
                    }

                    if (inComing != null)
                    {
                        //Accept the call from the topmost party regardless if there are callers onhold or not.
                        //At this point its not possible to distinguish between regular calls and consult calls
                        softphone.AcceptCall(inComing.CallId);
                            //Optimistically calls it incomingringinprogresspending (make it cindie) 
                            //as this state will indicate a consult call
                        calls.SetCallState(inComing.CallId, CallState.IncomingRingInProgressPending);

                    }
                    else if (onHoldCall != null && call == null)
                    {
                        if (String.IsNullOrEmpty(onHoldCall.ConferenceId))
                        {
                            softphone.ResumeHeldCall(onHoldCall.CallId);
                            // InProgressPending becomes InProgress when
                            // FromSoftphoneCallInProgress reports the call.
                            calls.SetCallState(onHoldCall.CallId, CallState.InProgressPending);
                        }
                        else
                        {
                            foreach (ICall callInConference in calls.GetConferenceCalls(onHoldCall.ConferenceId))
                            {
                                softphone.ResumeHeldCall(callInConference.CallId);
                                calls.SetCallState(callInConference.CallId, CallState.InProgressPending);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Write("AVAYAONEXV3: CallManager.FromHeadsetFlash - exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Off-hook answers a ringing call or dials the keyed digits. On-hook ends every call that
        /// is neither ringing nor locally held. Any delayed on-hook still pending is cancelled
        /// first, so it can't undo the new hook state.
        /// </summary>
        public void FromHeadsetHookSwitch(bool offHook)
        {
            lock (lockObject)
            {
                if (softphone == null)
                    return;

                logger.Write("AVAYAONEXV3: CallManager.FromHeadsetHookSwitch - offHook = " + offHook.ToString());

                onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

                if (offHook)
                {
                    // Any events received here belong to an off-hook event
                    offHookEventWindowOpen = false;

                    // If a call is still finishing, the accept is not sent yet. The call is still
                    // marked IncomingRingInProgressPending, and FromSoftphoneCallEnded accepts it
                    // once the finishing call is reported ended.
                    ICall ringingCall = calls.FindCall(CallState.IncomingRing);

                    if (ringingCall != null)
                    {
                        //accept ringing calls
                        if (calls.FindCall(CallState.FinishPending) == null)
                            softphone.AcceptCall(ringingCall.CallId);

                        calls.SetCallState(ringingCall.CallId, CallState.IncomingRingInProgressPending);
                    }
                    else
                    {
                        // Tries the lock as a check. If the headset can't be taken, nothing is
                        // focused or dialed. If it can, the lock is released again at once.
                        if (!headset.IsLocked)
                        {
                            if (!headset.Lock())
                                return;

                            headset.Unlock();
                        }

                        // Focus on softphone from any caller
                        softphone.BringInFocus(); //RT242/RT2110

                        // Keyed digits are cleaned, kept as the redial number and dialed. Nothing
                        // is dialed when no digits were keyed.
                        if (currentPhoneKeys != "")
                        {
                            // Make a call to the keypressed number
                            currentPhoneKeys = SpeedDialCleanup(); //5264
                            redialNumber = currentPhoneKeys;
                            softphone.Dial(currentPhoneKeys);
                        }
                    }


                }
                else
                {
                    // Read before the loop changes any state. It decides whether hanging up opens
                    // the off-hook window.
                    bool hasActiveCall = calls.FindCall(CallState.InProgress) != null;
                    logger.Write("AVAYAONEXV3: CallManager.FromHeadsetHookSwitch - Onhook hasActiveCall:" + hasActiveCall);
                    // Any stored digits, when going off hook, should be
                    // discarded.
                    currentPhoneKeys = "";

                    // Example: in-progress A and ringing B. A is ended and marked FinishPending,
                    // and B opens the window. When A's end arrives inside the window,
                    // FromSoftphoneCallEnded waits ON_HOOK_DELAY_MS before going on hook, so B can
                    // still be answered by going off hook. Each ringing or held call restarts the
                    // timer.
                    foreach (ICall currentCall in calls.AllCalls)
                    {
                        logger.Write("AVAYAONEXV3: CallManager.FromHeadsetHookSwitch - Onhook call: " + currentCall.CallId + " " + currentCall.CallState);
                        if ((currentCall.CallState != CallState.IncomingRing)
                            && (currentCall.CallState != CallState.OnLocalHold))
                            //we do not want to end a call on hold by ending the rest of the other calls
                        {
                            logger.Write("AVAYAONEXV3: CallManager.FromHeadsetHookSwitch - Onhook softphone.EndCall: " + currentCall.CallId);
                            softphone.EndCall(currentCall.CallId);
                            calls.SetCallState(currentCall.CallId, CallState.FinishPending);
                        }
                        else if (hasActiveCall)
                        {
                            // Set flag indicating off-hook event is expected
                            logger.Write("AVAYAONEXV3: CallManager.FromHeadsetHookSwitch - Onhook Opening off-hook event window");
                            offHookEventWindowOpen = true;
                            offHookEventWindowTimer.Change(OFF_HOOK_EVENT_TIMEOUT_MS, Timeout.Infinite);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The flag is always stored. It is forwarded to the softphone's presence only with a
        /// softphone attached and presence enabled.
        /// </summary>
        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            //in case of no softphone do not notify busy idle status changes.
            IsDeviceIdleBusy = idleBusy;
            if (softphone == null)
            {
                return;
            }
            if (!SetPresenceEnabled)
            {
                return;
            }
            lock (lockObject)
            {
                softphone.UpdatePresenceForIdleBusy(idleBusy);
            }
        }

        /// <summary>
        /// Example: presence disabled, lineBusy false and idle-busy off. The method still calls
        /// UpdatePresence(false), because only a busy=true change is suppressed when presence is
        /// disabled.
        /// </summary>
        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            IsDeviceBusy = lineBusy;
            if (softphone == null)
            {
                return; // No change in busy status in this case
            }

            if ( (lineBusy) && (!(SetPresenceEnabled)) )
            {
                return;
            }

            if (IsDeviceIdleBusy)
            {
                return; //registering idle busy is active no need to signal busy light of softphone
            }

            lock (lockObject)
            {
                softphone.UpdatePresence(lineBusy);
            }
        }
        
        
        /// <summary>
        /// Works only while the headset is locked, meaning it is part of a call. The mute is
        /// applied to the in-progress call, or to call id "0" when none is in progress.
        /// </summary>
        public void FromHeadsetMicrophoneMute()
        {
            logger.Write(String.Format("AVAYAONEXV3: CallManager.FromHeadsetMicrophoneMute - softphone==null:{0} headset.IsLocked={1}", softphone == null, headset.IsLocked));
            if (softphone == null)
                return;

            if (!headset.IsLocked)
                return;

            muted = !muted;

            ICall call = calls.FindCall(CallState.InProgress);
            string callId = "0";

            if (call != null)
                callId = call.CallId;

            lock (lockObject)
            {
                softphone.SetMicrophoneMute(callId, muted);
            }
        }

        /// <summary>
        /// On key release, removes the last keyed digit. Example: "123" becomes "12", and an empty
        /// buffer stays empty.
        /// </summary>
        public void FromHeadsetPhoneKeyClear(bool keyPressed)
        {
            if (!keyPressed)
            {
                if (currentPhoneKeys.Length > 0)
                {
                    String output = "";

                    for(int i=0; i< currentPhoneKeys.Length - 1; i++)
                    {
                        output += currentPhoneKeys[i].ToString();
                    }

                    currentPhoneKeys = output;
                }
            }
        }

        /// <summary>
        /// Acts on key release. The digit is buffered, but while a call is in progress it goes
        /// straight to that call and the buffer is emptied. So the buffer only keeps digits keyed
        /// between calls, which FromHeadsetHookSwitch dials on off-hook.
        /// </summary>
        public void FromHeadsetPhoneKeyNumber(Char key, bool keyPressed)
        {
            lock (lockObject)
            {
                if (!keyPressed)
                {
                    currentPhoneKeys += key.ToString();

                    ICall call = calls.FindCall(CallState.InProgress);

                    if (call != null)
                    {
                        // The call is active - send the digit if one has been pressed.
                        softphone.SetPhoneKeyNumber(call.CallId, key);
                        currentPhoneKeys = "";
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Uses the same lock check as off-hook. Redial goes ahead only if the headset can be
        /// taken, but the lock isn't kept.
        /// </summary>
        public void FromHeadsetRedial()
        {
            if (softphone == null)
                return;

            if (!headset.IsLocked)
            {
                if (!headset.Lock())
                    return;

                headset.Unlock();
            }

            lock (lockObject)
            {
                softphone.Dial(redialNumber);
            }
        }
        
        
        /// <summary>
        /// Rejects the ringing call only while the headset is locked. Otherwise, including when
        /// nothing is ringing, every locally held call is ended and marked FinishPending.
        /// </summary>
        public void FromHeadsetRejectCall()
        {
            lock (lockObject)
            {
                ICall call = calls.FindCall(CallState.IncomingRing);

                if (call != null && headset.IsLocked)
                {
                    softphone.RejectCall(call.CallId);
                }
                else
                {
                    // Check if there're onhold calls    //RT2169
                    foreach (ICall currentCall in calls.AllCalls.Where(c => c.CallState == CallState.OnLocalHold))   //RT2169
                    {                                                                                                       //RT2169
                        softphone.EndCall(currentCall.CallId);  //RT2169
                        calls.SetCallState(currentCall.CallId, CallState.FinishPending);    //RT2169
                    }                               //RT2169
                }
            }
        }

        /// <summary>
        /// Removes the call from the list and then decides what the headset shows next. A pending
        /// answer is sent first, then a pending resume, then held calls are shown. After that comes
        /// another ringing call, then an active call, then a delayed on-hook inside the off-hook
        /// window, and finally an immediate on-hook. The headset is released when no call is left.
        /// </summary>
        public void FromSoftphoneCallEnded(string callId)
        {
            lock (lockObject)
            {
                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - callId=" + callId);

                try
                {
                    bool ringingCallEnded = false;

                    ICall call = calls.FindCall(callId);

                    // Unknown ids are ignored, so a repeated end report has no effect.
                    if (call == null)
                    {
                        logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - call not found, returning");
                        return;
                    }
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - callstate: " + call.CallState);

                    switch (call.CallState)
                    {
                        case CallState.IncomingRing:
                        case CallState.IncomingRingInProgressPending:
                            {
                                // ringingCallEnded is set only when the ring was on a locked
                                // headset. Only then is another ringing call given the ringer
                                // below.
                                if (headset != null)
                                {
                                    if (headset.IsLocked)
                                    {
                                        ringingCallEnded = true;
                                        headset.SetRinger(false);
                                    }
                                }
                            }
                            break;

                        default:

                            break;
                    }

                    // The call must be removed first, so the lookups and AnyCallsActive below
                    // don't see it.
                    calls.EndCall(callId);

                    if (headset != null)
                    {
                        if (headset.IsLocked)
                        {
                            logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset:" + headset.Name);
                            ICall incomingRingingCall = calls.FindCall(CallState.IncomingRingInProgressPending);
                            ICall inProgressCall = calls.FindCall(CallState.InProgressPending);
                            logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - incomingRingInProgressPendingcall:" + incomingRingingCall + " inProgressPendingcall:" + inProgressCall + " ");
                            // A call answered while another was finishing never got its
                            // AcceptCall, because FromHeadsetHookSwitch held it back. It is sent
                            // now.
                            if (incomingRingingCall != null)
                            //make all incomingringinprogresspendings into acceptcalls (they did not happen because someone else ended!
                            {
                                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - softphone.AcceptCall: " + incomingRingingCall.CallId);
                                softphone.AcceptCall(incomingRingingCall.CallId);
                            }
                            else if (inProgressCall != null)
                            //resume all onhold calls, this happens when you end a call before resuming the callonhold
                            {
                                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - softphone.ResumeHeldCall: " + inProgressCall.CallId);
                                softphone.ResumeHeldCall(inProgressCall.CallId);
                            }
                            else if (calls.GetNextOnHoldCall() != null)
                            {
                                // With held calls left, the hold indicator goes on and the hook
                                // follows AnyCallsActive. For a hold-capable headset holding
                                // nothing else, that means on hook.
                                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.setcallonhold(true) anycallsactive:" + AnyCallsActive());
                                headset.SetCallOnHold(true);
                                headset.SetHookState(AnyCallsActive());
                            }
                            else
                            {
                                ICall inComingRingCall = null;

                                if (ringingCallEnded)
                                    inComingRingCall = calls.FindCall(CallState.IncomingRing);

                                if (inComingRingCall != null)
                                {
                                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.setringer(true)");
                                    headset.SetRinger(true);
                                    if (headset.IsCallerIdSupported && !String.IsNullOrEmpty(inComingRingCall.DisplayName))
                                    {
                                        logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.setcallerid" + inComingRingCall.DisplayName);
                                        headset.SetCallerId(inComingRingCall.DisplayName);
                                    }
                                }
                                else if (AnyCallsActive())
                                {
                                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.sethookstate(true)");
                                    headset.SetHookState(true);
                                }
                                else if (offHookEventWindowOpen)
                                {
                                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded -Starting on-hook timer");
                                    onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);                 
                                }
                                else
                                {
                                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.sethookstate(false)");
                                    headset.SetHookState(false);
                                }

                                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - headset.setcallonhold(false)");
                                headset.SetCallOnHold(false);
                            }

                            // Once the list is empty, headset mute is cleared and the device is
                            // released. Later calls must lock it again.
                            if (calls.NumberOfCalls == 0)
                            {
                                headset.SetMicrophoneMuted(false);

                                headset.Unlock();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallEnded - exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Settles a call as InProgress and brings the headset off hook. Unknown ids are ignored.
        /// </summary>
        public void FromSoftphoneCallInProgress(string callId)
        {
            lock (lockObject)
            {
                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallInProgress - callId=" + callId);
                try
                {
                    bool ringingCallAnswered = false;

                    ICall call = calls.FindCall(callId);
                    if (call == null)
                        return;

                    if (call.OnRemotehold)
                        call.OnRemotehold = false;

                    // A call that is OnHoldPending or FinishPending is left as is, so a late
                    // in-progress report can't undo a hold or end just requested.
                    if (call.CallState == CallState.OnHoldPending || call.CallState == CallState.FinishPending)
                        return;

                    // Cancels any delayed on-hook so it doesn't drop the call that just went live.
                    onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    if (call.CallState == CallState.IncomingRingInProgressPending ||
                        call.CallState == CallState.IncomingRing)
                        ringingCallAnswered = true;

                    calls.SetCallState(call.CallId, CallState.InProgress);

                    if (headset != null)
                    {
                        if (headset.IsLocked)
                        {
                            headset.SetHookState(true);
                            // The hold indicator shows whether any other call is still locally
                            // held.
                            headset.SetCallOnHold(calls.FindCall(CallState.OnLocalHold) != null);
                            currentPhoneKeys = "";

                            if (ringingCallAnswered)
                                headset.SetRinger(false);

                            // Re-applies a mute set while no headset call was active.
                            if (muted)
                                headset.SetMicrophoneMuted(true);

                            // A second call still ringing (call waiting) keeps the ringer on, with
                            // caller ID when available.
                            ICall incomingRingCall = calls.FindCall(CallState.IncomingRing);
                            if (incomingRingCall != null)
                            {
                                headset.SetRinger(true);
                                if (headset.IsCallerIdSupported && !String.IsNullOrEmpty(incomingRingCall.DisplayName))
                                    headset.SetCallerId(incomingRingCall.DisplayName);
                            }
                        }
                    }
                }                                                    
                catch (Exception e)                                  
                {                                                    
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallInProgress - exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Settles a call as OnLocalHold. For a call put on hold by flash, it resumes the call
        /// GetNextOnHoldCall returns, except for conference members.
        /// </summary>
        public void FromSoftphoneCallOnHold(string callId)
        {
            lock (lockObject)
            {
                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallOnHold - callId=" + callId);
                try
                {
                     // Without a hold-capable headset, only the call states change and the headset
                     // isn't touched. The held call's conference id decides whether the next held
                     // call is resumed.
                     if (headset == null || (!headset.IsCallOnHoldSupported))
                     {
                         ICall heldCall = calls.FindCall(callId);
                         if (heldCall != null && heldCall.CallState == CallState.OnHoldPending)
                         {
                             ICall nextHeld = calls.GetNextOnHoldCall();
                             if (nextHeld != null && String.IsNullOrEmpty(heldCall.ConferenceId))
                             {
                                 softphone.ResumeHeldCall(nextHeld.CallId);
                                 calls.SetCallState(nextHeld.CallId, CallState.InProgressPending);
                             }
                             calls.SetCallState(heldCall.CallId, CallState.OnLocalHold);
                         }
                         return;
                     }
                    ICall call = calls.FindCall(callId);

                    if (call == null)
                    {
                        return;
                    }

                    // A repeated hold report is ignored.
                    if (call.CallState == CallState.OnLocalHold)
                    {
                        return;
                    }

                    if (call.CallState == CallState.OnHoldPending)
                    {
                        ICall calli = calls.GetNextOnHoldCall();
                        if (calli != null && String.IsNullOrEmpty(call.ConferenceId))
                        {
                            softphone.ResumeHeldCall(calli.CallId);
                            calls.SetCallState(calli.CallId, CallState.InProgressPending);

                            headset.SetHookState(true);
                            headset.SetCallOnHold(false);
                        }

                        calls.SetCallState(call.CallId, CallState.OnLocalHold);
                    }

                    // The state was read after any change above. It is only IncomingRing when a
                    // ringing call went on hold directly.
                    bool wasRinging = call.CallState == CallState.IncomingRing;

                    headset.SetCallOnHold(true);

                    calls.SetCallState(call.CallId, CallState.OnLocalHold);

                    // While something rings, the hook is left alone. Otherwise the hook stays off
                    // while calls are active, or goes on hook after ON_HOOK_DELAY_MS.
                    if (calls.FindCall(CallState.IncomingRing) == null)
                    {
                        if (AnyCallsActive())
                        {
                            headset.SetHookState(true);
                        }
                        else
                        {
                            logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallOnHold - Starting on-hook timer");
                            onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);
                        }
                    }

                    if (wasRinging)
                        headset.SetRinger(false);

                    // The redial waits until no hold is still pending, then dials the keyed digits
                    // once.
                    if (redialPending && (calls.FindCall(CallState.OnHoldPending)) == null)
                    {
                        redialPending = false;
                        redialNumber = currentPhoneKeys;
                        softphone.Dial(currentPhoneKeys);
                    }
                }
                   catch (Exception e)
                {
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneCallOnHold - exception: " + e.Message);
                } 
                }
        }

        /// <summary>
        /// Empty: a resumed call changes state only when FromSoftphoneCallInProgress reports it.
        /// </summary>
        public void FromSoftphoneCallResumed(string callId)
        {
        }

        /// <summary>
        /// Tracks a new ringing call. Without a headset, or if the headset can't be locked, the
        /// call isn't tracked at all. A repeated report for a known id is ignored.
        /// </summary>
        public void FromSoftphoneIncomingCall(string callId, string callerId, string conferenceId = null)
        {
            lock (lockObject)
            {
                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneIncomingCall - callId= " + callId);
                try
                {
                    if (headset == null)
                        return;

                    if (calls.FindCall(callId) != null)
                        return;

                    if (!headset.Lock())
                    {
                        logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneIncomingCall - Unable to lock headset");
                        return;
                    }

                    // Only the first ringing call starts the ringer and sets caller ID. Later ones
                    // ring on the headset only once FromSoftphoneCallInProgress or
                    // FromSoftphoneCallEnded picks them up.
                    if (calls.FindCall(CallState.IncomingRing) == null)
                    {
                        headset.SetRinger(true);
                        if (headset.IsCallerIdSupported)
                            headset.SetCallerId(callerId);
                    }

                    calls.PlaceCall(callId, CallState.IncomingRing, CallDirection.IncomingCall, callerId,conferenceId);

                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneIncomingCall - accepting call " + callId);
                }
                catch (Exception e)
                {
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneIncomingCall - exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The value is always stored, so it can be applied later in FromSoftphoneCallInProgress.
        /// It reaches the headset now only during a call on a locked headset.
        /// </summary>
        public void FromSoftphoneMicrophoneMute(bool mute)
        {
            lock (lockObject)
            {
                // Store mute state in case headset isn't attached
                muted = mute;

                if ((calls.NumberOfCalls > 0) && (headset != null) && (headset.IsLocked))
                {
                    headset.SetMicrophoneMuted(mute);
                }
            }
        }

        public void FromSoftphoneOutgoingCall(String callId, String calledNumber)
        {
            lock (lockObject)
            {
                logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneOutgoingCall - callId = " + callId);
                try
                {
                    // Stored before the headset checks, so redial works for numbers dialed without
                    // a headset.
                    redialNumber = calledNumber;

                    if (headset == null)
                        return;

                    if (calls.FindCall(callId) != null)
                        return;

                    // Cancels any delayed on-hook so it doesn't land on the new call.
                    onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    if (!headset.Lock())
                        return;

                    // OutgoingRing counts as active in AnyCallsActive, so the headset stays off
                    // hook until the call is answered or ended.
                    calls.PlaceCall(callId, CallState.OutgoingRing, CallDirection.OutgoingCall, calledNumber, null);

                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneOutgoingCall - placing call " + callId);

                    headset.SetHookState(true);
                }
                catch (Exception e)
                {
                    logger.Write("AVAYAONEXV3: CallManager.FromSoftphoneOutgoingCall - exception: " + e.Message);
                }
            }
        }
    }
}
