/*
 * Drives a two-slot phone display: one target type sits in the foreground slot and another in the
 * right background slot, each with a PhoneStates value, plus an arc state drawn between them. The
 * owner first calls SetTargets with a plugged-status bitmask and the list of targets, and
 * UpdateFeatureList with the feature flags. Later, UpdatePluggedStatus and UpdatePhoneStateArea
 * recompute the slot states from plug changes and per-target call statuses. Commands bound to the
 * slots, the arc and a popup menu report user actions upward through ParentViewModelRaiseEvent.
 * PluggedStatus is the shared state most helpers read, with one HandleForPrimaryDeviceStatus bit
 * per target type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Practices.Composite.Presentation.Commands;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.Localization;
using System.Windows.Input;
using System.Windows;
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// Creating the ViewModel for TargetTwo user control
    /// Binding this ViewModel to TargetTwo User Control
    /// This is responsible for displaying Two Targets
    /// This has features commands Background phone execute,foreground Execute
    /// </summary>
    public class TwoTargetsViewModel : WorkspaceViewModel
    {
        #region Fields

        /// <summary>
        /// Popup entries, created on first use by UpdatePopupMenuItemList and then cleared and
        /// refilled on each call.
        /// </summary>
        private ThreadSafeObservableCollection<MenuItemViewModel > _PopupMenuItemList;
        /// <summary>
        /// Bound open state of the popup: set true once the list is filled and false as soon as an
        /// entry is chosen.
        /// </summary>
        private Boolean _IsPopMenuOpen = false;
        private TargetType _ForegroundPhone;
        private PhoneStates _ForegroundPhoneState;
        private TargetType _RightBackgroundPhone;
        private PhoneStates _RightBackgroundPhoneState;
        /// <summary>
        /// Connection shown between the two slots, derived from both call statuses by
        /// UpdateArcStatusByPhoneStates.
        /// </summary>
        private ArcType _ArcState;
        /// <summary>
        /// Feature flags from UpdateFeatureList; element 1 is read as a Boolean that decides
        /// whether the arc can be anything but InActive.
        /// </summary>
        private List<object> _FeatureList;
        #endregion

        #region  Constructor

        /// <summary>
        /// Default constructor, initializes the ViewModel to default values and 
        /// initialize the commands
        /// </summary>
        public TwoTargetsViewModel()
        {
            // The default layout puts Mid in front and High behind, both disabled with no arc,
            // until SetTargets and UpdatePhoneStateArea supply real data.
            ArcState = ArcType.InActive;
            RightBackgroundPhone = TargetType.High;
            RightBackgroundPhoneState = PhoneStates.Disabled;
            ForegroundPhone = TargetType.Mid;
            ForegroundPhoneState = PhoneStates.Disabled;
            // Commands are created here so that bindings can find them as soon as the view model
            // exists.
            this.InitializeCommands();
            this._FeatureList = new List<object>();
        }

        /// <summary>
        /// Sets both slots and the arc directly from the arguments; this constructor does not
        /// assign _FeatureList, so UpdateFeatureList must run before the arc is computed.
        /// </summary>
        public TwoTargetsViewModel(TargetType fRightBackgroundPhone, PhoneStates fRightBackgroundPhoneState,
            TargetType fForegroundPhone, PhoneStates fForegroundPhoneState, ArcType fArcState)
        {
            this.RightBackgroundPhone = fRightBackgroundPhone;
            this.RightBackgroundPhoneState = fRightBackgroundPhoneState;
            this.ForegroundPhone = fForegroundPhone;
            this.ForegroundPhoneState = fForegroundPhoneState;
            this.ArcState = fArcState;
            this.InitializeCommands();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Bitmask of the targets that are currently plugged in. UpdatePluggedStatus compares the
        /// new mask against it before overwriting it.
        /// </summary>
        public Int32 PluggedStatus { get; set; }
        public Boolean IsPopMenuOpen
        {
            get { return this._IsPopMenuOpen; }
            set
            {
                this._IsPopMenuOpen = value;
                this.OnPropertyChanged("IsPopMenuOpen");
            }
        }

        /// <summary>
        /// Gets sets the ForegroundPhone
        /// </summary>
        public TargetType ForegroundPhone
        {
            get { return this._ForegroundPhone; }
            // Each slot setter raises PropertyChanged on every assignment, even when the value is
            // unchanged, so repeated updates always reach the view.
            set
            {
                this._ForegroundPhone = value;
                this.OnPropertyChanged("ForegroundPhone");
            }
        }

        /// <summary>
        /// Gets sets the ForegroundPhoneState 
        /// </summary>
        public PhoneStates ForegroundPhoneState
        {
            get { return this._ForegroundPhoneState; }
            set
            {
                this._ForegroundPhoneState = value;
                this.OnPropertyChanged("ForegroundPhoneState");
            }
        }

        /// <summary>
        /// Gets sets the RightBackgroundPhone
        /// </summary>
        public TargetType RightBackgroundPhone
        {
            get { return this._RightBackgroundPhone; }
            set
            {
                this._RightBackgroundPhone = value;
                this.OnPropertyChanged("RightBackgroundPhone");
            }
        }

        /// <summary>
        /// Gets sets the rightBackgroundPhoneState 
        /// </summary>
        public PhoneStates RightBackgroundPhoneState
        {
            get { return this._RightBackgroundPhoneState; }
            set
            {
                this._RightBackgroundPhoneState = value;
                this.OnPropertyChanged("RightBackgroundPhoneState");
            }
        }
        /// <summary>
        /// Gets sets the ArcState, updates the arc status between the backgroundPhone and foreground phone
        /// </summary>
        public ArcType ArcState
        {
            get { return this._ArcState; }
            set
            {
                this._ArcState = value;
                this.OnPropertyChanged("ArcState");
            }
        }
        public ThreadSafeObservableCollection<MenuItemViewModel> PopupMenuItemList
        {
            get
            {
                return this._PopupMenuItemList;
            }
            set
            {
                this._PopupMenuItemList = value;
                this.OnPropertyChanged("PopupMenuItemList");
            }
        }
        
        /// <summary>
        /// Target types given to SetTargets. UpdateTargetStatus chooses the background slot from
        /// this list and iterates it, so it must be set before that call.
        /// </summary>
        public List<TargetType> ListOfTargets { get; set; }
        #endregion

        #region  Icomands

        /// <summary>
        /// Commands for the target phones, the arc and the popup menu
        /// </summary>
        public DelegateCommand<object> BackgroundPhoneCommand { get; private set; }
        public DelegateCommand<object> ForegroundPhoneCommand { get; private set; }
        public DelegateCommand<object> ArcCommand { get; private set; }
        public DelegateCommand<object> PopMenuItemCommand { get; private set; }
        
       

        #endregion
        #region Intialization

        /// <summary>
        /// Initiialize the commands for Touch and Mouse events and 
        /// assigns the corresponding delegate methods
        /// </summary>
        private void InitializeCommands()
        {
            //For foreground and backgroundPhonepoup
            BackgroundPhoneCommand = new DelegateCommand<object>
                (this.BackgroundPhoneExecute, this.CanBackgroundPhoneExecute);
            ForegroundPhoneCommand = new DelegateCommand<object>
                (this.ForegroundPhoneExecute, this.CanForegroundPhoneExecute);
            ArcCommand = new DelegateCommand<object>
                (this.ArcExecute, this.CanArcExecute);
            PopMenuItemCommand = new DelegateCommand<object>
                (this.PopMenuItemExecute, this.CanPopMenuItemExecute);
        }

        #endregion

        #region Private Helpers
        /// <summary>
        /// Returns Enabled when the target's bit is set in PluggedStatus and Disabled otherwise,
        /// including for any type other than Standard, High or Mid. Because it reads the stored
        /// mask, during UpdatePluggedStatus it reflects the state before the change.
        /// </summary>
        private PhoneStates UpdateIdleStateOfTheTarget(TargetType fTargetType)
        {
            PhoneStates pState = PhoneStates.Disabled;
            switch (fTargetType)
            {
                case TargetType.Standard:
                    if ((this.PluggedStatus & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET) == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET)
                    {
                        pState = PhoneStates.Enabled;
                    }
                    break;
                case TargetType.High:
                    if ((this.PluggedStatus & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET) == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET)
                    {
                        pState = PhoneStates.Enabled;
                    }
                    break;
                case TargetType.Mid:
                    if ((this.PluggedStatus & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET) == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET)
                    {
                        pState = PhoneStates.Enabled;
                    }
                    break;
                default:
                    break;
            }
            return pState;
        }
        /// <summary>
        /// Handles only exact bit combinations. For zero both slots are disabled, and for all three
        /// bits both are enabled. For one or two bits, each target is set through
        /// EnableDisablePhone, which only touches a slot that shows that target. Example: mask
        /// STANDARD|MID with Mid in front and High behind gives foreground Enabled and background
        /// Disabled. Values with any other bits fall to default and leave both states unchanged.
        /// </summary>
        private void UpdateIdleState(Int32 fPluggedStatus)
        {
            switch (fPluggedStatus)
            {
                case 0:
                    this.ForegroundPhoneState = PhoneStates.Disabled;
                    this.RightBackgroundPhoneState = PhoneStates.Disabled;
                    break;

                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Disabled);
                    break;
                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Disabled);
                    break;
                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Enabled);
                    break;
                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET |
                     (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Disabled);
                    break;

                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET |
                     (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Enabled);
                    break;

                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET |
                     (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET:
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Enabled);
                    break;
                case (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET |
                     (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET |
                     (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET:
                    this.ForegroundPhoneState = PhoneStates.Enabled;
                    this.RightBackgroundPhoneState = PhoneStates.Enabled;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Writes the state into whichever slot shows the given target, checking the foreground
        /// first; if neither slot shows it, nothing changes.
        /// </summary>
        private void EnableDisablePhone(TargetType fTypeOfPhone, PhoneStates fState)
        {
            switch (fTypeOfPhone)
            {
                case TargetType.Standard:
                    if (this.ForegroundPhone == TargetType.Standard)
                    {
                        this.ForegroundPhoneState = fState;
                    }
                    else if (this.RightBackgroundPhone == TargetType.Standard)
                    {
                        this.RightBackgroundPhoneState = fState;
                    }
                    break;
                case TargetType.High:
                    if (this.ForegroundPhone == TargetType.High)
                    {
                        this.ForegroundPhoneState = fState;
                    }
                    else if (this.RightBackgroundPhone == TargetType.High)
                    {
                        this.RightBackgroundPhoneState = fState;
                    }
                    break;
                case TargetType.Mid:
                    if (this.ForegroundPhone == TargetType.Mid)
                    {
                        this.ForegroundPhoneState = fState;
                    }
                    else if (this.RightBackgroundPhone == TargetType.Mid)
                    {
                        this.RightBackgroundPhoneState = fState;
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Maps a target to its plugged-status bit. Any other type gives 0, which adds nothing when
        /// the bits are combined with OR in ArcExecute.
        /// </summary>
        private Int32 GetTargetValue(TargetType fTargetType)
        {
            Int32 targetValue = 0;
            switch (fTargetType)
            {
                case TargetType.Standard :
                    targetValue = (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET;
                    break;
                case TargetType.High :
                    targetValue = (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET;
                    break;
                case TargetType.Mid :
                    targetValue = (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET;
                    break;
            }
            return targetValue;

        }
        /// <summary>
        /// Returns InActive at once when feature flag 1 is false. Otherwise it checks the listed
        /// foreground/background call-status pairs. The result is Bridged when both sides are
        /// Active or NWayCall, and UnBridged when an Active or NWayCall foreground meets a Parked
        /// or RemoteParkRing background. Every other pair gives InActive, for example Active with
        /// Held or Active with RemoteParked.
        /// </summary>
        private ArcType UpdateArcStatusByPhoneStates(CallStatus fForegroundCallStatus, CallStatus fBackgroundCallStatus)
        {
            ArcType arcType = ArcType.InActive;

            if (!(Boolean)this._FeatureList[1])
			    return arcType;            
			
            if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.Active)
                arcType = ArcType.Bridged;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.Parked)
                arcType = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.Idle && fBackgroundCallStatus == CallStatus.Idle)
                arcType = ArcType.InActive;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.RemoteParked)
                arcType = ArcType.InActive;
            else if (fForegroundCallStatus == CallStatus.NWayCall && fBackgroundCallStatus == CallStatus.Parked)
                arcType = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.NWayCall && fBackgroundCallStatus == CallStatus.Active)
                arcType = ArcType.Bridged;
			else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.NWayCall)
                arcType = ArcType.Bridged;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.RemoteParkRing)
                arcType = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.NWayCall && fBackgroundCallStatus == CallStatus.RemoteParkRing)
                arcType = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.NWayCall && fBackgroundCallStatus == CallStatus.NWayCall)
                arcType = ArcType.Bridged;
            return arcType;
        }
        /// <summary>
        /// Picks whichever of the three status arguments belongs to the given target; any other
        /// type yields Idle.
        /// </summary>
        private CallStatus GetCallStatus(TargetType fPhone,CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            CallStatus pPhoneStates = CallStatus.Idle;
            switch (fPhone)
            {
                case TargetType.Standard:
                    pPhoneStates = fSPCallStatus;
                    break;
                case TargetType.High:
                    pPhoneStates = fHPCallStatus;
                    break;
                case TargetType.Mid:
                    pPhoneStates = fMPCallStatus;
                    break;
                default:
                    break;
            }
            return pPhoneStates;
        }

        #endregion

        #region Public Function
        /// <summary>
        /// Stores the mask and the target list without refreshing the display; the next
        /// UpdatePhoneStateArea or UpdatePluggedStatus call uses them.
        /// </summary>
        public void SetTargets(Int32 fPluggedStatus, List<TargetType> fListOfTargetTypes)
        {
            this.PluggedStatus = fPluggedStatus;
            ListOfTargets = fListOfTargetTypes;
        }
        /// <summary>
        /// XOR of the old and new masks leaves only the bits that changed, and only the first
        /// changed bit in the order Standard, High, Mid is handled. Because PluggedStatus still
        /// holds the old mask, a Disabled result from UpdateIdleStateOfTheTarget means the target
        /// has just been plugged in. Example: old mask HIGH and new mask HIGH|MID give MID; Mid was
        /// not plugged, so its slot becomes Enabled or shows its current call.
        /// </summary>
        public void UpdatePluggedStatus(Int32 fTargetPluggedStatus)
        {
            Int32 TargetID = this.PluggedStatus ^ fTargetPluggedStatus;
            if ((TargetID & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET) == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET)
            {
                if (UpdateIdleStateOfTheTarget(TargetType.Standard) == PhoneStates.Disabled)
                {
                    PhoneStates pState =  PhoneStates.Enabled;
                    // The device configuration is asked for this target's current call. The Idle
                    // guard matters, because GetPhoneState would map Idle through the old mask and
                    // return Disabled for a target that was just plugged in.
                    CallStatus fCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                        (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached,
                        DeviceConfigurationType.PrimaryDeviceStandardCallStatus);
                    if (fCallStatus != CallStatus.Idle)
                        pState = GetPhoneState(TargetType.Standard, fCallStatus);
                    this.EnableDisablePhone(TargetType.Standard, pState);
                }
                else
                {
                    // The bit was set before, so this change is an unplug and the slot is
                    // disabled.
                    this.EnableDisablePhone(TargetType.Standard, PhoneStates.Disabled);
                }
            }
            else if ((TargetID & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET) == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET)
            {
                if (UpdateIdleStateOfTheTarget(TargetType.High) == PhoneStates.Disabled)
                {
                    PhoneStates pState = PhoneStates.Enabled;
                    CallStatus fCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                        (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, 
                        DeviceConfigurationType.PrimaryDeviceHighCallStatus);
                    if (fCallStatus != CallStatus.Idle)
                        pState = GetPhoneState(TargetType.High, fCallStatus);
                    this.EnableDisablePhone(TargetType.High, pState);
                }
                else
                {
                    this.EnableDisablePhone(TargetType.High, PhoneStates.Disabled);
                }
            }
            else if ((TargetID & (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET)  == (int)Enumerators.HandleForPrimaryDeviceStatus.HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET)
            {
                if (UpdateIdleStateOfTheTarget(TargetType.Mid) == PhoneStates.Disabled)
                {
                    PhoneStates pState = PhoneStates.Enabled;
                    CallStatus fCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                        (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached,
                        DeviceConfigurationType.PrimaryDeviceMidCallStatus);
                    if (fCallStatus != CallStatus.Idle)
                        pState = GetPhoneState(TargetType.Mid, fCallStatus);
                    this.EnableDisablePhone(TargetType.Mid, pState);
                }
                else
                {
                    this.EnableDisablePhone(TargetType.Mid, PhoneStates.Disabled);
                }
            }
            // The new mask is stored only after the comparisons, since every check above relies on
            // the old one.
            this.PluggedStatus = fTargetPluggedStatus;
        }

        /// <summary>
        /// Check if all the targets are in bridged state, used for disabling the split any key
        /// </summary>
        /// <param name="fPhoneStates"></param>
        /// <returns></returns>
        public Boolean GetAllTargetBridgingStatus(PhoneStates fPhoneStates)
        {
            // True only when the foreground slot is in the given state, which must be ActiveCall
            // or NWayCall, and the background slot is ActiveCall or NWayCall. Any other argument
            // returns false.
            Boolean fBridgeStatus = false;
            if (fPhoneStates == PhoneStates.ActiveCall)
            {
                if (ForegroundPhoneState == PhoneStates.ActiveCall && RightBackgroundPhoneState == PhoneStates.ActiveCall)
                {
                    fBridgeStatus = true;
                }
                else if (ForegroundPhoneState == PhoneStates.ActiveCall && RightBackgroundPhoneState == PhoneStates.NWayCall)
                {
                    fBridgeStatus = true;
                }                
            }
            else if (fPhoneStates == PhoneStates.NWayCall)
            {
                if (ForegroundPhoneState == PhoneStates.NWayCall && RightBackgroundPhoneState == PhoneStates.ActiveCall)
                {
                    fBridgeStatus = true;
                }
                else if (ForegroundPhoneState == PhoneStates.NWayCall && RightBackgroundPhoneState == PhoneStates.NWayCall)
                {
                    fBridgeStatus = true;
                }
            }
            return fBridgeStatus;
        }

        /// <summary>
        /// Keeps the list reference exactly as given; UpdateArcStatusByPhoneStates later reads
        /// element 1 of it.
        /// </summary>
        public void UpdateFeatureList(List<object> fFeatureList)
        {
			this._FeatureList = fFeatureList;        
		}

        /// <summary>
        /// The order matters: UpdateTargetStatus first decides which target sits in each slot, so
        /// the background status read next belongs to the new background target. The idle-based
        /// states it sets are then overwritten with call-based ones. The arc is computed from the
        /// raw call statuses, not from the slot states.
        /// </summary>
        public void UpdatePhoneStateArea(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            UpdateTargetStatus(fForegroundPhone);
            CallStatus fCallStatus = GetCallStatus(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
            this.ForegroundPhoneState = this.GetPhoneState(fForegroundPhone, fCallStatus);
            CallStatus fCallStatus2 = GetCallStatus(this.RightBackgroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
            this.RightBackgroundPhoneState = this.GetPhoneState(this.RightBackgroundPhone, fCallStatus2);
            this.ArcState = this.UpdateArcStatusByPhoneStates(fCallStatus, fCallStatus2);
        }

        /// <summary>
        /// Maps a call status to a slot state. Idle defers to the plugged bit, so an idle,
        /// unplugged target shows Disabled. Parked, RemoteParked and RemoteParkRing all show
        /// Parked. ServiceRequired, CriticalBattery, the two transfer statuses and any unknown
        /// value keep Enabled.
        /// </summary>
        public PhoneStates GetPhoneState(TargetType fTargetType, CallStatus fCallStatus)
        {
            PhoneStates pState = PhoneStates.Enabled;
            switch (fCallStatus)
            {
                case CallStatus.Idle:
                    pState = UpdateIdleStateOfTheTarget(fTargetType);
                    break;
                case CallStatus.Active:
                    pState = PhoneStates.ActiveCall;
                    break;
                case CallStatus.Held:
                    pState = PhoneStates.OnHold;
                    break;
                case CallStatus.NWayCall:
                    pState = PhoneStates.NWayCall;
                    break;
                case CallStatus.Parked:
                case CallStatus.RemoteParked:
                case CallStatus.RemoteParkRing:
                    pState = PhoneStates.Parked;
                    break;
                case CallStatus.ServiceRequired:
                    break;
                case CallStatus.CriticalBattery:
                    break;
                case CallStatus.TransferDeferred:
                    break;
                case CallStatus.TransferInProgress:
                    break;
                default:
                    break;
            }
            return pState;
        }
        /// <summary>
        /// Every listed target other than the foreground is assigned to the background in turn, so
        /// the last one wins: with Standard, High and Mid listed and Standard in front, Mid ends up
        /// behind. If the list holds only the foreground target, the background keeps its previous
        /// value. Idle states are then reapplied from PluggedStatus.
        /// </summary>
        public void UpdateTargetStatus(TargetType fForegroundPhone)
        {
            this.ForegroundPhone = fForegroundPhone;
            foreach (TargetType target in ListOfTargets )
            {
                if (target != fForegroundPhone)
                { 
                    this.RightBackgroundPhone = target;
                }
            }
            this.UpdateIdleState(this.PluggedStatus);
        }
        #endregion
        #region Action Methods

        /// <summary>
        /// Raising the event for background phone. 
        /// </summary>
        /// <param name="fParam"></param>
        public void BackgroundPhoneExecute(object fParam)
        {
            // Asks the parent to act on the background target, sending that target with
            // "ChangeTarget".
            this.ParentViewModelRaiseEvent(this.RightBackgroundPhone, "ChangeTarget");
        }

        /// <summary>
        /// Always allowed; no state here disables any of the four commands.
        /// </summary>
        public Boolean CanBackgroundPhoneExecute(object fParam)
        {
            return true;
        }

        public void ForegroundPhoneExecute(object fParam)
        {
            // Sends the foreground target together with its current state name, so the parent can
            // respond according to what the slot shows.
            this.ParentViewModelRaiseEvent(this.ForegroundPhone, this.ForegroundPhoneState.ToString());
        }

        public Boolean CanForegroundPhoneExecute(object fParam)
        {
            return true;
        }
        /// <summary>
        /// Bridged sends 0. UnBridged sends the OR of both targets' bits, for example STANDARD|HIGH
        /// with Standard in front and High behind. InActive also sends 0. The parent receives the
        /// value with "SetBridge".
        /// </summary>
        public void ArcExecute(object fParam)
        {
            Int32 fag = 0;
            if (this.ArcState == ArcType.Bridged)
            {                
                fag = 0;
            }
            else if (this.ArcState == ArcType.UnBridged)
            {
                fag = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            }
            this.ParentViewModelRaiseEvent(fag, "SetBridge");
        }

        public Boolean CanArcExecute(object fParam)
        {
            return true;
        }

        /// <summary>
        /// Popup Menu Item execute method 
        /// </summary>
        /// <param name="fParam"></param>
        public void PopMenuItemExecute(object fParam)
        {
            // The popup is closed before the selection goes upward with "Popup" and the chosen
            // value as text.
            this.IsPopMenuOpen = false;
            this.ParentViewModelRaiseEvent(this, new AppDataEventArgs("Popup", fParam.ToString()));
        }

        public Boolean CanPopMenuItemExecute(object fParam)
        {
            return true;
        }
        
      /// <summary>
      /// Reuses one collection, creating it only on the first call, and opens the popup once every
      /// option has been added.
      /// </summary>
      public void UpdatePopupMenuItemList(List<String> fListOfOptions)
        {  
           
           if (this.PopupMenuItemList == null)
                this.PopupMenuItemList = new ThreadSafeObservableCollection<MenuItemViewModel>();
            this.PopupMenuItemList.Clear();
            foreach (String strHeader in fListOfOptions)
            { 
               
                // Each option string is used as a resource key: its localized text becomes the
                // header, and the key itself becomes the Value that PopMenuItemExecute sends on.
                // Every item shares PopMenuItemCommand.
                PopupMenuItemList.Add(new MenuItemViewModel()
                    {
                        HeaderText = LocalizationManager.ResourceManager.GetObject(strHeader).ToString(),
                        Value = strHeader.ToString(),
                        IsChecked = false,
                        IsEnabled = true,
                        Command = this.PopMenuItemCommand
                    });
               
            }
            this.IsPopMenuOpen = true;
        }
        #endregion
       
    }
}
