/*
 * Bridges a softphone reached over a named pipe to the call manager through the ISoftphone
 * interface. Connect starts a 10-second DispatcherTimer. Its Reconnect tick looks for the
 * softphone process by name and starts the pipe API. Each pipe event (connected, disconnected,
 * timeout, register, call status, mute) is handed with BeginInvoke to a thread-pool thread. A
 * connect event registers and attaches this adaptor as CallManager.Softphone; the register
 * response asks for the current calls, whose status lists are merged under a lock into six
 * phone-line slots and reported to the call manager. Disconnect and timeout events mark the
 * adaptor unconnected and restart the timer. CallManager and StatusMessageDelegate must be set
 * before Connect, since the handlers use them without null checks.
 */
namespace AvayaOneXV3Integration
{
    using AvayaOneXV3Integration.AvayaSDK;
    using Autofac;
    using Microsoft.Win32;
    using Properties;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Windows.Threading;
    using static AvayaOneXV3Integration.AvayaSDK.CallStateHelperClass;

    /// <summary>
    /// Handles Avaya One-X specifics and adapts it to the ISoftphone interface.
    /// </summary>
    public class SoftphoneAdaptor : ISoftphone, IDisposable
    {
        /// <summary>
        /// This controls how often the adaptor tries to reconnect to the softphone.
        /// </summary>
        private const int CONNECT_RETRY_INTERVAL_MS = 10000;
        /// <summary>
        /// Fixed number of phone-line slots; a call that arrives while all six are occupied is
        /// still reported to the call manager but is not stored.
        /// </summary>
        private const int MAX_PHONELINES_ALLOWED = 6;
        /// <summary>
        /// Set when Reconnect sees the process; together with isAvayaConnected it decides whether a
        /// tick only checks that the process is still alive.
        /// </summary>
        private bool softphoneProcessFound = false;
        /// <summary>
        /// True from a successful connect event until a disconnect, a timeout, a vanished process
        /// or Disconnect; while true, OnConnectionEstablishedDel does not register again.
        /// </summary>
        private bool isAvayaConnected = false;
        /// <summary>
        /// Cached top-level window handle, found lazily by BringInFocus and reset to zero when
        /// Reconnect finds no running process.
        /// </summary>
        private IntPtr hWndAvayaOneX = IntPtr.Zero;
        private DispatcherTimer connectRetryTimer;
        private bool disposed;
        /// <summary>
        /// Pipe client whose events are subscribed once in the constructor; Reconnect starts it on
        /// each tick that finds the process while not connected.
        /// </summary>
        private AvayaPipeAPI avayaApi = null;
        /// <summary>
        /// Pipe name handed to Start: a fixed prefix followed by the current Windows user name, so
        /// it differs per user.
        /// </summary>
        private string pipeName = "AvayaCSDK-" + Environment.UserName;
        /// <summary>
        /// Slot table of tracked calls, indexed in step with lineInUse; an entry stays until a
        /// status list marks that call ended, failed or ignored.
        /// </summary>
        private readonly PhoneLine[] phoneLines = new PhoneLine[MAX_PHONELINES_ALLOWED];
        /// <summary>
        /// lineInUse[i] is cleared when slot i's call reports a finished state, and the purge pass
        /// in OnCallStatusChangedDel then reports and empties that slot.
        /// </summary>
        private readonly bool[] lineInUse = new bool[MAX_PHONELINES_ALLOWED];
        /// <summary>
        /// Guards phoneLines and lineInUse, which call-status handlers on different thread-pool
        /// threads can otherwise touch at once.
        /// </summary>
        private readonly object phoneLinesLock = new object();

        /// <summary>
        /// The six handler delegates are created once in the constructor and run through
        /// BeginInvoke, so each pipe event handler returns at once while the work runs on a
        /// thread-pool thread.
        /// </summary>
        private readonly OnCallStatusDelegate onCallStatusDelegate;
        private readonly OnMuteStatusDelegate onMuteStatusDelegate;
        private readonly OnRegisterResponseDelegate onRegisterResponseDelegate;
        private readonly OnConnectedDelegate onConnectedDelegate;
        private readonly OnTimeoutDelegate onTimeoutDelegate;
        private readonly OnDisconnectedDelegate onDisconnectedDelegate;
        /// <summary>
        /// Static, so all instances share it and each constructor reassigns it.
        /// </summary>
        private static ILogger logger { get; set; }

        /// <summary>
        /// Set by the integration part before Connect; connect, disconnect and call handlers use it
        /// without a null check.
        /// </summary>
        public ICallManager CallManager { get; set; }

        /// <summary>
        /// Receives the raw CONNECTED or NOTCONNECTED constant strings, which the integration part
        /// compares against to build its state.
        /// </summary>
        public UpdateStatusMessageDelegate StatusMessageDelegate { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftphoneAdaptor" /> class.
        /// </summary>
        public SoftphoneAdaptor()
        {
            // Resolved from the shared Autofac container, so ILogger must be registered before an
            // adaptor is built.
            logger = IocContainer.Container.Resolve<ILogger>();

            // Created here but not started; Reconnect calls Start once the softphone process is
            // found.
            avayaApi = new AvayaPipeAPI();
            onConnectedDelegate = OnConnectionEstablishedDel;
            onTimeoutDelegate = OnConnectionTimeOutDel;
            onDisconnectedDelegate = OnConnectionDisconnectedDel;
            onRegisterResponseDelegate = OnRegisterResponseDel;
            onCallStatusDelegate = OnCallStatusChangedDel;
            onMuteStatusDelegate = OnMuteStatusDel;
            avayaApi.OnRegisterStatus += OnRegisterStatus;
            avayaApi.OnCallStatus += OnCallStatus;
            avayaApi.OnMuteStatus += OnMuteStatus;
            avayaApi.OnTimeout += OnTimeout;
            avayaApi.OnDisconnected += OnDisconnected;
            avayaApi.OnConnected += OnConnected;

            // Setup up our timer for attempting to reconnect to the softphone
            // periodically. It is created here, but doesn't actually start until
            // it is explicitly started - so it won't actually run immediatly after
            // construction.
            connectRetryTimer = new DispatcherTimer();
            // 10000 ms is 10 seconds; DispatcherTimer raises Tick through the dispatcher of the
            // thread that created it, so that thread needs a running dispatcher loop.
            connectRetryTimer.Interval = new TimeSpan(0, 0, 0, 0, CONNECT_RETRY_INTERVAL_MS);
            connectRetryTimer.Tick += Reconnect;
        }

        /// <summary>
        /// Reconnects this instance.
        /// </summary>
        private void Reconnect(object state, EventArgs eventArgs)
        {
            try
            {
                logger.Write(string.Format("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - started softphoneProcessFound={0}", softphoneProcessFound));

                // Once connected, a tick is only a liveness check and returns while the process
                // still exists; the timer is never stopped on connect, so this check repeats every
                // 10 seconds.
                if (softphoneProcessFound && isAvayaConnected)
                {
                    if (IsSoftphoneRunning())
                    {
                        logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - Softphone is running");
                        return;
                    }

                    logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - Softphone is NOT running");
                    // The process is gone, so clear the found and connected flags and detach from
                    // the call manager.
                    softphoneProcessFound = false;
                    isAvayaConnected = false;
                    CallManager.Softphone = null;
                    // The raw NOTCONNECTED constant is passed; the integration part recognises it
                    // and inserts the softphone name itself.
                    StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);
                    logger.Write("AVAYAONEXV3: Disconnected from AVAYAONEXV3");
                }

                // Runs whenever not connected, including straight after the block above; while the
                // process exists but no connect event has come, every tick calls Start again.
                if (IsSoftphoneRunning())
                {
                    logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - Softphone is running");

                    softphoneProcessFound = true;
                    if (avayaApi != null)
                    {
                        avayaApi.Start(pipeName);
                    }
                }
                else
                {
                    // With no process, any cached window handle is stale, so BringInFocus will
                    // search for it again.
                    hWndAvayaOneX = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                // A failing tick is logged and shown as not connected; the exception does not
                // reach the timer, which keeps running and retries on the next tick.
                StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);
                logger.Write(string.Format("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - exception : {0}", ex.Message));
                logger.Write(string.Format("AVAYAONEXV3: SoftphoneAdaptor.Reconnect - InnerInnerException: {0} ",ex.InnerException));
            }
        }

        private bool IsSoftphoneRunning()
        {
            // The setting is matched against process names, which carry no .exe extension; one or
            // more matching processes counts as running.
            var processes = Process.GetProcessesByName(Settings.Default.AvayaTitleMatch);
            if (processes.Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the line's remote-party state to one call-manager notification. Alerting reports an
        /// incoming call with the display name, and Initiating or RemoteAlerting an outgoing call
        /// with the number. Established reports the call in progress and Held on hold, while
        /// Failed, Ended or Ignored report it ended; any other state sends nothing. A null line
        /// reports the call ended.
        /// </summary>
        private void UpdateCallState(PhoneLine line, string callId)
        {
            try
            {
                if (line == null)
                {
                    CallManager.FromSoftphoneCallEnded(callId);
                    return;
                }

                AvayaPipeAPI.CallParticipant party = line.RemoteParty;
                if (party.CallState == AvayaPipeAPI.CallStates.Alerting)
                {
                    CallManager.FromSoftphoneIncomingCall(callId, party.DisplayName, null);
                }
                else if (party.CallState == AvayaPipeAPI.CallStates.Initiating || party.CallState == AvayaPipeAPI.CallStates.RemoteAlerting)
                {
                    CallManager.FromSoftphoneOutgoingCall(callId, party.Number);
                }
                else if (party.CallState == AvayaPipeAPI.CallStates.Established)
                {
                    CallManager.FromSoftphoneCallInProgress(callId);
                }
                else if (party.CallState == AvayaPipeAPI.CallStates.Held)
                {
                    CallManager.FromSoftphoneCallOnHold(callId);
                }
                else if (party.CallState == AvayaPipeAPI.CallStates.Failed || party.CallState == AvayaPipeAPI.CallStates.Ended || party.CallState == AvayaPipeAPI.CallStates.Ignored)
                {
                    CallManager.FromSoftphoneCallEnded(callId);
                }
            }
            catch (Exception ex)
            {                
                // Call-manager failures are logged and not rethrown, so the per-call loop in
                // OnCallStatusChangedDel carries on with the next call.
                logger.Write("AVAYAONEXV3: Error in processing call states from softphone." + ex.Message);
            }
        }

        /// <summary>
        /// Accept the call in ringing state.
        /// </summary>
        public void AcceptCall(string callId)
        {
            try
            {
                // As in each call-control method down to SetPhoneKeyNumber, the request goes
                // straight to the pipe API and any exception is only logged, so the caller gets no
                // failure signal.
                avayaApi.API_AnswerCall(callId);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.AcceptCall failed. Exception: " + ex.Message);                
            }
        }

        /// <summary>
        /// Dials the specified number out.
        /// </summary>
        public void Dial(string number)
        {
            try
            {
                avayaApi.API_MakeCall(number);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Dial failed. Exception: " + ex.Message);
                
            }
        }

        /// <summary>
        /// End the call.
        /// </summary>
        public void EndCall(string callId)
        {
            try
            {
                avayaApi.API_EndCall(callId);
            }            
            catch(Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.EndCall failed. Exception: " + ex.Message);               
            }
        }

        /// <summary>
        /// Rejects the specified call - typically when the call is ringing.
        /// </summary>
        public void RejectCall(string callId)
        {
            try
            {
                // Rejecting uses the pipe's ignore command; the Ignored state that follows is
                // handled as an ended call by both state mappings.
                avayaApi.API_IgnoreCall(callId);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.RejectCall failed. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Resumes a held call.
        /// </summary>
        public void ResumeHeldCall(string callId)
        {
            try
            {
                avayaApi.API_ResumeCall(callId);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.ResumeHeldCall failed. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the specified call on hold.
        /// </summary>
        public void SetCallOnHold(string callId)
        {
            try
            {
                avayaApi.API_HoldCall(callId);
            }            
            catch(Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.SetCallOnHold failed. Exception: " + ex.Message);
            }
        }

        /// <summary>            
        /// Mutes the microphone if switch is set to ON.
        /// </summary>
        public void SetMicrophoneMute(string callId, bool muted)
        {
            try
            {
                // muted true asks the pipe to mute the given call, false to unmute it.
                avayaApi.API_MuteUnMuteCall(callId, muted);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.SetMicrophoneMute failed. Exception: " + ex.Message);
            }
        }

        public void SetPhoneKeyNumber(string callId, char key)
        {
            try
            {
                // Sends the single key as a DTMF tone on the given call.
                avayaApi.API_SendDTMF(callId, key);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: Unable to send DTMF digits."+ ex.Message);
            }           
        }

        /// <summary>
        /// Not wrapped in try/catch, so a pipe failure here reaches the caller;
        /// OnRegisterResponseDel calls it on a thread-pool thread.
        /// </summary>
        public void GetActiveCallStatus()
        {
            // There are callbacks that will trigger associatd events if there are any
            // active calls.
            avayaApi.API_GetCalls();
        }

        /// <summary>
        /// Retrieves the avaya one x window handle.
        /// </summary>
        private IntPtr GetAvayaOneXWindowHandle()
        {
            // Walks the top-level windows with FindWindowEx, each time starting after the previous
            // handle. It stops at the first window whose title starts with the configured text;
            // when the walk runs out, FindWindowEx gives zero and zero is returned.
            IntPtr hWndParent = IntPtr.Zero;
            string strTitlePrefix = Settings.Default.AvayaTitleMatch;
            // The buffer and the count passed to GetWindowText are the prefix length plus one for
            // the terminator, so only the first prefix-length characters are read: with a
            // 5-character prefix "Phone", a title "Phone - Main" reads as "Phone" and matches.
            StringBuilder title = new StringBuilder(strTitlePrefix.Length + 1);
            do
            {
                // Get the next top-level window.
                hWndParent = Win32API.FindWindowEx(IntPtr.Zero, hWndParent, null, null);

                // Read window title.
                int length = Win32API.GetWindowText(hWndParent, title, strTitlePrefix.Length + 1);

                // Windows with an empty title are skipped, and the comparison uses the
                // culture-sensitive StartsWith.
                if (title.Length > 0 && title.ToString().StartsWith(strTitlePrefix))
                {
                    break;
                }
            }
            while (!hWndParent.Equals(IntPtr.Zero));
            return hWndParent;
        }

        /// <summary>
        /// Private delegate types matching the handler methods, used so BeginInvoke can run those
        /// handlers asynchronously.
        /// </summary>
        private delegate void OnCallStatusDelegate(AvayaPipeAPI.CallStatusEventArgs args);

        private delegate void OnConnectedDelegate();

        private delegate void OnDisconnectedDelegate();

        private delegate void OnMuteStatusDelegate(AvayaPipeAPI.MuteStatusEventArgs args);


        private delegate void OnRegisterResponseDelegate(AvayaPipeAPI.RegisterResponseEventArgs args);

        private delegate void OnTimeoutDelegate();

        private void OnConnected(object sender, EventArgs eventArgs)
        {           
            // BeginInvoke with no completion callback and no EndInvoke, so the handler runs
            // detached from the thread that raised the pipe event.
            onConnectedDelegate.BeginInvoke(null, null);
        }

        private void OnConnectionEstablishedDel()
        {
            // Only the first connect event while unconnected registers; a repeat while already
            // connected is ignored.
            if (avayaApi != null && !isAvayaConnected)
            {
                try
                {
                    // The connected flag, the call-manager link and the status change happen only
                    // after RegisterRequest returns; if it throws, the adaptor stays unconnected
                    // and the next timer tick starts the pipe again.
                    avayaApi.RegisterRequest();
                    isAvayaConnected = true;
                    CallManager.Softphone = this;
                    StatusMessageDelegate(SoftphoneIntegrationPart.CONNECTED);
                    logger.Write("AVAYAONEXV3: Connected to Avaya One-X V3.");
                }
                catch (Exception)
                {
                    logger.Write("AVAYAONEXV3: Failed to acquire softphone status.");
                }
            }
        }

        private void OnDisconnected(object sender, EventArgs eventArgs)
        {
            onDisconnectedDelegate.BeginInvoke(null, null);
        }

        /// <summary>
        /// On pipe disconnection, marks the adaptor unconnected, detaches it from the call manager
        /// and makes sure the retry timer is running.
        /// </summary>
        private void OnConnectionDisconnectedDel()
        {
            isAvayaConnected = false;
            StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);
            CallManager.Softphone = null;
            logger.Write("AVAYAONEXV3: Disconnected from Avaya One-X V3.");
            if (!connectRetryTimer.IsEnabled)
            {
                connectRetryTimer.Start();
            }
        }

        private void OnTimeout(object sender, EventArgs eventArgs)
        {
            onTimeoutDelegate.BeginInvoke(null, null);
        }

        /// <summary>
        /// Unlike a disconnect, a timeout leaves CallManager.Softphone set; it only clears the
        /// connected flag, shows not-connected and makes sure retries run.
        /// </summary>
        private void OnConnectionTimeOutDel()
        {
            isAvayaConnected = false;
            StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);
            if (!connectRetryTimer.IsEnabled)
            {
                connectRetryTimer.Start();
            }
        }

        private void OnMuteStatus(object sender, AvayaPipeAPI.MuteStatusEventArgs eventArgs)
        {
            onMuteStatusDelegate.BeginInvoke(eventArgs, null, null);
        }

        private void OnMuteStatusDel(AvayaPipeAPI.MuteStatusEventArgs args)
        {
            try
            {
                // A null args is ignored; only the microphone flag is forwarded, with no call id.
                if (args != null)
                {
                    CallManager.FromSoftphoneMicrophoneMute(args.IsMicrophoneMuted);
                }
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3 Failed to process mute event from AVAYA ONE-X V3."+ ex.Message);
            }
        }

        private void OnRegisterStatus(object sender, AvayaPipeAPI.RegisterResponseEventArgs eventArgs)
        {
            onRegisterResponseDelegate.BeginInvoke(eventArgs, null, null);
        }

        /// <summary>
        /// The response content is not inspected; any register response triggers a request for the
        /// current calls, whose results come back as call-status events.
        /// </summary>
        private void OnRegisterResponseDel(AvayaPipeAPI.RegisterResponseEventArgs args)
        {
            GetActiveCallStatus();
        }

        private void OnCallStatus(object sender, AvayaPipeAPI.CallStatusEventArgs eventArgs)
        {
            onCallStatusDelegate.BeginInvoke(eventArgs, null, null);
        }

        /// <summary>
        /// Merges a call list from the pipe into the six phone-line slots and reports each call to
        /// the call manager. This runs on a thread-pool thread; updates are serialised by a lock. A null
        /// args or CallList throws and is only logged.
        /// </summary>
        private void OnCallStatusChangedDel(AvayaPipeAPI.CallStatusEventArgs args)
        {           

            // The lock spans the whole merge and purge, so two call lists handled on separate
            // thread-pool threads cannot interleave their slot updates.
            lock (phoneLinesLock)
            try
            {
                // Process incomming or outgoing calls.Update our phone lines with states received from avaya pipe.
                // Call Manager uses done or establish treatment, hence reporting states accordingly.
                foreach (var call in args.CallList)
                {
                    // Looks for the slot holding this call id. A finished state only clears that
                    // slot's in-use flag, so the purge below reports and frees it, and leaves the
                    // stored participant as it was. Any other state stores the newest participant
                    // data.
                    bool bFound = false; ;
                    PhoneLine tmpPhoneLine = null;
                    for (int i = 0; i < MAX_PHONELINES_ALLOWED; ++i)
                    {
                        tmpPhoneLine = phoneLines[i];
                        if (tmpPhoneLine != null && tmpPhoneLine.Id == call.CallId)
                        {
                            if (call.Participant.CallState == AvayaPipeAPI.CallStates.Failed || call.Participant.CallState == AvayaPipeAPI.CallStates.Ended || call.Participant.CallState == AvayaPipeAPI.CallStates.Ignored)
                            {
                                lineInUse[i] = false; //call no longer available,however still in list.
                            }
                            else
                            {
                                tmpPhoneLine.RemoteParty = call.Participant;
                                lineInUse[i] = true;
                            }
                            bFound = true;
                            break;
                        }
                    }

                    //new call to process.
                    if (!bFound)
                    {
                        // An unknown id gets a new line in the first empty slot; if all six slots
                        // are taken it is reported below but not stored, so the next list treats
                        // it as new again.
                        logger.Write("AVAYAONEXV3 OnCallStatusChangedDel:call is not already existing- " + call.CallId);
                        tmpPhoneLine = new PhoneLine(call.CallId);
                        tmpPhoneLine.RemoteParty = call.Participant;
                        for (int i = 0; i < MAX_PHONELINES_ALLOWED; ++i)
                        {
                            if (phoneLines[i] == null)
                            {
                                phoneLines[i] = tmpPhoneLine;
                                lineInUse[i] = true;
                                break;
                            }
                        }
                    }

                    //update call state.
                    UpdateCallState(tmpPhoneLine, tmpPhoneLine.Id);
                }

                //purge any line in use flag that are in disconnected status.
                for (int i = 0; i < MAX_PHONELINES_ALLOWED; ++i)
                {
                    // Example: slot 2 holds call "x" and a list reports x as Ended; lineInUse[2]
                    // was cleared above, so here FromSoftphoneCallEnded("x") is sent and slot 2 is
                    // emptied. A tracked call that is simply missing from a later list keeps its
                    // flag and is not purged.
                    if (!lineInUse[i] && phoneLines[i] != null)
                    {
                        logger.Write("AVAYAONEXV3 OnCallStatusChangedDel:phoneLine is no longer active- " + phoneLines[i].Id);
                        CallManager.FromSoftphoneCallEnded(phoneLines[i].Id);
                        phoneLines[i] = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null args or CallList, or a call-manager failure in the purge pass, ends
                // processing here and is only logged; slot changes already made are kept.
                logger.Write("AVAYAONEXV3: Failed to process events from AVAYAONEXV3." + ex.Message);
            }
        }        

        #region Presence

        /// <summary>
        /// Connect to Avaya API.
        /// </summary>
        public void Connect()
        {
            try
            {
                // Shows not-connected first; the later connect event switches the status to
                // connected.
                StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);

                // Try to connect, monitor the process.
                connectRetryTimer.Start();
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Connect - Connect exception: " + ex.Message);
            }
        }

        public void Disconnect()
        {
            try
            {
                // Retries stop; only a registered connection is unregistered.
                // Unregister is sent before the pipe API is stopped.
                connectRetryTimer.Stop();
                // If not connected, nothing is unregistered and the pipe API is not stopped.
                if (avayaApi != null && isAvayaConnected)
                {
                    avayaApi.API_Unregister();
                    avayaApi.Stop();
                    isAvayaConnected = false;                  
                    CallManager.Softphone = null;
                    logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Disconnect - Unregistered from Avaya Communicator");
                    StatusMessageDelegate(SoftphoneIntegrationPart.NOTCONNECTED);
                }
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneAdaptor.Disconnect - Disconnect failed. Exception: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Bring the Softphone main window on top
        /// </summary>
        public void BringInFocus()
        {
            // The handle is cached after the first successful search; Reconnect clears it when the
            // process is gone.
            if (hWndAvayaOneX == IntPtr.Zero)
            {
                hWndAvayaOneX = GetAvayaOneXWindowHandle();
            }

            if (hWndAvayaOneX != IntPtr.Zero)
            {
                // SW_SHOW and SW_RESTORE are the standard Win32 show commands; ShowWindowAsync
                // posts each to the target window without waiting for it to act.
                const int SW_SHOW = 5;
                const int SW_RESTORE = 9;
                // Restores window if minimized. Should not be any effect if window does not exist or is already in front.
                Win32API.ShowWindowAsync(hWndAvayaOneX, SW_SHOW);
                Win32API.ShowWindowAsync(hWndAvayaOneX, SW_RESTORE);
                // Windows may refuse the foreground change depending on which process currently
                // owns the foreground.
                Win32API.SetForegroundWindow(hWndAvayaOneX);
            }
            else logger.Write("AVAYAONEXV3: SoftphoneAdaptor.BringInFocus - Unable to set the focus");
        }

        public void UpdatePresence(bool inActiveCall)
        {
            // We do not support this function as Avaya One-X Communicator manages presence based on actual active call.
        }

        public void UpdatePresenceBasedOnSoftphoneAvailability()
        {
            // We do not support this function either since Avaya does not allow to set presence statuses over API.
        }

        // Not supported by this softphone.
        public void UpdatePresenceForIdleBusy(bool idleBusy)
        {
        }

        /// <summary>
        /// Empty: device selection is not passed on to this softphone.
        /// </summary>
        public void SetActiveDeviceOnSoftphone(string deviceId)
        {
        }

        public void CallControlDeviceChanged(string usbDevicePath, string device)
        {
            // Not supported
        }

        public void AudioDeviceChanged(string name)
        {
            // Not supported
        }

        /// <summary>
        /// Checks whether the softphone is installed.
        /// </summary>
        public bool IsSoftphoneInstalled()
        {
            logger.Write("AVAYAONEXV3: SoftphoneAdaptor.IsSoftphoneInstalled - Searching the registry");

            // Looks for a subkey of the vendor key under HKLM\Software whose name contains the
            // product text (a case-sensitive Contains) and returns true at the first match.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Avaya");     
            if (key != null)
            {
                string[] names = key.GetSubKeyNames();
                // The key is closed before the loop because only the subkey names are needed.
                key.Close();
                foreach (string subKey in names.Where(subKey => subKey.Contains("Equinox")))
                {
                    logger.Write(string.Format(@"AVAYAONEXV3: SoftphoneAdaptor.IsSoftphoneInstalled - A softphone key found in HKEY_LOCAL_MACHINE\Software\Avaya found: {0}", subKey));
                    return true;
                }
            }

            // Also check Wow6432Node
            key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Avaya");
            // Wow6432Node holds the 32-bit registry view on 64-bit Windows, so a 32-bit install is
            // found here when this code runs as 64-bit.
            if (key != null)
            {
                string[] names = key.GetSubKeyNames();
                key.Close();
                foreach (string subKey in names.Where(subKey => subKey.Contains("Equinox")))
                {
                    logger.Write(string.Format(@"AVAYAONEXV3: SoftphoneAdaptor.IsSoftphoneInstalled - A softphone key found in HKEY_LOCAL_MACHINE\Software\Wow6432Node\Avaya found: {0}", subKey));
                    return true;
                }
            }

            logger.Write("AVAYAONEXV3: SoftphoneAdaptor.IsSoftphoneInstalled - Avaya Equinox not found");
            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only stops and drops the retry timer and leaves the pipe API alone; Disconnect is what
        /// stops the pipe, and the integration part's Stop calls Disconnect before Dispose.
        /// </summary>
        public void Dispose(bool disposing)
        {
            // Repeated calls do nothing once disposed.
            if (disposed) return;
            if (disposing)
            {
                if (connectRetryTimer != null)
                {
                    connectRetryTimer.Stop();
                    connectRetryTimer = null;
                }
            }
            disposed = true;                        
        }
    }
}
