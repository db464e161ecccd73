/*
 * Runs the call manager's screens and turns user actions into device requests. A single lazily
 * created instance owns the list of workspace view models the window shows, and swaps it between
 * an information screen, the phone view, a single-call ringing view and a multi-call ringing view.
 * Call and device state is read back from the static DeviceConfig for the primary device handle;
 * ProcessApplicationData reacts to device notifications by pushing fresh values into the status
 * bar, menu and phone view models. Going the other way, child view-model events and the bound
 * command are mapped to DeviceParameterID requests and raised through AppManagerNotifyEvent.
 * InitDisplayController has to run before InitializeDisplayController and ProcessApplicationData,
 * and ListOfRingingViewStatus is the shared state linking ringing detection to the ringing screens
 * and to accept and reject handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.Localization;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows.Input;
using System.ComponentModel;
using Fenlario.CallManager.PresentationLayer.ViewModel;
using System.Collections.Specialized;
using System.Resources;
using System.Globalization;


namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// Reached only through DisplayControllerInstance because the constructor is private. It
    /// inherits from WorkspaceViewModel, so it raises property-change notifications with the
    /// inherited OnPropertyChanged, as Workspaces does on first creation.
    /// </summary>
    public class DisplayController : WorkspaceViewModel
    {
        #region Private Variables
        /// <summary>
        /// Dispatcher of whichever thread first reads DisplayControllerInstance.
        /// InitDisplayController later hands it to PhoneViewModel.CurrentDispatcher, so the thread
        /// that first touches the singleton decides which dispatcher the phone view model receives.
        /// </summary>
        static Dispatcher _CurrentDispatcher = null;

        /// <summary>
        /// Backing store for Workspaces. It is created on the first read of that property, which
        /// also attaches OnWorkspacesChanged, so code inside the class goes through the property
        /// wherever the list might not exist yet.
        /// </summary>
        private ThreadSafeObservableCollection<WorkspaceViewModel> _Workspaces;

        /// <summary>
        /// Marked volatile so the unlocked null check in DisplayControllerInstance sees a fully
        /// published instance. It is written only inside the lock, and only once.
        /// </summary>
        private static volatile DisplayController _DisplayControllerInstance = null;

        /// <summary>
        /// Built by CallStateActiveControlCommand on first request and then reused, so every
        /// binding shares one command instance.
        /// </summary>
        private DelegateCommand<object> _CallStateActiveControlCommand;

        /// <summary>
        /// Describes the current ringing situation. It is empty when nothing rings, ["Single",
        /// ringing target] for one ringing terminal, or ["Multiple", ringing-terminal target,
        /// second target] for collision and n-way cases. The entries after the tag are boxed
        /// TargetType values. For example, a softphone online with the headphone ringing and the
        /// ringing terminal reported as SP gives ["Multiple", SP, HP].
        /// </summary>
        private List<object> _ListOfRingingViewStatus;

        /// <summary>
        /// Fetched in the constructor and used for the language log line and for failed process
        /// launches.
        /// </summary>
        private static ILogManager _LogMgr = null;

        /// <summary>
        /// Set only after a help process starts and cleared by OnlineHelpExitHandler. While it is
        /// true, ShowOnlineHelp does not start a second help process.
        /// </summary>
        private static bool _IsOnlineHelpRunning = false;

        /// <summary>
        /// Records whether the last ringing analysis produced a single-call list.
        /// JCM_CALLER_ID_CHANGED uses it to choose which ringing view model receives a new caller
        /// number.
        /// </summary>
        private static bool _IsRingingSingle;

        /// <summary>
        /// Lock object used only for creating the singleton.
        /// </summary>
        private static object _SyncRoot = new object();

        #endregion                     

        #region Public Variables

        /// <summary>
        /// Outbound channel to the application manager. Every device request built in this class is
        /// raised here by sendDataToApplicationManager; with no subscriber the request is simply
        /// dropped.
        /// </summary>
        public event EventHandler<NotifyEventArgs> AppManagerNotifyEvent;

        public string CallState = string.Empty;
       
        #endregion

        #region Construction/Destruction
        /// <summary>
        /// Construction/Destruction
        /// Hide default constructor.
        /// </summary>
        private DisplayController()
        {
            //Turn off the Online Help flag
            _IsOnlineHelpRunning = false;
            // Starts true so caller-id updates go to the single ringing view until a ringing
            // analysis says otherwise.
            _IsRingingSingle = true;
            _LogMgr = LogManager.LogManagerInstance;

            // GeneralInfoViewVM has to exist before the ShowGeneralInfoViewScreen call below,
            // which writes its texts and adds it to Workspaces. Its handler makes any event from
            // that screen switch to the phone view.
            GeneralInfoViewVM = new GeneralInfoViewModel();
            GeneralInfoViewVM.ParentViewModelNotifyEvent += GeneralInfoViewVM_ParentViewModelNotifyEvent;

            // The window starts on the information screen with its button hidden (the false
            // argument). The phone or ringing screens replace it once InitializeDisplayController
            // or device events run.
            this.ShowGeneralInfoViewScreen("INFORMATION", "WAITING_FOR_THE_DEVICE_TO_CONNECT", false);
        }
        #endregion

        #region Public Objects

        /// <summary>
        /// Created in InitDisplayController and null until then. CurrentDevice, the menu handlers
        /// and the public menu methods all use it without a null check.
        /// </summary>
        public MenuViewModel MenuVM { get; set; }

        public StatusBarViewModel StatusBarVM { get; set; }

        /// <summary>
        /// Created in InitDisplayController together with its event subscription. The ringing,
        /// call-status and status-change paths all call into it directly.
        /// </summary>
        public PhoneViewModel PhoneViewVM { get; set; }

        public PhoneOptionsViewModel PhoneOptionsViewVM { get; set; }

        public GeneralInfoViewModel GeneralInfoViewVM { get; set; }

        /// <summary>
        /// Replaced by a new instance each time ShowUnDockHeadSetViewScreen runs. Its own event
        /// handler disposes it after any notification.
        /// </summary>
        public DockUnDockViewModel UndockHeadSetViewVM { get; set; }

        /// <summary>
        /// A fresh instance is built every time the single-call ringing screen is shown. The
        /// previous instance is just dropped from the property and the workspace list.
        /// </summary>
        public RingingViewWithSingleCallViewModel RingingViewVM { get; set; }

        /// <summary>
        /// Rebuilt on each multi-call ringing screen. JCM_CALLER_ID_CHANGED updates it only when
        /// the last analysis was not single-call.
        /// </summary>
        public RingingViewWithMultipleCallViewModel NWayCallCollisionRingingViewVM { get; set; }

        /// <summary>
        /// Exposes the shared ringing-status list. The ref calls inside the class pass the backing
        /// field directly, so a list assigned through this setter is the one those calls fill.
        /// </summary>
        public List<object> ListOfRingingViewStatus
        {
            get { return _ListOfRingingViewStatus; }
            set { _ListOfRingingViewStatus = value; }
        }
        
        #endregion

        #region Public Properites
        public ThreadSafeObservableCollection<WorkspaceViewModel> Workspaces
        {
            get
            {
                // The first read allocates the collection, hooks change tracking and raises a
                // notification so bindings pick up the new list.
                if (_Workspaces == null)
                {
                    _Workspaces = new ThreadSafeObservableCollection<WorkspaceViewModel>();
                    // Needed so each added workspace has its RequestClose handled and each removed
                    // one is unhooked.
                    _Workspaces.CollectionChanged += OnWorkspacesChanged;
                    OnPropertyChanged("Workspaces");
                }
                return _Workspaces;
            }
        }

        public static DisplayController DisplayControllerInstance
        {
            get
            {
                // Double-checked locking. The outer test avoids the lock once the instance exists,
                // and the inner test stops two racing threads from both constructing.
                if (_DisplayControllerInstance == null)
                {
                    lock (_SyncRoot)
                    {
                        if (_DisplayControllerInstance == null)
                        {
                            // Captured before construction because the constructor already shows
                            // the information screen on this same thread.
                            _CurrentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                            _DisplayControllerInstance = new DisplayController();
                        }
                    }
                }

                return _DisplayControllerInstance;
            }
        }

        public static IDeviceConfiguration DeviceConfig
        {
            get;
            set;
        }

        public static ICollectionView Languages
        {
            get;
            set;
        }

        /// <summary>
        /// Allows the to be exposed out
        /// which in turn allows the views
        /// to use the proper command
        /// </summary>
        public ICommand CallStateActiveControlCommand
        {
            get
            {
                // The can-execute callback always returns true, so the command stays enabled.
                // CallStateActiveControlCommandExecute performs its own device and list checks.
                if (this._CallStateActiveControlCommand == null)
                {
                    this._CallStateActiveControlCommand = new DelegateCommand<object>(CallStateActiveControlCommandExecute, CanExecuteCommand);
                }
                return this._CallStateActiveControlCommand;
            }
        }

        public int CurrentDevice
        {
            // Write-only pass-through to the menu; MenuVM has to be created by
            // InitDisplayController first.
            set
            {
                MenuVM.CurrentDevice = value;
            }
        }
        #endregion
        #region Private Functions       
        private void OnWorkspacesChanged(object fSender, NotifyCollectionChangedEventArgs fEventArgs)
        {
            // NewItems and OldItems are null for some kinds of change, so both lists are checked
            // before iterating.
            if ((fEventArgs.NewItems != null) && (fEventArgs.NewItems.Count != 0))
            {
                foreach (WorkspaceViewModel workspace in fEventArgs.NewItems)
                {
                    // Each workspace that enters the list gets its close request routed to
                    // OnWorkspaceRequestClose.
                    workspace.RequestClose += this.OnWorkspaceRequestClose;
                }
            }

            if ((fEventArgs.OldItems != null) && (fEventArgs.OldItems.Count != 0))
            {
                foreach (WorkspaceViewModel workspace in fEventArgs.OldItems)
                {
                    workspace.RequestClose -= this.OnWorkspaceRequestClose;
                }
            }
        }

        private void OnWorkspaceRequestClose(object fSender, EventArgs fEventArgs)
        {
            // Closing a workspace both disposes the sender and removes it from the displayed list.
            WorkspaceViewModel workspace = fSender as WorkspaceViewModel;
            workspace.Dispose();
            this._Workspaces.Remove(workspace);
        }

        private void MenuVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            // Dispatches on the string form of the event type, while the event data carries the
            // value as text. Unknown types are ignored.
            switch (fAppDataEventArgs.EventType.ToString())
            {
                case "Language":
                    {
                        // The choice is stored in DeviceConfig first because SetCurrentLanguage
                        // reads it back from there rather than from the event.
                        DeviceConfig.CyviTecLanguageSelected = fAppDataEventArgs.EventData;
                        SetCurrentLanguage();
                        break;
                    }
                case "ToneSettings":
                    {
                        // int.Parse throws on non-numeric text, so the menu has to send a plain
                        // integer such as "2".
                        int toneSett = int.Parse(fAppDataEventArgs.EventData);
                        sendDataToApplicationManager(DeviceParameterID.JCM_SET_USB_DOCK_TONE, toneSett);
                        break;
                    }
                case "SpeakerVolume":
                    {
                        // Convert.ToInt32 turns a null string into 0 and throws FormatException
                        // for non-numeric text.
                        sendDataToApplicationManager(DeviceParameterID.JCM_SPEAKER_VOLUME, Convert.ToInt32(fAppDataEventArgs.EventData));
                        break;
                    }
                case "Device":
                    {
                        // The new handle is stored before the change is announced, so the
                        // application manager finds the new primary device in DeviceConfig.
                        int devHandle = Convert.ToInt32(fAppDataEventArgs.EventData);
                        DeviceConfig.HandleForPrimaryDeviceAttached = devHandle;
                        sendDataToApplicationManager(DeviceParameterID.JCM_DEVICESELECTED_CHANGED, true);
                        break;
                    }
                case "Generic":
                    {
                        // Every other menu item arrives as a Generic event whose data is the item
                        // name.
                        processGenericEventsforMenuItems(fAppDataEventArgs.EventData);
                        break;
                    }
                default:
                    break;
            }

        }

        private void PhoneViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            // Popup events carry the name of an option chosen from the popup menu, so they go to
            // the same handler the options view uses.
            if (fAppDataEventArgs.EventType.ToString() == "Popup")
            {
                PhoneOptionsViewVM_ParentViewModelNotifyEvent(fSender, fAppDataEventArgs);
            }
            else
            {
                // The remaining events are keyed by their event data. For the cases below,
                // EventType carries the TargetType the action concerns and is either cast or
                // passed on as is.
                switch (fAppDataEventArgs.EventData)
                {
                    case "OffHook":
                        {
                            // The plain and MSH-prefixed hook events produce the same off-hook and
                            // on-hook requests.
                            sendDataToApplicationManager(DeviceParameterID.JCM_OFF_HOOK, null);
                        }
                        break;
                    case "MSHOffHook":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_OFF_HOOK, null);
                        }
                        break;
                    case "OnHook":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_ON_HOOK, null);
                        }
                        break;
                    case "MSHOnHook":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_ON_HOOK, null);
                        }
                        break;
                    case "UnMuted":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_MUTE_BUTTON, true);
                        }
                        break;
                    case "Muted":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_MUTE_BUTTON, false);
                        }
                        break;
                    case "UnPark":
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_UNPARK, null);
                        }
                        break;
                    case "Resume":
                        {
                            // The terminal to resume is the device's current ringing-terminal
                            // value, turned into an int by a round trip through its enum name. For
                            // example, a stored HP becomes "HP", then TargetType.HP, then its
                            // integer value.
                            object fActiveTarget = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                            int activeTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget.ToString());
                            sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget);
                        }
                        break;

                    case "SetBridge":
                        {
                            // Sends the target itself (EventType) as the payload, not the
                            // event-data string.
                            sendDataToApplicationManager(DeviceParameterID.JCM_CHANGE_AUDIO_PATH, fAppDataEventArgs.EventType);
                        }
                        break;

                    case "ChangeTarget":
                        {
                            // Same pattern as SetBridge: the target object is passed on unchanged.
                            sendDataToApplicationManager(DeviceParameterID.JCM_CHANGE_ACTIVE_TARGET, fAppDataEventArgs.EventType);
                        }
                        break;


                    case "Enabled":
                    case "Disabled":
                        {
                            string headerText = string.Empty;
                            List<string> listOfOptions = new List<string>();
                    
                            // A Disabled event from the mobile target sends JCM_MSH_AUTO_PAUSE_END
                            // and shows no menu. Every other Enabled or Disabled event builds the
                            // idle option list.
                            if ((TargetType)fAppDataEventArgs.EventType == TargetType.MSH && fAppDataEventArgs.EventData =="Disabled")
                            {
                                sendDataToApplicationManager(DeviceParameterID.JCM_MSH_AUTO_PAUSE_END, null);
                                return;
                            }
                            
                            // Example: an SP event yields the header PC_SOFTPHONE with the single
                            // option PC_COMMUNICATION. When that option is picked, it comes back
                            // through PhoneOptionsViewVM_ParentViewModelNotifyEvent and sends
                            // JCM_DISABLE_SP. HP has no idle options, so the header stays empty
                            // and nothing is shown.
                            GetHeaderTextAndListOfOptions("Idle", (TargetType)fAppDataEventArgs.EventType, ref headerText, ref listOfOptions);
                            if (headerText != string.Empty)
                            {
                                ShowPhoneOptionsViewScreen(headerText, listOfOptions);
                            }
                        }
                        break;

                    case "ActiveCall":
                        {
                            string headerText = string.Empty;
                            List<string> listOfOptions = new List<string>();

                            //If active call is bridged then no need to show options.
                            if (PhoneViewVM.GetAllTargetBridgingStatus(PhoneStates.ActiveCall) == false)
                            {
                                // Reached only when the phone view reports that the targets are
                                // not all bridged for the active-call state. An active SP call on
                                // a device without parking support gets Pause then Park; with
                                // parking support it gets only Park.
                                GetHeaderTextAndListOfOptions("Active", (TargetType)fAppDataEventArgs.EventType, ref headerText, ref listOfOptions);
                                if (headerText != string.Empty)
                                {
                                    ShowPhoneOptionsViewScreen(headerText, listOfOptions);
                                }
                            }
                            }
                        break;

                    case "Parked":
                    case "ParkedHeld":
                        {
                            // Parked and ParkedHeld both map to the same JCM_UNPARK request.
                            sendDataToApplicationManager(DeviceParameterID.JCM_UNPARK, null);
                        }
                        break;

                    case "NWayCall":
                        {
                            string headerText = string.Empty;
                            List<string> listOfOptions = new List<string>();

                            //If N-way Call is bridged, then there is no need to show options.

                            if (PhoneViewVM.GetAllTargetBridgingStatus(PhoneStates.NWayCall) == false)
                            {
                                // An unbridged n-way call offers Swap and Park. A bridged one, in
                                // the else branch, offers only Swap. Both lists exist only for SP
                                // and MSH targets; HP leaves the header empty.
                                GetHeaderTextAndListOfOptions("NWayCall", (TargetType)fAppDataEventArgs.EventType, ref headerText, ref listOfOptions);
                            }
                            else
                            {
                                GetHeaderTextAndListOfOptions("NWayCallBridged", (TargetType)fAppDataEventArgs.EventType, ref headerText, ref listOfOptions);
                            }
                            if (headerText != string.Empty)
                            {
                                ShowPhoneOptionsViewScreen(headerText, listOfOptions);
                            }
                        }
                        break;

                    case "OnHold":
                        {
                            string headerText = string.Empty;
                            List<string> listOfOptions = new List<string>();
                            // A held call offers a single Resume option for SP and MSH; other
                            // targets get no menu.
                            GetHeaderTextAndListOfOptions("Held", (TargetType)fAppDataEventArgs.EventType, ref headerText, ref listOfOptions);
                            if (headerText != string.Empty)
                            {
                                ShowPhoneOptionsViewScreen(headerText, listOfOptions);
                            }
                        }
                        break;

                    default:

                        break;
                }
            }
        }
                
        private void PhoneOptionsViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fEventArgs)
        {
            // Each popup option has two spellings: the JCM_POPUP_* name produced by
            // GetHeaderTextAndListOfOptions and a short name. Both lead to the same request. Close
            // sends nothing.
            switch (fEventArgs.EventData)
            {
                case "Close":
                    break;
                case "PC_COMMUNICATION":
                    // PC_COMMUNICATION is the idle softphone option and DISCONNECT the idle mobile
                    // option built by GetHeaderTextAndListOfOptions.
                    sendDataToApplicationManager(DeviceParameterID.JCM_DISABLE_SP, null);
                    break;
                case "DISCONNECT":
                    sendDataToApplicationManager(DeviceParameterID.JCM_DISABLE_MSH, null);
                    break;
                case "JCM_POPUP_PAUSE":
                case "Pause":
                    // Pause, Swap and Resume all read the ringing-terminal value and send
                    // JCM_RESUME with its integer form. The locals carry different names per case
                    // because the sections of a switch share one scope when they have no braces.
                    object fActiveTarget = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                    int activeTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget.ToString());
                    sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget);
                    break;

                case "JCM_POPUP_PARK":
                case "Park":
                    // Park uses the same JCM_UNPARK request as the Parked states in the phone view
                    // handler.
                    sendDataToApplicationManager(DeviceParameterID.JCM_UNPARK, null);
                    break;

                case "JCM_POPUP_SWAP":
                case "Swap":
                    object fActiveTarget2 = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                    int activeTarget2 = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget2.ToString());
                    sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget2);
                    break;

                case "JCM_POPUP_RESUME":
                case "Resume":
                    object fActiveTarget1 = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                    int activeTarget1 = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget1.ToString());
                    sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget1);
                    break;

                default:

                    break;
            }
        }

        private void UndockHeadSetViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            // A Close from the undock screen returns to whichever ringing screen the tag at index
            // 0 of the shared list names. With an empty list, no screen is switched.
            string eventData = fAppDataEventArgs.EventData;
            switch (eventData)
            {
                case "Close":
                    if (ListOfRingingViewStatus.Count != 0)
                    {
                        if (ListOfRingingViewStatus[0].ToString() == "Single")
                        {
                            ShowRingingViewScreen();
                        }
                        else if (ListOfRingingViewStatus[0].ToString() == "Multiple")
                        {
                            ShowNwayCallCollisionRingingViewScreen();
                        }
                    }
                    break;
                default:

                    break;
            }

            // Disposed after every notification, not only Close. ShowUnDockHeadSetViewScreen
            // creates a fresh instance for the next showing.
            UndockHeadSetViewVM.Dispose();
        }

        private void GeneralInfoViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            string eventData = fAppDataEventArgs.EventData;
            switch (eventData)
            {
                case "Close":

                    break;
                default:
                    break;
            }

            // Any event from the information screen, Close or otherwise, ends in the phone view.
            ShowPhoneViewScreen();
        }

        private void RingingViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            // The single-call ringing view answers or rejects the target stored at index 1 of the
            // ringing list. For example, ["Single", MSH] accepts or rejects MSH.
            switch (fAppDataEventArgs.EventData)
            {
                case "OffHook":
                    {
                        int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[1].ToString());
                        sendDataToApplicationManager(DeviceParameterID.JCM_ACCEPT_CALL, ringingTarget);
                    }
                    break;
                case "OnHook":
                    {
                        int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[1].ToString());
                        sendDataToApplicationManager(DeviceParameterID.JCM_REJECT_CALL, ringingTarget);
                    }
                    break;

                default:
                    break;
            }
        }

        private void NWayCallCollisionRingingViewVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            switch (fAppDataEventArgs.EventData)
            {
                case "OffHook":
                    {
                        // In the multi-call view the target at index 2 is the one acted on. For
                        // example, ["Multiple", SP, HP] answers HP.
                        int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[2].ToString());
                        // On a collision (the ringing terminal is live, held or muted while
                        // another rings), the call is answered by switching when the device
                        // reports a held call, otherwise by consulting. An n-way incoming call is
                        // answered with JCM_RESUME. If neither test holds, nothing is sent.
                        if (GetCallCollisionStatus() == true)
                        {
                            bool haveCallOnHold = (bool)(bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HAVE_CALL_ON_HOLD);

                            if (haveCallOnHold == true)
                            {
                                sendDataToApplicationManager(DeviceParameterID.JCM_SWITCH_CALL, ringingTarget);
                            }
                            else
                            {
                                sendDataToApplicationManager(DeviceParameterID.JCM_CONSULT_CALL, ringingTarget);
                            }
                        }
                        else if (GetNWayCallingStatus() == true)
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, ringingTarget);
                        }
                    }
                    break;
                case "OnHook":
                    {
                        // Rejecting from the multi-call view also targets index 2, leaving the
                        // call at index 1 alone.
                        int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[2].ToString());
                        sendDataToApplicationManager(DeviceParameterID.JCM_REJECT_CALL, ringingTarget);
                    }
                    break;

                default:
                    break;
            }
        }

        private void GetFeatureList(ref List<object> fFeatureList)
        {
            // Appends two booleans in a fixed order, because PhoneViewVM.UpdateFeatureList
            // receives them as an untyped list and relies on position. The first comes from
            // JCM_CNFG_HAVE_CALL_ON_HOLD and the second from JCM_CNFG_WIDEBAND_SUPPORTED.
            bool isMuteSupported = (bool)(bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HAVE_CALL_ON_HOLD);
            fFeatureList.Add(isMuteSupported);

            bool isWBSFeatureSupported = (bool)(bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_WIDEBAND_SUPPORTED);
            fFeatureList.Add(isWBSFeatureSupported);
        }

        private void ShowPhoneViewScreen()
        {
            // The phone screen is always the status bar followed by the phone view. Clearing first
            // removes whichever screen was shown before.
            this.Workspaces.Clear();
            this.Workspaces.Add(StatusBarVM);
            this.Workspaces.Add(PhoneViewVM);
        }

        private void ShowPhoneOptionsViewScreen(string fHeaderText, List<string> fListOfOptions)
        {
            // Only the option list is passed on; the phone view shows it as its popup menu items.
            PhoneViewVM.UpdatePopupMenuItemList(fListOfOptions);
        }

        private void ShowUnDockHeadSetViewScreen(string fHeaderText)
        {
            this.Workspaces.Clear();
            // Each showing builds a new undock view model and subscribes to it, so no handler is
            // shared with an earlier instance.
            UndockHeadSetViewVM = new DockUnDockViewModel();
            UndockHeadSetViewVM.HeaderText = fHeaderText;
            UndockHeadSetViewVM.ParentViewModelNotifyEvent += UndockHeadSetViewVM_ParentViewModelNotifyEvent;
            this.Workspaces.Add(UndockHeadSetViewVM);
        }

        private void ShowRingingViewScreen()
        {
            // Index 1 holds the single ringing target as a boxed TargetType, cast back directly.
            // This screen relies on the list having been filled by
            // CallCollisionAndNWayCallingStatus with at least two entries.
            string callerId = GetCallerId((TargetType)ListOfRingingViewStatus[1]);
            this.Workspaces.Clear();
            RingingViewVM = new RingingViewWithSingleCallViewModel();
            RingingViewVM.PhoneNumber = callerId;
            RingingViewVM.RingingTarget = (TargetType)ListOfRingingViewStatus[1];
            RingingViewVM.ParentViewModelNotifyEvent += RingingViewVM_ParentViewModelNotifyEvent;
            this.Workspaces.Add(StatusBarVM);
            this.Workspaces.Add(RingingViewVM);
        }

        private void ShowNwayCallCollisionRingingViewScreen()
        {
            // Index 2, the newly ringing terminal, supplies both the caller id and RingingTarget,
            // while index 1 supplies ActiveTarget.
            string callerId = GetCallerId((TargetType)ListOfRingingViewStatus[2]);
            this.Workspaces.Clear();
            NWayCallCollisionRingingViewVM = new RingingViewWithMultipleCallViewModel();
            NWayCallCollisionRingingViewVM.PhoneNumber = callerId;
            NWayCallCollisionRingingViewVM.ActiveTarget = (TargetType)ListOfRingingViewStatus[1];
            NWayCallCollisionRingingViewVM.RingingTarget = (TargetType)ListOfRingingViewStatus[2];
            NWayCallCollisionRingingViewVM.ParentViewModelNotifyEvent += NWayCallCollisionRingingViewVM_ParentViewModelNotifyEvent;
            this.Workspaces.Add(StatusBarVM);
            this.Workspaces.Add(NWayCallCollisionRingingViewVM);
        }
                
        private string GetCallerId(TargetType fTargetType)
        {
            // Both an unknown target and a null id from the device yield an empty string, so
            // callers always get a non-null phone number.
            string callerId = string.Empty;
            
            //Get Callerid, based on active target
            switch (fTargetType)
            {
                case TargetType.SP:
                    callerId = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALLER_ID);
                    break;
                case TargetType.HP:
                    callerId = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALLER_ID);
                    break;
                case TargetType.MSH:
                    callerId = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MSH_CALLER_ID);
                    break;
                default:
                    break;
            }

            if (callerId == null)
            {
                callerId = string.Empty;
            }

            return callerId;
        }

        /// <summary>
        /// process the call status reported by HID, and fill the ListOfRingingViewStatus
        /// with a list of object that is going to be used to launch different ringing views.
        /// </summary>
        /// <param name="fListOfRingingViewStatus">Out parameter to store RingingViewStatus</param>
        private void CallCollisionAndNWayCallingStatus(ref List<object> fListOfRingingViewStatus)
        {
            // multipleRingingButtonMode marks a collision (one terminal in a call while another
            // rings), and IsBTMobAudioPathSwitched marks an incoming-during-call state. Either one
            // makes the list a "Multiple" list.
            bool multipleRingingButtonMode = false;
            bool IsBTMobAudioPathSwitched = false;
            
            // The three call statuses and the ringing terminal are read once, so every branch
            // judges the same snapshot. The list is only appended to, so callers clear it first,
            // as InitializeDisplayController and the JCM_DEVICE_LOST case do.
            CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
            CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
            CallStatus mobilePhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
            TargetType ringingTarget = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);

            #region Call Collision Or N-way Calling Scenario SP|HP
            // The branch follows the ringing terminal, and inside it the first matching pair wins,
            // with the ringing terminal added first. Example: ringing terminal SP, SP OnHold and
            // MSH Ringing add SP then MSH.
            if (ringingTarget == TargetType.SP)
            {
                if (softPhoneCallStatus == CallStatus.JCM_CST_OnLine && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }
                else if (softPhoneCallStatus == CallStatus.JCM_CST_OnLine && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (softPhoneCallStatus == CallStatus.JCM_CST_OnHold && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }
                else if (softPhoneCallStatus == CallStatus.JCM_CST_OnHold && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (softPhoneCallStatus == CallStatus.JCM_CST_MuteOnline && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (softPhoneCallStatus == CallStatus.JCM_CST_MuteOnline && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }
                // Runs only when no collision matched. An incoming-during-call status on the
                // softphone adds SP twice, because the second call is on the same terminal; a
                // mobile one adds SP then MSH.
                if (multipleRingingButtonMode == false)
                {
                    if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.SP);
                        fListOfRingingViewStatus.Add(TargetType.SP);
                        IsBTMobAudioPathSwitched = true;
                    }
                    else if (mobilePhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || mobilePhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || mobilePhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.SP);
                        fListOfRingingViewStatus.Add(TargetType.MSH);
                        IsBTMobAudioPathSwitched = true;
                    }
                }
            }


            #endregion

            #region Call Collision Or N-way Calling Scenario HP|SP
            else if (ringingTarget == TargetType.HP)
            {
                // Mirrors the SP branch with the headphone as the live terminal. The n-way check
                // below tests the softphone status before the mobile status.
                if (headPhoneCallStatus == CallStatus.JCM_CST_OnLine && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }
                else if (headPhoneCallStatus == CallStatus.JCM_CST_OnLine && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (headPhoneCallStatus == CallStatus.JCM_CST_OnHold && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }
                else if (headPhoneCallStatus == CallStatus.JCM_CST_OnHold && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (headPhoneCallStatus == CallStatus.JCM_CST_MuteOnline && mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    multipleRingingButtonMode = true;
                }
                else if (headPhoneCallStatus == CallStatus.JCM_CST_MuteOnline && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }

                if (multipleRingingButtonMode == false)
                {
                    if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.HP);
                        fListOfRingingViewStatus.Add(TargetType.SP);
                        IsBTMobAudioPathSwitched = true;
                    }
                    else if (mobilePhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || mobilePhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || mobilePhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.HP);
                        fListOfRingingViewStatus.Add(TargetType.MSH);
                        IsBTMobAudioPathSwitched = true;
                    }
                }
            }


            #endregion

            #region Call Collision Or N-way Calling Scenario MSH

            else if (ringingTarget == TargetType.MSH)
            {
                // Mirrors the other branches with the mobile terminal as the live one. Its n-way
                // check tests the mobile status first, which adds MSH twice.
                if (mobilePhoneCallStatus == CallStatus.JCM_CST_OnLine && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }
                else if (mobilePhoneCallStatus == CallStatus.JCM_CST_OnLine && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }

                else if (mobilePhoneCallStatus == CallStatus.JCM_CST_OnHold && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }
                else if (mobilePhoneCallStatus == CallStatus.JCM_CST_OnHold && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }
                else if (mobilePhoneCallStatus == CallStatus.JCM_CST_MuteOnline && headPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.HP);
                    multipleRingingButtonMode = true;
                }
                else if (mobilePhoneCallStatus == CallStatus.JCM_CST_MuteOnline && softPhoneCallStatus == CallStatus.JCM_CST_Ringing)
                {
                    fListOfRingingViewStatus.Add(TargetType.MSH);
                    fListOfRingingViewStatus.Add(TargetType.SP);
                    multipleRingingButtonMode = true;
                }
                
                if (multipleRingingButtonMode == false)
                {
                    if (mobilePhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || mobilePhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || mobilePhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.MSH);
                        fListOfRingingViewStatus.Add(TargetType.MSH);
                        IsBTMobAudioPathSwitched = true;
                    }
                    else if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall || softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming || softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        fListOfRingingViewStatus.Add(TargetType.MSH);
                        fListOfRingingViewStatus.Add(TargetType.SP);
                        IsBTMobAudioPathSwitched = true;
                    }
                }
            }
           #endregion              

            // The tag goes in at index 0 after the targets, shifting them to indices 1 and 2.
            // Example: [SP, HP] becomes ["Multiple", SP, HP].
            if (multipleRingingButtonMode == true || IsBTMobAudioPathSwitched == true)
            {
                fListOfRingingViewStatus.Insert(0, "Multiple");
                _IsRingingSingle = false;
            }
            else if (softPhoneCallStatus == CallStatus.JCM_CST_Ringing || headPhoneCallStatus == CallStatus.JCM_CST_Ringing || mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)
            {
                // Without a collision or n-way state, any ringing terminal gives a single-call
                // list: the ringing terminal is added, then "Single" goes in front, as in
                // ["Single", HP]. If nothing rings, the list stays empty and _IsRingingSingle
                // keeps its previous value.
                fListOfRingingViewStatus.Add(ringingTarget);
                fListOfRingingViewStatus.Insert(0, "Single");
                _IsRingingSingle = true;
            }
        }

        private bool GetCallCollisionStatus()
        {
            // Gives the same collision test as the first half of
            // CallCollisionAndNWayCallingStatus, as a boolean: the ringing terminal is OnLine,
            // OnHold or MuteOnline and one of the other two terminals is Ringing. For example, an
            // HP ringing terminal OnHold with SP Ringing gives true. An unknown ringing terminal
            // gives false.
            bool callCollisionStatus = false;

            CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
            CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
            CallStatus mobilePhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
            TargetType ringingTarget = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);

            switch (ringingTarget)
            {
                case TargetType.SP:
                    if ((((softPhoneCallStatus == CallStatus.JCM_CST_OnLine)) ||
                         ((softPhoneCallStatus == CallStatus.JCM_CST_OnHold)) ||
                         ((softPhoneCallStatus == CallStatus.JCM_CST_MuteOnline)))
                        && ((headPhoneCallStatus == CallStatus.JCM_CST_Ringing) || (mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)))
                    {
                        callCollisionStatus = true;
                    }
                    break;
                case TargetType.HP:
                    if ((((headPhoneCallStatus == CallStatus.JCM_CST_OnLine)) ||
                         ((headPhoneCallStatus == CallStatus.JCM_CST_OnHold)) ||
                         ((headPhoneCallStatus == CallStatus.JCM_CST_MuteOnline)))
                        && ((softPhoneCallStatus == CallStatus.JCM_CST_Ringing) || (mobilePhoneCallStatus == CallStatus.JCM_CST_Ringing)))
                    {
                        callCollisionStatus = true;
                    }
                    break;
                case TargetType.MSH:
                    if ((((mobilePhoneCallStatus == CallStatus.JCM_CST_OnLine)) ||
                         ((mobilePhoneCallStatus == CallStatus.JCM_CST_OnHold)) ||
                         ((mobilePhoneCallStatus == CallStatus.JCM_CST_MuteOnline)))
                        && ((softPhoneCallStatus == CallStatus.JCM_CST_Ringing) || (headPhoneCallStatus == CallStatus.JCM_CST_Ringing)))
                    {
                        callCollisionStatus = true;
                    }
                    break;
                default:
                    break;
            }

            return callCollisionStatus;
        }

        private bool GetNWayCallingStatus()
        {
            // True when a status read here is IncomingCallDuringCall, SecondIncoming or
            // ThirdIncoming. An unknown ringing terminal gives false.
            bool nWayCallingStatus = false;
            //If S  or H  is in on call state and if ringing target has incoming caller then
            //it is n-way calling

            CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
            // The second status is read from JCM_CNFG_MCL_CALL_STATUS, so each branch below
            // compares the softphone status and that MCL status.
            CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
            TargetType ringingTarget = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);

            switch (ringingTarget)
            {
                case TargetType.SP:
                    if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                        softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                        softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    else if (headPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                             headPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                             headPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    break;
                case TargetType.HP:
                    if (headPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                        headPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                        headPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    else if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                            softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                            softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    break;
                case TargetType.MSH:
                    if (headPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                        headPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                        headPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    else if (softPhoneCallStatus == CallStatus.JCM_CST_IncomingCallDuringCall ||
                             softPhoneCallStatus == CallStatus.JCM_CST_SecondIncoming ||
                             softPhoneCallStatus == CallStatus.JCM_CST_ThirdIncoming)
                    {
                        nWayCallingStatus = true;
                    }
                    break;
                default:
                    break;
            }

            return nWayCallingStatus;
        }

        private void processGenericEventsforMenuItems(string fEventData)
        {
            // Menu item names map to launching external programs, toggling settings, or forwarding
            // a request with the item name. Unknown names do nothing.
            switch (fEventData)
            {
                case "FenlarioDeviceService":
                    {
                        try
                        {
                            // A launch failure is logged with a fixed text plus the exception
                            // message and then swallowed, so the menu keeps working when the
                            // program is absent. The two cases after this one follow the same
                            // pattern.
                            Process.Start("FenlarioDeviceService.exe");
                        }
                        catch (Exception ex)
                        {
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, "Could not start FenlarioDeviceService.");
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, ex.Message);
                        }
                    }
                    break;

                case "FenlarioControlCenter":
                    {
                        try
                        {
                            Process.Start("FenlarioControlCenter.exe");
                        }
                        catch (Exception ex)
                        {
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, "Could not start FenlarioControlCenter.");
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, ex.Message);
                        }
                    }
                    break;

                case "FirmwareUpdate":
                    {
                        try
                        {
                            Process.Start("FenlarioFwUpdater.exe");
                        }
                        catch (Exception ex)
                        {
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, "Could not start Fenlario Firmware Upgrader.");
                            _LogMgr.LogMessage(LogLevel.JCM_ERROR, ex.Message);
                        }
                    }
                    break;

                case "AlwaysOnTop":
                    {
                        // Toggles from the menu's current state. The new value is written to
                        // DeviceConfig, mirrored back into the menu, and then the application
                        // manager is told with the item name as payload.
                        DeviceConfig.TopMost = !MenuVM.AlwaysOnTop;
                        MenuVM.AlwaysOnTop = DeviceConfig.TopMost;
                        sendDataToApplicationManager(DeviceParameterID.JCM_ALWAYS_ON_TOP, fEventData);
                    }
                    break;
                case "ShowWindowDuringCall":
                    {
                        // The same toggle pattern for the show-during-call setting, which
                        // ShowCallManagerWindowDuringCall later reads from DeviceConfig.
                        DeviceConfig.FenlarioShowCallManagerDuringCall = !MenuVM.ShowWindowDuringCall;
                        MenuVM.ShowWindowDuringCall = DeviceConfig.FenlarioShowCallManagerDuringCall;
                        DeviceConfig.FenlarioShowCallManagerDuringCall = MenuVM.ShowWindowDuringCall;
                    }
                    break;
                case "Enable Recording":
                    {
                        // The two recording item names are the exact label strings that
                        // InitializeDisplayController and JCM_RECORDING_STATUS_CHANGED place in
                        // MenuVM.EnableRecording.
                        sendDataToApplicationManager(DeviceParameterID.JCM_ENABLE_RECORDER, true);
                    }
                    break;

                case "Disable Recording":
                    {
                        sendDataToApplicationManager(DeviceParameterID.JCM_ENABLE_RECORDER, false);
                    }
                    break;
                case "VisitFenlarioWebSite":
                        // Process.Start hands the fixed web address to the shell's default
                        // handler.
                        Process.Start("http://www.vendor.example/Pages/ChannelSelector.aspx?source=www.vendor.example");
                    break;

                case "About":
                    // About, CustomizeShortcut and Exit are not handled here; each is forwarded
                    // with the item name as payload.
                    sendDataToApplicationManager(DeviceParameterID.JCM_MENUBODY_ABOUT, fEventData);
                    break;

                case "CustomizeShortcut":
                    sendDataToApplicationManager(DeviceParameterID.JCM_CUSTOMIZE_HOTKEY, fEventData);
                    break;

                case "OnlineHelp":
                    {
                            // Uses the same guarded launch as the command's OnlineHelp parameter.
                            ShowOnlineHelp();
                    }
                    break; 

                case "Exit":
                    {
                        sendDataToApplicationManager(DeviceParameterID.JCM_MENUBODY_EXIT_APPLICATION, fEventData);
                    }
                    break;

                default:
                    break;
            }

        }

        private void ShowOnlineHelp()
        {
            // Skips entirely while a help process started here is still open.
            if (!_IsOnlineHelpRunning)
            {
                string OfflineHelpPath = AppDomain.CurrentDomain.BaseDirectory;
                string helpfileName = OfflineHelpPath + "CallManager.chm";
                string currentLanguage = GetCurrentLanguage();

                // Help for en-US is in the base directory, while any other culture uses a
                // subfolder named after it. For example, de-DE gives the base directory plus
                // de-DE\CallManager.chm.
                if (currentLanguage != "en-US")
                {
                    helpfileName = OfflineHelpPath + currentLanguage + "\\CallManager.chm";
                }

                Process OnlineHelp = new Process();
                OnlineHelp.StartInfo.FileName = helpfileName;

                // Process raises Exited only when EnableRaisingEvents is true, and that event is
                // what resets the running flag.
                OnlineHelp.EnableRaisingEvents = true;
                OnlineHelp.Exited += OnlineHelpExitHandler;
                try
                {
                    // The process is published to DeviceConfig and the flag is set only after
                    // Start succeeds. On failure both stay unchanged, so a later request tries
                    // again.
                    OnlineHelp.Start();
                    DeviceConfig.OnlineHelpProcess = OnlineHelp;
                    _IsOnlineHelpRunning = true;
                }
                catch (Exception ex)
                {
                    _LogMgr.LogMessage(LogLevel.JCM_ERROR, "Could not launch online help");
                    _LogMgr.LogMessage(LogLevel.JCM_ERROR, ex.Message);
                }
            }
        }

        /// <summary>
        /// To enable or disable the call options menu
        /// </summary>
        /// <param name="fForegroundPhone">Foreground signal</param>
        /// <param name="fSPCallStatus">SoftPhone Status</param>
        /// <param name="fHPCallStatus">HeadPhone Status</param>
        /// <param name="fMPCallStatus">Mobile Status</param>
        private void UpdateCallOptionsMenu(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            // For the softphone, options are enabled only while it is OnLine or MuteOnline, and
            // recording is never offered. For HP or MSH, options need an online headphone or an
            // online or muted mobile call; recording support then comes from the device only when
            // the softphone is not online or in an incoming-while-online state. Other foreground
            // targets leave the menu unchanged.
            switch (fForegroundPhone)
            {
                case TargetType.SP:
                    if (fSPCallStatus == CallStatus.JCM_CST_OnLine || fSPCallStatus == CallStatus.JCM_CST_MuteOnline)
                    {
                        MenuVM.EnableCallOptions = true;
                        MenuVM.IsRecordingSupported = false;
                        
                    }
                    else
                    {
                        MenuVM.IsRecordingSupported = false;
                        MenuVM.EnableCallOptions = false;
                    }
                    break;

                case TargetType.HP:
                case TargetType.MSH:
                    if (fHPCallStatus == CallStatus.JCM_CST_OnLine || fMPCallStatus == CallStatus.JCM_CST_OnLine || fMPCallStatus == CallStatus.JCM_CST_MuteOnline)
                    {
                        if ((fSPCallStatus == CallStatus.JCM_CST_OnLine) || (fSPCallStatus == CallStatus.JCM_CST_IncomingCallOnLine) || (fSPCallStatus == CallStatus.JCM_CST_SecondIncomingOnLine))
                        {
                            MenuVM.EnableCallOptions = true;
                            MenuVM.IsRecordingSupported = false;
                        }
                        else
                        {
                            MenuVM.EnableCallOptions = true;
                            bool isRecordingSupported = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RECORDING_SUPPORTED);
                            MenuVM.IsRecordingSupported = isRecordingSupported;
                        }
                    }
                    else
                    {
                        MenuVM.IsRecordingSupported = false;
                        MenuVM.EnableCallOptions = false;
                    }
                    break;

                default:
                    break;
            }

          

        }

        private void GetHeaderTextAndListOfOptions(string fCallState, TargetType fTargetType, ref string fHeaderText, ref List<string> fPhoneOptionsItems)
        {
            // The header is reset so that an empty header means no menu. Options are appended to
            // the caller's list, which each caller creates fresh.
            fHeaderText = string.Empty;

            switch (fCallState)
            {
                case "Idle":
                    {
                        // For the idle state, SP offers PC_COMMUNICATION and MSH offers
                        // DISCONNECT; HP has no idle menu.
                        switch (fTargetType)
                        {
                            case TargetType.SP:
                                fHeaderText = "PC_SOFTPHONE";
                                fPhoneOptionsItems.Add("PC_COMMUNICATION");
                                break;

                            case TargetType.MSH:
                                fHeaderText = "MOBILE_PHONE";
                                fPhoneOptionsItems.Add("DISCONNECT");
                                break;

                            default:

                                break;
                        }
                    }
                    break;

                case "Active":
                    {
                        // For Active the header is set before the target is examined, so an
                        // unknown target still gets ON_CALL_MENU with an empty option list.
                        fHeaderText = "ON_CALL_MENU";
                        switch (fTargetType)
                        {
                            case TargetType.SP:
                                {
                                    // Pause is offered for SP only when the device reports no
                                    // parking support; Park is always added after it.
                                    bool ParkingSupportStatus = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_PARKING_EXIST);
                                    if (ParkingSupportStatus == false)
                                    {
                                        fPhoneOptionsItems.Add("JCM_POPUP_PAUSE");
                                    }
                                    fPhoneOptionsItems.Add("JCM_POPUP_PARK");                                    
                                }
                                break;

                            case TargetType.HP:
                                {
                                     fPhoneOptionsItems.Add("JCM_POPUP_PARK");
                                }
                                break;

                            case TargetType.MSH:
                                {
                                    fPhoneOptionsItems.Add("JCM_POPUP_PAUSE");
                                    fPhoneOptionsItems.Add("JCM_POPUP_PARK"); 
                                }
                                break;

                            default:

                                break;
                        }
                    }
                    break;

                case "NWayCall":
                    {
                        // In the n-way and held states the header is set inside each target case,
                        // so targets other than SP and MSH keep an empty header and show nothing.
                        switch (fTargetType)
                        {
                            case TargetType.SP:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    fPhoneOptionsItems.Add("JCM_POPUP_SWAP");
                                    fPhoneOptionsItems.Add("JCM_POPUP_PARK");
                                }
                                break;

                            case TargetType.MSH:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    fPhoneOptionsItems.Add("JCM_POPUP_SWAP");
                                    fPhoneOptionsItems.Add("JCM_POPUP_PARK");
                                }
                                break;

                            default:

                                break;
                        }
                    }
                    break;

                case "NWayCallBridged":
                    {
                        switch (fTargetType)
                        {
                            case TargetType.SP:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    // Bridged n-way calls drop Park and keep only Swap.
                                    fPhoneOptionsItems.Add("JCM_POPUP_SWAP");
                                }
                                break;

                            case TargetType.MSH:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    fPhoneOptionsItems.Add("JCM_POPUP_SWAP");
                                }
                                break;

                            default:

                                break;
                        }
                    }
                    break;

                case "Held":
                    {
                        switch (fTargetType)
                        {
                            case TargetType.SP:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    fPhoneOptionsItems.Add("JCM_POPUP_RESUME");
                                }
                                break;

                            case TargetType.MSH:
                                {
                                    fHeaderText = "ON_CALL_MENU";
                                    fPhoneOptionsItems.Add("JCM_POPUP_RESUME");
                                }
                                break;

                            default:

                                break;
                        }
                    }
                    break;

                default:
                    break;

            }

        }

        /// <summary>
        /// Handles the bound command by comparing the string form of fParam. OnlineHelp works
        /// without a device; every other value needs a connected primary device.
        /// </summary>
        private void CallStateActiveControlCommandExecute(object fParam)
        {
            //To Handle online help
            if (fParam.ToString() == "OnlineHelp")
            {
                // Help is handled before the device check so it also opens when nothing is
                // connected.
                ShowOnlineHelp();
                return;
            }

            //Don't process rest of commands if devices are not connected.
            if (DeviceConfig.HandleForPrimaryDeviceAttached == -1)
            {
                // An HandleForPrimaryDeviceAttached value of -1 means no device, so every
                // call-control parameter is ignored.
                return;
            }

            if (fParam.ToString() == "OffHook")
            {
                sendDataToApplicationManager(DeviceParameterID.JCM_OFF_HOOK, null);
            }

            else if (fParam.ToString() == "OnHook")
            {
                sendDataToApplicationManager(DeviceParameterID.JCM_ON_HOOK, null);
            }

            else if (fParam.ToString() == "Reject")
            {                
                if (ListOfRingingViewStatus != null && ListOfRingingViewStatus.Count != 0)
                {
                    // Rejects the target at index 2 for a multi-call list and at index 1
                    // otherwise. For example, ["Multiple", SP, MSH] rejects MSH and ["Single", HP]
                    // rejects HP. The null and empty checks guard the index.
                    int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[ListOfRingingViewStatus[0].ToString() == "Multiple" ? 2 : 1].ToString());
                    sendDataToApplicationManager(DeviceParameterID.JCM_REJECT_CALL, ringingTarget);
                }
            }
            else if (fParam.ToString() == "Accept")
            {                
                if (ListOfRingingViewStatus != null && ListOfRingingViewStatus.Count != 0)
                {
                    // Accept repeats the ringing views' OffHook handling: a Single list accepts
                    // index 1, and a Multiple list acts on index 2 through the same collision and
                    // n-way tests.
                    if (ListOfRingingViewStatus[0].ToString() == "Single")
                    {
                        int ringingTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[1].ToString());
                        sendDataToApplicationManager(DeviceParameterID.JCM_ACCEPT_CALL, ringingTarget);
                    }
                    else if (ListOfRingingViewStatus[0].ToString() == "Multiple")
                    {
                        int ringingTarget = (int)(TargetType) Enum.Parse(typeof(TargetType), ListOfRingingViewStatus[2].ToString());
                        if (GetCallCollisionStatus() == true)
                        {                            
                            bool haveCallOnHold = (bool)(bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HAVE_CALL_ON_HOLD);
                            if (haveCallOnHold == true)
                            {
                                sendDataToApplicationManager(DeviceParameterID.JCM_SWITCH_CALL, ringingTarget);
                            }
                            else
                            {
                                sendDataToApplicationManager(DeviceParameterID.JCM_CONSULT_CALL, ringingTarget);
                            }
                        }
                        else if (GetNWayCallingStatus() == true)
                        {
                            sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, ringingTarget);
                        }
                    }
                }
            }
            else if (fParam.ToString() == "Mute")
            {
                // Mute flips the device's current mute state, so a device reporting true gets
                // false and the other way round. UnMute always sends false.
                bool mute = (bool)(bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MUTE_STATUS);
                mute = !mute;
                sendDataToApplicationManager(DeviceParameterID.JCM_MUTE_BUTTON, mute);
            }

            else if (fParam.ToString() == "UnMute")
            {
                sendDataToApplicationManager(DeviceParameterID.JCM_MUTE_BUTTON, false);
            }

            else if (fParam.ToString() == "Park")
            {
                // Park sends the same JCM_UNPARK request used by the popup and phone view
                // handlers.
                sendDataToApplicationManager(DeviceParameterID.JCM_UNPARK, null);
            }

            else if (fParam.ToString() == "Resume")
            {
                // Resume and Hold both send JCM_RESUME for the current ringing-terminal value.
                object fActiveTarget = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                int activeTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget.ToString());
                sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget);
            }

            else if (fParam.ToString() == "Hold")
            {
                object fActiveTarget = DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                int activeTarget = (int)(TargetType)Enum.Parse(typeof(TargetType), fActiveTarget.ToString());
                sendDataToApplicationManager(DeviceParameterID.JCM_RESUME, activeTarget);
            }
        }

        /// <summary>
        /// Runs on the process's Exited event. It is static because the flag and DeviceConfig are
        /// static. It clears the published process so ShowOnlineHelp can start a new one.
        /// </summary>
        private static void OnlineHelpExitHandler(object fSender, EventArgs fEventArgs)
        {
            DeviceConfig.OnlineHelpProcess = null;
            _IsOnlineHelpRunning = false;
        }

        private bool CanExecuteCommand(object fParam)
        {
            return true;
        }

        /// <summary>
        /// Pushes one snapshot of call status to both the menu's call options and the phone view.
        /// </summary>
        private void UpdateCallStatus()
        {
            CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
            CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
            CallStatus mobilePhoneCallStatus =(CallStatus) DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
            TargetType activeTarget = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
            bool isMuting = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MUTE_STATUS);
            // bridgeStatus is true only for an HP active target whose call-transfer support value
            // equals 4. The JCM_ALLTARGET_STATUS_CHANGED case repeats the same test.
            bool bridgeStatus = false;
            int transferStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_CALL_CONTROL_SUPPORT_CALL_TRANSFER);
            if ((activeTarget == TargetType.HP) && (transferStatus == 4))
            {
                bridgeStatus = true;
            }

            UpdateCallOptionsMenu(activeTarget, softPhoneCallStatus, headPhoneCallStatus, mobilePhoneCallStatus);
            PhoneViewVM.UpdateCallStatus(activeTarget, softPhoneCallStatus, headPhoneCallStatus, mobilePhoneCallStatus, isMuting, bridgeStatus);
        }

        /// <summary>
        /// To check whether all terminals is in Idle state
        /// </summary>
        /// <returns>True if all terminals is in Idle state, otherwise false</returns>
        private bool IsDeviceIdle()
        {
            // The device counts as idle only when all three terminals report OnHook; any other
            // status on any terminal counts as busy.
            bool deviceIdleStatus = false;
            CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
            CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
            CallStatus mobilePhoneCallStatus =(CallStatus) DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
            if (softPhoneCallStatus == CallStatus.JCM_CST_OnHook &&
                headPhoneCallStatus == CallStatus.JCM_CST_OnHook &&
                mobilePhoneCallStatus == CallStatus.JCM_CST_OnHook)
            {
                deviceIdleStatus = true;
            }

            return deviceIdleStatus;
        }

        private void ShowCallManagerWindowDuringCall()
        {

            // Does nothing unless the show-during-call setting is on. An idle device sends restore
            // false. Any activity sends restore true, followed by shrink-after-call true.
            if (DeviceConfig.FenlarioShowCallManagerDuringCall)
            {
                if (IsDeviceIdle() == true)
                {
                    sendDataToApplicationManager(DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL, false);
                }
                else
                {
                    sendDataToApplicationManager(DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL, true);
                    sendDataToApplicationManager(DeviceParameterID.JCM_SHRINK_AFTER_CALL, true);
                }
            }
        }

        private void sendDataToApplicationManager(DeviceParameterID fParameterType, object fEventData)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            EventHandler<NotifyEventArgs> handler = AppManagerNotifyEvent;
            if (handler != null)
                handler(this, new NotifyEventArgs(fParameterType, fEventData));
        }

        private void SetCurrentLanguage()
        {
            // Logs the selection, then builds the localization culture from its name; a name
            // CultureInfo does not recognise throws here.
            string vLanguageLog = "Language: " + DeviceConfig.CyviTecLanguageSelected;
            _LogMgr.LogMessage(LogLevel.JCM_INFO, vLanguageLog);
            LocalizationManager.UICulture = new CultureInfo(DeviceConfig.CyviTecLanguageSelected.ToString());

            // If the information screen is showing, it is rebuilt with its current header and text
            // so it is shown again after the culture change.
            if (Workspaces.Contains(GeneralInfoViewVM))
            {
                ShowGeneralInfoViewScreen(GeneralInfoViewVM.HeaderText, GeneralInfoViewVM.InformationText, false);
            }
        }
        #endregion

        #region Public Functions
        public void InitDisplayController()
        {
            // Creates the long-lived child view models and the ringing list. This has to run
            // before InitializeDisplayController, ProcessApplicationData and the menu-facing
            // public methods, which use these objects without null checks.
            MenuVM = new MenuViewModel();
            // The static dispatcher is set before PhoneViewModel is constructed, so it is already
            // in place when that constructor runs.
            PhoneViewModel.CurrentDispatcher = _CurrentDispatcher;
            StatusBarVM = new StatusBarViewModel();
            PhoneViewVM = new PhoneViewModel();
            ListOfRingingViewStatus = new List<object>();
            // Wires the phone view and menu events to the handlers above. Because
            // InitDisplayController creates new instances, calling it again would drop the earlier
            // ones along with their subscriptions.
            PhoneViewVM.ParentViewModelNotifyEvent += PhoneViewVM_ParentViewModelNotifyEvent;
            MenuVM.ParentViewModelNotifyEvent += MenuVM_ParentViewModelNotifyEvent;

            //Device config
            DeviceConfig = DeviceConfiguration.DeviceConfigurationInstance;
            // DeviceConfig is assigned just above; from here on the menu is seeded from it and the
            // culture is applied.
            MenuVM.Language = DeviceConfig.CyviTecLanguageSelected;
            MenuVM.ShowWindowDuringCall = DeviceConfig.FenlarioShowCallManagerDuringCall;
            SetCurrentLanguage();
        }

        public string GetCurrentLanguage()
        {
          // Returns the culture name stored in DeviceConfig, which ShowOnlineHelp uses to find the
          // help file.
          return  DeviceConfig.CyviTecLanguageSelected;
        }

        public void InitializeDisplayController()
        {
            #region Call Collision
            // The ringing list is rebuilt from scratch because the analysis only appends. Its
            // result chooses the first screen: an empty list gives the phone view, and otherwise
            // the tag selects the single or multi-call ringing view.
            ListOfRingingViewStatus.Clear();
            CallCollisionAndNWayCallingStatus(ref _ListOfRingingViewStatus);

            if (ListOfRingingViewStatus.Count == 0)
            {
                ShowPhoneViewScreen();
            }
            else if (ListOfRingingViewStatus.Count != 0)
            {
                if (ListOfRingingViewStatus[0].ToString() == "Single")
                {
                    ShowRingingViewScreen();
                }
                else if (ListOfRingingViewStatus[0].ToString() == "Multiple")
                {
                    ShowNwayCallCollisionRingingViewScreen();
                }
            }
            #endregion

            #region Call Status Bar Area
            // The status-bar values are read in one block. The recording state is read only when
            // the device supports recording and otherwise stays false.
            int batteryStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_BATTERY_STATUS);
            bool isCharging = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_IS_CHARGING);
            bool isWirelessConnected = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_WIRELESS_CONNECTED);
            bool isMuting = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MUTE_STATUS);
            bool recordingStatus = false;
            bool isRecordingSupported = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RECORDING_SUPPORTED);
            if (isRecordingSupported == true)
            {
                recordingStatus = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RECORDING_STATE);
            }
            bool isAudioLinkOpen = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_AUDIO_LINK_STATUS);
            int audioLinkStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_AUDIO_LINK);
            bool conferenceStatus = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CONFERENCE_STATE);
            int dockedType = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_DOCKED_STATUS);
            bool DockedStatusSupported = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_DOCK_UNDOCK_SUPPORTED);
            int pluggedStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_PLUGGED_STATUS);

            //Update statsus bar
            StatusBarVM.UpdateBatteryStatus(isCharging, isWirelessConnected, batteryStatus);
            // 0xFF is the value used here for a device without dock support. The
            // battery-and-charging and dock-status cases in ProcessApplicationData use the same
            // value.
            if (DockedStatusSupported == true)
            {
                StatusBarVM.DockedType = dockedType;
            }
            else
            {
                StatusBarVM.DockedType = 0xFF;  //Dock module is disabled
            }
            StatusBarVM.MuteStatus = isMuting;
            StatusBarVM.ConferenceStatus = conferenceStatus;
            StatusBarVM.RecordingStatus = recordingStatus;
            
            // When the audio link is closed only the open flag changes, and AudioLinkStatus keeps
            // its previous value.
            if (isAudioLinkOpen == true)
            {
                StatusBarVM.AudioLinkStatus = (AudioLinkType)audioLinkStatus;
                StatusBarVM.AudioLinkOpenStatus = true;
            }
            else
            {
                StatusBarVM.AudioLinkOpenStatus = false;
            }
            #endregion

            #region Update Phone View Screen
            bool isEnableSP = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_SERVICE_ENABLE);
            bool isEnableHP = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_SERVICE_ENABLE);
            bool isEnableMSH = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MSH_SERVICE_ENABLE);

            // Feature flags reach the phone view before its target area is laid out.
            List<object> fListOfFeature = new List<object>();
            GetFeatureList(ref fListOfFeature);
            PhoneViewVM.UpdateFeatureList(fListOfFeature);

            // Enabled services are listed in the fixed order SP, HP, MSH. For example, with
            // softphone and mobile enabled the list is [SP, MSH] and count is 2.
            List<TargetType> targetList = new List<TargetType>();
            if (isEnableSP)
                targetList.Add(TargetType.SP);
            if (isEnableHP)
                targetList.Add(TargetType.HP);
            if (isEnableMSH)
                targetList.Add(TargetType.MSH);
            int count = targetList.Count;

            PhoneViewVM.SetTargetForPhoneStateArea(count, pluggedStatus, targetList);    
        
            #endregion

            // Menu state is reseeded from the device and from DeviceConfig on every
            // initialization, not only on the first.
            MenuVM.ToneSettingVisible = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_PRODUCT_SUPPORT_TONE_EFFECT);

            MenuVM.AlwaysOnTop = DeviceConfig.TopMost;
            MenuVM.Language = DeviceConfig.CyviTecLanguageSelected;
            MenuVM.ShowWindowDuringCall = DeviceConfig.FenlarioShowCallManagerDuringCall;
            int speakerVolume = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SPEAKER_VOLUME);
            MenuVM.SpeakerVolumeUpdate = speakerVolume;
            int toneSetting = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_DOCK_TONE);
            MenuVM.ToneSetting = toneSetting;
            // The menu label names the next action, so an active recording offers Disable
            // Recording.
            if (recordingStatus)
            {
                MenuVM.EnableRecording = "Disable Recording";
            }
            else
            {
                MenuVM.EnableRecording = "Enable Recording";
            }
            // Language is reapplied and call status pushed as the last steps, after every view
            // model has its device values.
            SetCurrentLanguage();
            UpdateCallStatus();
        }

        public void AddDevicesConnected(Dictionary<string, int> fDevice)
        {
            // Plain forwarding to the menu, which needs to exist already.
            MenuVM.AddDevicesConnected(fDevice);
        }

        public void EnableDisableDeviceConnected(int fDeviceID, bool IsEnabled)
        {
            MenuVM.EnableDisableDeviceConnected(fDeviceID,IsEnabled);
        }

        public void RemoveDevicesConnected(int fDeviceHandle)
        {
            // Losing the primary device disables the call options before the menu drops the entry;
            // any other handle only removes its entry.
            if (fDeviceHandle == DeviceConfig.HandleForPrimaryDeviceAttached)
            {
                MenuVM.EnableCallOptions = false;
            }
            MenuVM.RemoveDevicesConnected(fDeviceHandle);
        }

        public void ShowGeneralInfoViewScreen(string fHeaderText, string fInformationText, bool fButtonVisibility)
        {
            // Reuses the single GeneralInfoViewVM instance and its subscription, changing only its
            // texts and button visibility.
            this.Workspaces.Clear();          
            GeneralInfoViewVM.HeaderText = fHeaderText;
            GeneralInfoViewVM.InformationText = fInformationText;
            GeneralInfoViewVM.IsButtonVisible = fButtonVisibility;
            this.Workspaces.Add(GeneralInfoViewVM);
        }

        public void UpdateMenuSettings(string fLanguage, bool fShowWindowDuringCall, bool fTopmost)
        {
            //Update Menu View
            MenuVM.Language = fLanguage;
            // The language goes to DeviceConfig before SetCurrentLanguage, which reads it from
            // there. The show-during-call flag is set on the menu only, while topmost goes to both
            // DeviceConfig and the menu.
            DeviceConfig.CyviTecLanguageSelected = fLanguage;
            SetCurrentLanguage();
            MenuVM.ShowWindowDuringCall = fShowWindowDuringCall;
            DeviceConfig.TopMost = fTopmost;
            MenuVM.AlwaysOnTop = fTopmost;
        }
        
        public void ProcessApplicationData(object fSender, NotifyEventArgs fEventData)
        {
            // Each notification only names what changed. The current values are re-read from
            // DeviceConfig for the primary device, except for the caller-id case, which also uses
            // the payload. Unlisted parameters are ignored.
            DeviceParameterID paramType = fEventData.ParameterType;
            switch (paramType)
            {
                case DeviceParameterID.JCM_BATTERY_STATUS_CHANGED:
                    {
                        // UpdateBatteryStatus takes level, charging and wireless state together,
                        // so all three are re-read on a battery change.
                        int batteryValue = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_BATTERY_STATUS);
                        bool isCharging = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_IS_CHARGING);
                        bool isWirelessConnected = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_WIRELESS_CONNECTED);
                        StatusBarVM.UpdateBatteryStatus(isCharging, isWirelessConnected, batteryValue);
                    }
                    break;

                case DeviceParameterID.JCM_SET_USB_DOCK_TONE:
                    {
                        // A tone change refreshes the menu from the stored dock tone rather than
                        // from the payload.
                        int toneSetting = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_DOCK_TONE);
                        MenuVM.ToneSetting = toneSetting;
                    }
                    break;

                case DeviceParameterID.JCM_ALLTARGET_STATUS_CHANGED:
                    {
                        //Close the popup, if it is open while call status changed
                        PhoneViewVM.ClosePopupMenu();

                        //Only update active target for now.
                        TargetType activeTarget = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_RINGING_TERMINAL);
                        // The active target comes from the ringing-terminal value, and its own
                        // call status is chosen below. A target outside SP, HP and MSH updates the
                        // target but not the call-state area.
                        PhoneViewVM.UpdateTargetStatus(activeTarget);

                        bool isMuting = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MUTE_STATUS);
                        bool bridgeStatus = false;
                        int transferStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_CALL_CONTROL_SUPPORT_CALL_TRANSFER);
                        if ((activeTarget == TargetType.HP) && (transferStatus == 4))
                        {
                            bridgeStatus = true;
                        }

                        switch (activeTarget)
                        {                            
                            case TargetType.SP:
                                {
                                    CallStatus currentActiveTargetStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
                                    PhoneViewVM.UpdateCallStateArea(currentActiveTargetStatus, isMuting, bridgeStatus);
                                }
                                break;

                            case TargetType.HP:
                                {
                                    CallStatus currentActiveTargetStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
                                    PhoneViewVM.UpdateCallStateArea(currentActiveTargetStatus, isMuting, bridgeStatus);                                   
                                }
                                break;
                            case TargetType.MSH:
                                {
                                    CallStatus currentActiveTargetStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
                                    PhoneViewVM.UpdateCallStateArea(currentActiveTargetStatus, isMuting, bridgeStatus);
                                }
                                break;

                            default:
                                break;
                        }

                    }
                    break;

                case DeviceParameterID.JCM_CALLER_ID_CHANGED:
                    {
                        string phoneNumber = string.Empty;
                        // EventData has to be a boxed byte, because unboxing to byte fails for any
                        // other type. Index 0 is the softphone, 1 the headphone and 2 the mobile
                        // terminal.
                        byte targetIndex = (byte)fEventData.EventData;
                        switch (targetIndex)
                        {
                            case 0:
                                {
                                    CallStatus softPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS);
                                    // Bitwise test: the number is fetched only when the status
                                    // contains every bit of JCM_CST_Ringing, so a caller id
                                    // reported outside ringing leaves phoneNumber empty.
                                    if ((softPhoneCallStatus & CallStatus.JCM_CST_Ringing) == CallStatus.JCM_CST_Ringing)
                                    {
                                        phoneNumber = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_SP_CALLER_ID);
                                    }
                                }
                                break;
                            case 1:
                                {
                                    CallStatus headPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALL_STATUS);
                                    if ((headPhoneCallStatus & CallStatus.JCM_CST_Ringing) == CallStatus.JCM_CST_Ringing)
                                    {
                                        phoneNumber = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_HP_CALLER_ID);
                                    }
                                }
                                break;
                            case 2:
                                {
                                    CallStatus mobPhoneCallStatus = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MCL_CALL_STATUS);
                                    if ((mobPhoneCallStatus & CallStatus.JCM_CST_Ringing) == CallStatus.JCM_CST_Ringing)
                                    {
                                        phoneNumber = (string)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MSH_CALLER_ID);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                        // Null or empty numbers are dropped. Otherwise _IsRingingSingle picks the
                        // view model from the last ringing analysis, and a view that has not been
                        // built yet is skipped.
                        if (phoneNumber != null && phoneNumber != string.Empty)
                        {
                            if (_IsRingingSingle)
                            {
                                if (RingingViewVM != null)
                                {
                                    RingingViewVM.PhoneNumber = phoneNumber;
                                }
                            }
                            else
                            {
                                if (NWayCallCollisionRingingViewVM != null)
                                {
                                    NWayCallCollisionRingingViewVM.PhoneNumber = phoneNumber;
                                }
                            }
                        }
                    }
                    break;

                case DeviceParameterID.JCM_SPEAKER_VOLUME_CHANGED:
                    {
                        int speakerVolume = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SPEAKER_VOLUME);
                        // A volume change refreshes the menu from the stored speaker volume.
                        MenuVM.SpeakerVolumeUpdate = speakerVolume;                        
                    }
                    break;

                case DeviceParameterID.JCM_MUTE_STATUS_CHANGED:
                    {
                        bool isMute = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MUTE_STATUS);
                        StatusBarVM.MuteStatus = isMute;
                        // The mute state drives both the status-bar flag and a Muted or UnMuted
                        // label in the call-state area.
                        if (isMute)
                        {
                            PhoneViewVM.UpdateCallStateMuteStatus("Muted");
                        }
                        else
                        {
                            PhoneViewVM.UpdateCallStateMuteStatus("UnMuted");
                        }
                    }
                    break;

                case DeviceParameterID.JCM_BATTERY_AND_CHARING_STATUS_CHANGED:
                    {
                        bool dockedStatusSupported = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_DOCK_UNDOCK_SUPPORTED);
                        int dockedType = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_DOCKED_STATUS);
                        int batteryValue = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_BATTERY_STATUS);
                        bool isCharging = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_IS_CHARGING);
                        bool isWirelessConnected = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_WIRELESS_CONNECTED);
                        StatusBarVM.UpdateBatteryStatus(isCharging, isWirelessConnected, batteryValue);

                        // Uses the same dock rule as InitializeDisplayController, together with a
                        // full battery refresh.
                        if (dockedStatusSupported == true)
                        {
                            StatusBarVM.DockedType = dockedType;
                        }
                        else
                        {
                            StatusBarVM.DockedType = 0xFF;
                        }
                    }
                    break;

                case DeviceParameterID.JCM_DOCK_STATUS_CHANGED:
                    {
                        // A dock status change always shows not charging and the 0xFF dock value,
                        // whatever the device reports for those.
                        bool isCharging = false;
                        int batteryValue = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_BATTERY_STATUS);
                        bool isWirelessConnected = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_WIRELESS_CONNECTED);
                        StatusBarVM.UpdateBatteryStatus(isCharging, isWirelessConnected, batteryValue);

                        int dockedType = 0xFF;
                        StatusBarVM.DockedType = dockedType;
                    }
                    break;

                case DeviceParameterID.JCM_AUDIO_LINK_STATUS_CHANGED:
                    {
                        bool isAudioLinkOpen = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_AUDIO_LINK_STATUS);
                        int audioLinkValue = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_AUDIO_LINK);
                        // Uses the same open/closed rule as InitializeDisplayController: a closed
                        // link only clears the open flag.
                        if (isAudioLinkOpen == true)
                        {
                            StatusBarVM.AudioLinkStatus = (AudioLinkType)audioLinkValue;
                            StatusBarVM.AudioLinkOpenStatus = true;
                        }
                        else
                        {
                            StatusBarVM.AudioLinkOpenStatus = false;
                        }
                    }
                    break;

                case DeviceParameterID.JCM_CONFERENCE_STATE_CHANGED:
                    {
                        bool isInConference = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,DeviceConfigurationType.JCM_CNFG_MCL_CONFERENCE_STATE);
                        // Conference state is copied straight from the stored MCL conference flag.
                        StatusBarVM.ConferenceStatus = isInConference;
                    }
                    break;

                case DeviceParameterID.JCM_DEVICE_LOST:
                    {
                        // Re-runs the ringing analysis: the popup is closed, the code remembers
                        // whether a ringing list existed, and the list is rebuilt from the current
                        // statuses.
                        PhoneViewVM.ClosePopupMenu();
                        //Update call collison and n-way calling scenario
                        bool isNeedShowPhoneView = false;
                        // isNeedShowPhoneView records that a ringing list existed before the
                        // rebuild. The phone view then replaces the screen only if a ringing
                        // screen was up; otherwise the current screen is kept.
                        if (ListOfRingingViewStatus.Count != 0)
                        {
                            isNeedShowPhoneView = true;
                        }
                        ListOfRingingViewStatus.Clear();
                        CallCollisionAndNWayCallingStatus(ref _ListOfRingingViewStatus);
                        if (ListOfRingingViewStatus.Count == 0)
                        {
                            // With nothing ringing, the window restore and shrink requests go out
                            // first, then the menu and phone view get the fresh call status.
                            ShowCallManagerWindowDuringCall();                            
                            UpdateCallStatus();                            
                            if (isNeedShowPhoneView == true)
                            {
                                ShowPhoneViewScreen();
                            }
                        }
                        else
                        {
                            // With something ringing, the window is handled first and then the
                            // matching ringing screen is rebuilt from the new list.
                            ShowCallManagerWindowDuringCall();

                            if (ListOfRingingViewStatus.Count != 0)
                            {
                                if (ListOfRingingViewStatus[0].ToString() == "Single")
                                {
                                    ShowRingingViewScreen();
                                }
                                else if (ListOfRingingViewStatus[0].ToString() == "Multiple")
                                {
                                    ShowNwayCallCollisionRingingViewScreen();
                                }
                            }
                        }
                    }
                    break;

                case DeviceParameterID.JCM_AUDIO_PATH_CHANGED:
                    {
                        // Audio-path and call-via changes both just refresh the plugged status on
                        // the phone view.
                        int pluggedStatus= (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_PLUGGED_STATUS);
                        PhoneViewVM.UpdatePluggedStatus(pluggedStatus);
                    }
                    break;

                case DeviceParameterID.JCM_CALL_VIA_STATUS_CHANGED:
                    {
                        int pluggedStatus = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_PLUGGED_STATUS);
                        PhoneViewVM.UpdatePluggedStatus(pluggedStatus);
                    }
                    break;

                case DeviceParameterID.JCM_RECORDING_STATUS_CHANGED:
                    {
                        // A recording change updates the status bar and flips the menu label
                        // between the two strings that processGenericEventsforMenuItems matches.
                        bool recordingStatus = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_RECORDING_STATE);
                        StatusBarVM.RecordingStatus = recordingStatus;

                        if (recordingStatus)
                        {
                            MenuVM.EnableRecording = "Disable Recording";
                        }
                        else
                        {
                            MenuVM.EnableRecording = "Enable Recording";
                        }
                    }
                    break;

                default:
                    break;
            }
        }
        #endregion
    }
}
