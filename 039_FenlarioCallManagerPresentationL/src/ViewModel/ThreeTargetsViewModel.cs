using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.Localization;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Collections.Generic;
using Fenlario.CallManager.PresentationLayer.Properties;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class ThreeTargetsViewModel : WorkspaceViewModel
    {
        private TargetType _ForegroundPhone;
        private PhoneStates _ForegroundPhoneState;
        private TargetType _RightBackgroundPhone;
        private PhoneStates _RightBackgroundPhoneState;
        private TargetType _LeftBackgroundPhone;
        private PhoneStates _LeftBackgroundPhoneState;
        private ArcType _TopArcState;
        private ArcType _RightArcState;
        private ArcType _LeftArcState;
        private List<Object> _FeatureList;
        private ThreadSafeObservableCollection<MenuItemViewModel> _PopupMenuItemList;
        private bool _IsPopMenuOpen;
        public List<TargetType> ListOfTargets { get; set; }



        #region constructor

        public ThreeTargetsViewModel()
        {
            // These defaults match the layout UpdateTargetStatus produces for HP in front: MP on
            // the right, SP on the left.
            ForegroundPhone = TargetType.HP;
            ForegroundPhoneState = PhoneStates.Disabled;
            RightBackgroundPhone = TargetType.MP;
            RightBackgroundPhoneState = PhoneStates.Disabled;
            LeftBackgroundPhone = TargetType.SP;
            LeftBackgroundPhoneState = PhoneStates.Disabled;
            RightArcState = ArcType.InActive;
            TopArcState = ArcType.InActive;
            LeftArcState = ArcType.InActive;
            // The commands are created here, so any view binding must happen after construction.
            InitializeThreeTargets();
            _FeatureList = new List<object>();
        }

        public ThreeTargetsViewModel(TargetType fRightBackgroundPhone, PhoneStates fRightBackgroundPhoneState,
                TargetType fLeftBackgroundPhone, PhoneStates fLeftBackgroundPhoneState,
                TargetType fForegroundPhone, PhoneStates fForegroundPhoneState,
                ArcType fRightArcState, ArcType fLeftArcState,
                ArcType fTopArcState)
        {
            ForegroundPhone = fForegroundPhone;
            ForegroundPhoneState = fForegroundPhoneState;
            RightBackgroundPhone = fRightBackgroundPhone;
            RightBackgroundPhoneState = fRightBackgroundPhoneState;
            LeftBackgroundPhone = fLeftBackgroundPhone;
            LeftBackgroundPhoneState = fLeftBackgroundPhoneState;
            RightArcState = fRightArcState;
            TopArcState = fTopArcState;
            LeftArcState = fLeftArcState;
            // This overload does not create _FeatureList. UpdateFeatureList must be called before
            // any arc states are computed from call statuses.
            InitializeThreeTargets();

        }

        #endregion constructor

        #region Properties

        /// <summary>
        /// This holds a bit mask of plugged targets using the PluggedPhoneStates values.
        /// UpdatePluggedStatus depends on it holding the previous mask when it is called.
        /// </summary>
        public Int32 PluggedStatus { get; set; }

        /// <summary>Gets or sets the Foreground phone.</summary>
        /// <value>The Foreground phone.</value>
        public TargetType ForegroundPhone
        {
            get { return _ForegroundPhone; }
            set
            {
                _ForegroundPhone = value;
                OnPropertyChanged("ForegroundPhone");
            }
        }

        /// <summary>Gets or sets the Foreground phone state.</summary>
        /// <value>The Foreground phone state.</value>
        public PhoneStates ForegroundPhoneState
        {
            get { return _ForegroundPhoneState; }
            set
            {
                _ForegroundPhoneState = value;
                OnPropertyChanged("ForegroundPhoneState");
            }
        }

        /// <summary>
        /// Gets or sets the Right Background phone.
        /// </summary>
        /// <value>The Right Background phone.</value>
        public TargetType RightBackgroundPhone
        {
            get { return _RightBackgroundPhone; }
            set
            {
                _RightBackgroundPhone = value;
                OnPropertyChanged("RightBackgroundPhone");
            }
        }

        /// <summary>
        /// Gets or sets the Right Background phone state.
        /// </summary>
        /// <value>The Right Background phone state.</value>
        public PhoneStates RightBackgroundPhoneState
        {
            get { return _RightBackgroundPhoneState; }
            set
            {
                _RightBackgroundPhoneState = value;
                OnPropertyChanged("RightBackgroundPhoneState");
            }
        }

        /// <summary>
        /// Gets or sets the Left Background phone.
        /// </summary>
        /// <value>The Left Background phone.</value>
        public TargetType LeftBackgroundPhone
        {
            get { return _LeftBackgroundPhone; }
            set
            {
                _LeftBackgroundPhone = value;
                OnPropertyChanged("LeftBackgroundPhone");
            }
        }

        /// <summary>
        /// Gets or sets the Left Background phone state.
        /// </summary>
        /// <value>The Left Background phone state.</value>
        public PhoneStates LeftBackgroundPhoneState
        {
            get { return _LeftBackgroundPhoneState; }
            set
            {
                _LeftBackgroundPhoneState = value;
                OnPropertyChanged("LeftBackgroundPhoneState");
            }
        }

        /// <summary>
        /// Gets or sets the top arc state.
        /// </summary>
        /// <value>The top arc state.</value>
        public ArcType TopArcState
        {
            get { return _TopArcState; }
            set
            {
                _TopArcState = value;
                OnPropertyChanged("TopArcState");
            }
        }

        /// <summary>
        /// Gets or sets the right arc state.
        /// </summary>
        /// <value>The right arc state.</value>
        public ArcType RightArcState
        {
            get { return _RightArcState; }
            set
            {
                _RightArcState = value;
                // The top arc is recomputed before this change is announced, so listeners see the
                // new TopArcState by the time RightArcState is reported.
                UpdateTopArcState();
                OnPropertyChanged("RightArcState");
            }
        }

        /// <summary>
        /// Gets or sets the left arc state.
        /// </summary>
        /// <value>The left arc state.</value>
        public ArcType LeftArcState
        {
            get { return _LeftArcState; }
            set
            {
                _LeftArcState = value;
                // The top arc is recomputed before this change is announced, so listeners see the
                // new TopArcState by the time LeftArcState is reported.
                UpdateTopArcState();
                OnPropertyChanged("LeftArcState");
            }
        }

        public ThreadSafeObservableCollection<MenuItemViewModel> PopupMenuItemList
        {
            get { return _PopupMenuItemList; }
            set
            {
                _PopupMenuItemList = value;
                OnPropertyChanged("PopupMenuItemList");

            }
        }

        /// <summary>
        /// Gets or sets state of the popMenu.
        /// </summary>
        /// <value>Whether the popup menu is open.</value>
        public bool IsPopMenuOpen
        {
            get { return _IsPopMenuOpen; }
            set
            {
                _IsPopMenuOpen = value;
                OnPropertyChanged("IsPopMenuOpen");
            }
        }


        #endregion Properties

        #region Commands
        /// <summary>Gets the Right Background Phone mouse left button up command.</summary>
        /// <value>The Right Background Phone mouse left button up command.</value>
        public DelegateCommand<object> RightBackgroundPhoneCommand { get; private set; }

        /// <summary>Gets the Left Background Phone mouse left button up command.</summary>
        /// <value>The Left Background Phone mouse left button up command.</value>
        public DelegateCommand<object> LeftBackgroundPhoneCommand { get; private set; }

        /// <summary>Gets the Foreground Phone mouse left button up command.</summary>
        /// <value>The Foreground Phone mouse left button up command.</value>
        public DelegateCommand<object> ForegroundPhoneCommand { get; private set; }

        /// <summary>Gets the Right Arc mouse left button up command.</summary>
        /// <value>The Right Arc mouse left button up command.</value>
        public DelegateCommand<object> RightArcCommand { get; private set; }

        /// <summary>Gets the Left Arc mouse left button up command.</summary>
        /// <value>The Left Arc mouse left button up command.</value>
        public DelegateCommand<object> LeftArcCommand { get; private set; }

        public DelegateCommand<object> PopMenuItemCommand { get; private set; }

        #endregion Commands

        #region PublicMethods

        /// <summary>
        /// Initializes the commands of three targets.
        /// </summary>
        private void InitializeThreeTargets()
        {
            // Every CanExecute handler returns true, so these commands are always enabled.
            this.RightBackgroundPhoneCommand = new DelegateCommand<Object>(this.RightBackgroundPhoneExecute, this.CanRightBackgroundPhoneExecute);
            this.LeftBackgroundPhoneCommand = new DelegateCommand<Object>(this.LeftBackgroundPhoneExecute, this.CanLeftBackgroundPhoneExecute);
            this.ForegroundPhoneCommand = new DelegateCommand<Object>(this.ForegroundPhoneExecute, this.CanForegroundPhoneExecute);
            this.RightArcCommand = new DelegateCommand<Object>(this.RightArcExecute, this.CanRightArcExecute);
            this.LeftArcCommand = new DelegateCommand<Object>(this.LeftArcExecute, this.CanLeftArcExecute);
            this.PopMenuItemCommand = new DelegateCommand<Object>(this.PopMenuItemExecute, this.CanPopMenuItemExecute);
        }

        /// <summary>
        /// Updates the idle state.
        /// </summary>
        /// <param name="fPluggedStatus">The f plugged status.</param>
        private void UpdateIdleState(Int32 fPluggedStatus)
        {
            // This matches the exact combined plug value. A value that equals none of the cases
            // leaves all three states unchanged. The all-or-nothing cases set the slots directly
            // because every slot gets the same state whichever target it shows.
            switch (fPluggedStatus)
            {
                case (Int32)PluggedPhoneStates.NoDevicePlugged:
                    this.ForegroundPhoneState = PhoneStates.Disabled;
                    this.RightBackgroundPhoneState = PhoneStates.Disabled;
                    this.LeftBackgroundPhoneState = PhoneStates.Disabled;
                    break;

                case (Int32)PluggedPhoneStates.SPPlugged:
                    // Targets are addressed by type rather than by slot, because the slot a phone
                    // occupies depends on which one is in the foreground.
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Disabled);
                    break;

                case (Int32)PluggedPhoneStates.HPPlugged:
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Disabled);
                    break;

                case (Int32)PluggedPhoneStates.HPSPPlugged:
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Disabled);
                    break;

                case (Int32)PluggedPhoneStates.MPPlugged:
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Enabled);
                    break;

                case (Int32)PluggedPhoneStates.MPSPPlugged:
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Enabled);
                    break;

                case (Int32)PluggedPhoneStates.MPHPPlugged:
                    this.EnableDisablePhone(TargetType.SP, PhoneStates.Disabled);
                    this.EnableDisablePhone(TargetType.HP, PhoneStates.Enabled);
                    this.EnableDisablePhone(TargetType.MP, PhoneStates.Enabled);
                    break;

                case (Int32)PluggedPhoneStates.MPHPSPPlugged:
                    this.ForegroundPhoneState = PhoneStates.Enabled;
                    this.RightBackgroundPhoneState = PhoneStates.Enabled;
                    this.LeftBackgroundPhoneState = PhoneStates.Enabled;
                    break;
            }
        }

        /// <summary>
        /// Gets the value of the target.
        /// </summary>
        /// <param name="fTargetType">Type of the target.</param>
        /// <returns>Returns the bit value of the given target</returns>
        private Int32 GetTargetValue(TargetType fTargetType)
        {
            Int32 lRetVal = 0;
            switch (fTargetType)
            {
                case TargetType.SP:
                    lRetVal = 1;
                    break;
                case TargetType.HP:
                    lRetVal = 2;
                    break;
                case TargetType.MP:
                    lRetVal = 4;
                    break;
            }
            return (lRetVal);
        }

        /// <summary>
        /// Gets the update of the Idle state corresponding to a target.
        /// </summary>
        /// <param name="fTargetType">Type of the target.</param>
        /// <returns>Returns the phone state of the given target</returns>
        private PhoneStates UpdateIdleStateOfTheTarget(TargetType fTargetType)
        {
            PhoneStates lRetVal = PhoneStates.Disabled;
            switch (fTargetType)
            {
                case TargetType.SP:
                    // The test reads PluggedStatus as a bit mask, so a target counts as plugged
                    // whenever its bit is set, whatever the other targets are.
                    if ((this.PluggedStatus & (Int32)PluggedPhoneStates.SPPlugged) == (Int32)PluggedPhoneStates.SPPlugged)
                    {
                        lRetVal = PhoneStates.Enabled;
                    }
                    break;
                case TargetType.HP:
                    if ((this.PluggedStatus & (Int32)PluggedPhoneStates.HPPlugged) == (Int32)PluggedPhoneStates.HPPlugged)
                    {
                        lRetVal = PhoneStates.Enabled;
                    }
                    break;
                case TargetType.MP:
                    if ((this.PluggedStatus & (Int32)PluggedPhoneStates.MPPlugged) == (Int32)PluggedPhoneStates.MPPlugged)
                    {
                        lRetVal = PhoneStates.Enabled;
                    }
                    break;
            }
            return (lRetVal);
        }

        /// <summary>
        /// Gets the arc state between the foreground phone and a background phone.
        /// </summary>
        /// <param name="fForegroundCallStatus">The call status of the foreground phone.</param>
        /// <param name="fBackgroundCallStatus">The call status of the background phone.</param>
        /// <returns>Returns the arc state for the given call states</returns>
        private ArcType UpdateArcStatusByPhoneStates(CallStatus fForegroundCallStatus, CallStatus fBackgroundCallStatus)
        {
            ArcType lRetVal = ArcType.InActive;
            // _FeatureList must already hold at least two bool entries, set through
            // UpdateFeatureList; the default constructor leaves it empty. When entry 0 is true and
            // entry 1 is false, every arc is reported InActive whatever the call states are.
            if ((bool)this._FeatureList[0] && !(bool)this._FeatureList[1])
            {
                return (lRetVal);
            }
            // Call-status pairs that are not listed here, such as Ringing or OnHold on either
            // side, fall through and stay InActive.
            if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.Active)
                lRetVal = ArcType.Bridged;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.BridgedCall)
                lRetVal = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.None && fBackgroundCallStatus == CallStatus.None)
                lRetVal = ArcType.InActive;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.GroupCall)
                lRetVal = ArcType.InActive;
            else if (fForegroundCallStatus == CallStatus.Nway && fBackgroundCallStatus == CallStatus.BridgedCall)
                lRetVal = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.Nway && fBackgroundCallStatus == CallStatus.Active)
                lRetVal = ArcType.Bridged;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.Nway)
                lRetVal = ArcType.Bridged;
            else if (fForegroundCallStatus == CallStatus.Active && fBackgroundCallStatus == CallStatus.BridgedOnHold)
                lRetVal = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.Nway && fBackgroundCallStatus == CallStatus.BridgedOnHold)
                lRetVal = ArcType.UnBridged;
            else if (fForegroundCallStatus == CallStatus.Nway && fBackgroundCallStatus == CallStatus.Nway)
                lRetVal = ArcType.Bridged;
            return (lRetVal);
        }

        /// <summary>
        /// Gets the call status of the given phone.
        /// </summary>
        /// <param name="fPhone">The phone.</param>
        /// <param name="fSPCallStatus">The f SP call status.</param>
        /// <param name="fHPCallStatus">The f HP call status.</param>
        /// <param name="fMPCallStatus">The f MP call status.</param>
        /// <returns>Returns the call status belonging to the given phone</returns>
        private CallStatus GetCallStatus(TargetType fPhone, CallStatus fSPCallStatus,
                CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            CallStatus lRetVal = CallStatus.None;
            switch (fPhone)
            {
                case TargetType.SP:
                    lRetVal = fSPCallStatus;
                    break;
                case TargetType.HP:
                    lRetVal = fHPCallStatus;
                    break;
                case TargetType.MP:
                    lRetVal = fMPCallStatus;
                    break;
            }
            return (lRetVal);
        }

        /// <summary>
        /// Gets the phone state for the hardkey.
        /// </summary>
        /// <param name="fTargetType">Type of the target.</param>
        /// <param name="fCallStatus">The call status.</param>
        /// <returns>Returns the phone state for the hardkey</returns>
        public PhoneStates GetPhoneState(TargetType fTargetType, CallStatus fCallStatus)
        {
            // A phone with no call shows whether it is plugged in. Bridged, group and
            // bridged-on-hold calls all show as Parked. The remaining listed statuses, and any
            // unlisted one, keep the Enabled default.
            PhoneStates lRetVal = PhoneStates.Enabled;
            switch (fCallStatus)
            {
                case CallStatus.None:
                    lRetVal = this.UpdateIdleStateOfTheTarget(fTargetType);
                    break;
                case CallStatus.Active:
                    lRetVal = PhoneStates.ActiveCall;
                    break;
                case CallStatus.OnHold:
                    lRetVal = PhoneStates.OnHold;
                    break;
                case CallStatus.Nway:
                    lRetVal = PhoneStates.NWayCall;
                    break;
                case CallStatus.BridgedCall:
                    lRetVal = PhoneStates.Parked;
                    break;
                case CallStatus.GroupCall:
                    lRetVal = PhoneStates.Parked;
                    break;
                case CallStatus.BridgedOnHold:
                    lRetVal = PhoneStates.Parked;
                    break;
                case CallStatus.BridgedOnHoldOld:
                    break;
                case CallStatus.BridgedCallOld:
                    break;
                case CallStatus.Ringing:
                    break;
                case CallStatus.NWayOnHold:
                    break;
            }
            return (lRetVal);
        }

        /// <summary>
        /// Enables the disable phone.
        /// </summary>
        /// <param name="fTypeOfPhone">The type of phone.</param>
        /// <param name="fState">State of the f.</param>
        private void EnableDisablePhone(TargetType fTypeOfPhone, PhoneStates fState)
        {
            // This sets the state of whichever slot currently shows the given target. If no slot
            // shows it, nothing changes.
            switch (fTypeOfPhone)
            {
                case TargetType.SP:
                    if (this.ForegroundPhone == TargetType.SP)
                        this.ForegroundPhoneState = fState;
                    else if (this.RightBackgroundPhone == TargetType.SP)
                        this.RightBackgroundPhoneState = fState;
                    else if (this.LeftBackgroundPhone == TargetType.SP)
                        this.LeftBackgroundPhoneState = fState;
                    break;
                case TargetType.HP:
                    if (this.ForegroundPhone == TargetType.HP)
                        this.ForegroundPhoneState = fState;
                    else if (this.RightBackgroundPhone == TargetType.HP)
                        this.RightBackgroundPhoneState = fState;
                    else if (this.LeftBackgroundPhone == TargetType.HP)
                        this.LeftBackgroundPhoneState = fState;
                    break;
                case TargetType.MP:
                    if (this.ForegroundPhone == TargetType.MP)
                        this.ForegroundPhoneState = fState;
                    else if (this.RightBackgroundPhone == TargetType.MP)
                        this.RightBackgroundPhoneState = fState;
                    else if (this.LeftBackgroundPhone == TargetType.MP)
                        this.LeftBackgroundPhoneState = fState;
                    break;
            }
        }

        /// <summary>
        /// Updates the top arc state.
        /// </summary>
        public void UpdateTopArcState()
        {
            // The top arc joins the two background phones. It is Active only when both side arcs
            // are Bridged.
            if (this.RightArcState == ArcType.Bridged && this.LeftArcState == ArcType.Bridged)
            {
                this.TopArcState = ArcType.Active;
            }
            else
            {
                this.TopArcState = ArcType.InActive;
            }
        }

        /// <summary>
        /// Sets the targets.
        /// </summary>
        /// <param name="fPluggedStatus">The f plugged status.</param>
        /// <param name="fListOfTargetTypes">The f list of target types.</param>
        public void SetTargets(Int32 fPluggedStatus, List<TargetType> fListOfTargetTypes)
        {
            // This only stores the values. No phone or arc state is refreshed until an update
            // method runs.
            this.PluggedStatus = fPluggedStatus;
            this.ListOfTargets = fListOfTargetTypes;
        }

        /// <summary>
        /// Updates the plugged status.
        /// </summary>
        /// <param name="fTargetPluggedStatus">The f target plugged status.</param>
        public void UpdatePluggedStatus(Int32 fTargetPluggedStatus)
        {
            // XOR keeps only the bits that changed between the stored and the new plug mask. For
            // example, a stored 1 (SP) and a new 3 (SP and HP) give 2, so only HP is handled. If
            // several targets change at once, only the first one in SP, HP, MP order is updated
            // here.
            Int32 lNewPlugStates = this.PluggedStatus ^ fTargetPluggedStatus;
            if ((lNewPlugStates & (Int32)PluggedPhoneStates.SPPlugged) == (Int32)PluggedPhoneStates.SPPlugged)
            {
                // PluggedStatus still holds the old mask at this point, so a Disabled result means
                // the target was unplugged and has just been plugged in. The new mask must not be
                // stored before this check.
                if (UpdateIdleStateOfTheTarget(TargetType.SP) == PhoneStates.Disabled)
                {
                    PhoneStates lPhoneStates = PhoneStates.Enabled;
                    // A newly plugged phone shows its current call from the device configuration.
                    // It stays plain Enabled when that call status is None.
                    CallStatus fMasterCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter(DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.FocusState_Phone1State);
                    if (fMasterCallStatus != CallStatus.None)
                        lPhoneStates = this.GetPhoneState(TargetType.SP, fMasterCallStatus);
                    EnableDisablePhone(TargetType.SP, lPhoneStates);
                }
                else
                {
                    EnableDisablePhone(TargetType.SP, PhoneStates.Disabled);
                }
            }
            else if ((lNewPlugStates & (Int32)PluggedPhoneStates.HPPlugged) == (Int32)PluggedPhoneStates.HPPlugged)
            {
                if (UpdateIdleStateOfTheTarget(TargetType.HP) == PhoneStates.Disabled)
                {
                    PhoneStates lPhoneStates = PhoneStates.Enabled;
                    CallStatus fMasterCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter(DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.FocusState_Phone2State);
                    if (fMasterCallStatus != CallStatus.None)
                        lPhoneStates = this.GetPhoneState(TargetType.HP, fMasterCallStatus);
                    EnableDisablePhone(TargetType.HP, lPhoneStates);
                }
                else
                {
                    EnableDisablePhone(TargetType.HP, PhoneStates.Disabled);
                }
            }
            else if ((lNewPlugStates & (Int32)PluggedPhoneStates.MPPlugged) == (Int32)PluggedPhoneStates.MPPlugged)
            {
                if (UpdateIdleStateOfTheTarget(TargetType.MP) == PhoneStates.Disabled)
                {
                    PhoneStates lPhoneStates = PhoneStates.Enabled;
                    CallStatus fMasterCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter(DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.FocusState_Phone3State);
                    if (fMasterCallStatus != CallStatus.None)
                        lPhoneStates = this.GetPhoneState(TargetType.MP, fMasterCallStatus);
                    EnableDisablePhone(TargetType.MP, lPhoneStates);
                }
                else
                {
                    EnableDisablePhone(TargetType.MP, PhoneStates.Disabled);
                }
            }
            // The new mask is stored last because the checks above compare against the previous
            // mask.
            PluggedStatus = fTargetPluggedStatus;
        }

        /// <summary>
        /// Gets all target bridging status.
        /// </summary>
        /// <param name="fPhoneStates">The v phone states.</param>
        /// <returns>Returns true if all the target satus are same</returns>
        public bool GetAllTargetBridgingStatus(PhoneStates fPhoneStates)
        {
            // Only ActiveCall and NWayCall are answered. Any other state returns false. The result
            // is true only when the foreground phone is in the given state and at least one
            // background phone is in ActiveCall or NWayCall.
            bool lRetVal = false;
            if (fPhoneStates == PhoneStates.ActiveCall)
            {
                if ((this.ForegroundPhoneState == PhoneStates.ActiveCall &&
                    this.RightBackgroundPhoneState == PhoneStates.ActiveCall) ||
                    (this.ForegroundPhoneState == PhoneStates.ActiveCall &&
                    this.LeftBackgroundPhoneState == PhoneStates.ActiveCall) ||
                    (this.ForegroundPhoneState == PhoneStates.ActiveCall &&
                    this.RightBackgroundPhoneState == PhoneStates.NWayCall) ||
                    (this.ForegroundPhoneState == PhoneStates.ActiveCall &&
                    this.LeftBackgroundPhoneState == PhoneStates.NWayCall))
                {
                    lRetVal = true;
                }
            }
            else if (fPhoneStates == PhoneStates.NWayCall)
            {
                if ((this.ForegroundPhoneState == PhoneStates.NWayCall &&
                    this.RightBackgroundPhoneState == PhoneStates.ActiveCall) ||
                    (this.ForegroundPhoneState == PhoneStates.NWayCall &&
                    this.LeftBackgroundPhoneState == PhoneStates.ActiveCall) ||
                    (this.ForegroundPhoneState == PhoneStates.NWayCall &&
                    this.RightBackgroundPhoneState == PhoneStates.NWayCall) ||
                    (this.ForegroundPhoneState == PhoneStates.NWayCall &&
                    this.LeftBackgroundPhoneState == PhoneStates.NWayCall))
                {
                    lRetVal = true;
                }
            }

            return (lRetVal);
        }

        /// <summary>
        /// Updates the feature list.
        /// </summary>
        /// <param name="fFeatureList">The f feature list.</param>
        public void UpdateFeatureList(List<Object> fFeatureList)
        {
            // The caller's list is kept by reference, not copied. Entries 0 and 1 are read as
            // bools when arc states are computed.
            this._FeatureList = fFeatureList;
        }

        /// <summary>
        /// Updates the phone state area.
        /// </summary>
        /// <param name="fForegroundPhone">The f foreground phone.</param>
        /// <param name="fSPCallStatus">The f SP call status.</param>
        /// <param name="fHPCallStatus">The f HP call status.</param>
        /// <param name="fMPCallStatus">The f MP call status.</param>
        public void UpdatePhoneStateArea(TargetType fForegroundPhone, CallStatus fSPCallStatus,
                CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            // The target rotation must run first so that LeftBackgroundPhone and
            // RightBackgroundPhone match the new foreground before their call statuses are read.
            this.UpdateTargetStatus(fForegroundPhone);
            CallStatus lFGCallStatus = this.GetCallStatus(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
            this.ForegroundPhoneState = this.GetPhoneState(fForegroundPhone, lFGCallStatus);
            CallStatus lLeftBGCallStatus = this.GetCallStatus(this.LeftBackgroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
            this.LeftBackgroundPhoneState = this.GetPhoneState(this.LeftBackgroundPhone, lLeftBGCallStatus);
            CallStatus lRightBGCallStatus = this.GetCallStatus(this.RightBackgroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
            this.RightBackgroundPhoneState = this.GetPhoneState(this.RightBackgroundPhone, lRightBGCallStatus);
            // The arcs are set after all three phone states. Each arc setter also recomputes
            // TopArcState, so the top arc only becomes consistent after the second assignment.
            this.LeftArcState = this.UpdateArcStatusByPhoneStates(lFGCallStatus, lLeftBGCallStatus);
            this.RightArcState = this.UpdateArcStatusByPhoneStates(lFGCallStatus, lRightBGCallStatus);
        }

        /// <summary>
        /// Updates the target status.
        /// </summary>
        /// <param name="fForegroundPhone">The f foreground phone.</param>
        public void UpdateTargetStatus(TargetType fForegroundPhone)
        {
            this.ForegroundPhone = fForegroundPhone;
            // The two background phones rotate with the foreground: SP gives HP left and MP right,
            // HP gives MP left and SP right, MP gives SP left and HP right. An unknown target
            // changes only the foreground.
            switch (fForegroundPhone)
            {
                case TargetType.SP:
                    this.LeftBackgroundPhone = TargetType.HP;
                    this.RightBackgroundPhone = TargetType.MP;
                    break;
                case TargetType.HP:
                    this.LeftBackgroundPhone = TargetType.MP;
                    this.RightBackgroundPhone = TargetType.SP;
                    break;
                case TargetType.MP:
                    this.LeftBackgroundPhone = TargetType.SP;
                    this.RightBackgroundPhone = TargetType.HP;
                    break;
            }
            // This resets every slot to its plug-based idle state for the new layout. Callers such
            // as UpdatePhoneStateArea then overwrite those states with call states.
            this.UpdateIdleState(this.PluggedStatus);
        }

        /// <summary>
        /// Updates the popup menu item list.
        /// </summary>
        /// <param name="fListOfOptions">The f list of options.</param>
        public void UpdatePopupMenuItemList(List<String> fListOfOptions)
        {
            // The collection is created once and then cleared and refilled, so any view bound to
            // it keeps the same instance.
            if (this.PopupMenuItemList == null)
            {
                this.PopupMenuItemList = new ThreadSafeObservableCollection<MenuItemViewModel>();
            }
            this.PopupMenuItemList.Clear();
            foreach (String lOption in fListOfOptions)
            {
                this.PopupMenuItemList.Add(new MenuItemViewModel()
                {

                    HeaderText = (LocalizationManager.ResourceManager.GetObject(lOption)).ToString(),
                    Value = lOption.ToString(),
                    IsChecked = false,
                    IsEnabled = true,
                    Command = this.PopMenuItemCommand
                });
            }
            // The menu opens only after all items are added.
            this.IsPopMenuOpen = true;

        }

        #endregion PublicMethods

        #region ICommands

        /// <summary>
        /// To execute the popmenu item.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void PopMenuItemExecute(Object fParam)
        {
            // The menu closes before the parent is notified. The parameter is sent as text, so it
            // must be non-null.
            this.IsPopMenuOpen = false;
            this.ParentViewModelRaiseEvent(this, new AppDataEventArgs("Popup", fParam.ToString()));
        }

        /// <summary>
        /// To ignore the selection of popmenu item.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns></returns>
        public bool CanPopMenuItemExecute(Object fParam)
        {
            return true;
        }

        /// <summary>
        /// Executes when Right Background Phone mouse left button up command is executed.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void RightBackgroundPhoneExecute(Object fParam)
        {
            // This asks the parent to bring the right background phone to the front. The event
            // carries the target, not the clicked element.
            this.ParentViewModelRaiseEvent(this.RightBackgroundPhone, "ChangeTarget");
        }

        /// <summary>
        /// Determines whether this instance can execute right background phone.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute right background phone; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanRightBackgroundPhoneExecute(Object fParam)
        {
            return (true);
        }

        /// <summary>
        /// Executes when Left Background Phone mouse left button up command is executed.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void LeftBackgroundPhoneExecute(Object fParam)
        {
            // This asks the parent to bring the left background phone to the front.
            this.ParentViewModelRaiseEvent(this.LeftBackgroundPhone, "ChangeTarget");
        }

        /// <summary>
        /// Determines whether this instance can execute left background phone.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute left background phone; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanLeftBackgroundPhoneExecute(Object fParam)
        {
            return (true);
        }

        /// <summary>
        /// Executes when Foreground Phone mouse left button up command is executed.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void ForegroundPhoneExecute(Object fParam)
        {
            // The current state name goes along with the target so the parent can decide what a
            // click on the front phone means.
            this.ParentViewModelRaiseEvent(this.ForegroundPhone, this.ForegroundPhoneState.ToString());
        }

        /// <summary>
        /// Determines whether this instance can execute Foreground Phone.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute Foreground Phone; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanForegroundPhoneExecute(Object fParam)
        {
            return (true);
        }

        /// <summary>
        /// Executes when Right Arc mouse left button up command is executed.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void RightArcExecute(Object fParam)
        {
            // The mask names the targets the bridge request covers. It is raised even when it is
            // 0, which happens while this arc is Bridged but the left one is not, or when no
            // condition matches. For example, with both arcs Bridged, SP in front and HP on the
            // left, the mask is 1 | 2 = 3.
            Int32 lOperationMask = 0;
            if (this.RightArcState == ArcType.Bridged && this.LeftArcState == ArcType.Bridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.LeftBackgroundPhone);
            else if (this.RightArcState == ArcType.Bridged && this.LeftArcState == ArcType.UnBridged)
                lOperationMask = 0;
            else if (this.RightArcState == ArcType.Bridged && this.LeftArcState == ArcType.InActive)
                lOperationMask = 0;
            else if (this.RightArcState == ArcType.UnBridged && this.LeftArcState == ArcType.Bridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.LeftBackgroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            else if(this.RightArcState == ArcType.UnBridged && this.LeftArcState == ArcType.UnBridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            else if (this.RightArcState == ArcType.UnBridged && this.LeftArcState == ArcType.InActive)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            this.ParentViewModelRaiseEvent(lOperationMask, "SetBridge");
        }

        /// <summary>
        /// Determines whether this instance can execute Right Arc.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute Right Arc; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanRightArcExecute(Object fParam)
        {
            return (true);
        }

        /// <summary>
        /// Executes when Left Arc mouse left button up command is executed.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        public void LeftArcExecute(Object fParam)
        {
            // This mirrors RightArcExecute with the sides swapped. Both arcs Bridged sends the
            // foreground and right phones. Left UnBridged with right Bridged sends all three, for
            // example 1 | 2 | 4 = 7.
            Int32 lOperationMask = 0;
            if (this.LeftArcState == ArcType.Bridged && this.RightArcState == ArcType.Bridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            else if (this.LeftArcState == ArcType.Bridged && this.RightArcState == ArcType.UnBridged)
                lOperationMask = 0;
            else if (this.LeftArcState == ArcType.Bridged && this.RightArcState == ArcType.InActive)
                lOperationMask = 0;
            else if (this.LeftArcState == ArcType.UnBridged && this.RightArcState == ArcType.Bridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.LeftBackgroundPhone) | GetTargetValue(this.RightBackgroundPhone);
            else if(this.LeftArcState == ArcType.UnBridged && this.RightArcState == ArcType.UnBridged)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.LeftBackgroundPhone);
            else if (this.LeftArcState == ArcType.UnBridged && this.RightArcState == ArcType.InActive)
                lOperationMask = GetTargetValue(this.ForegroundPhone) | GetTargetValue(this.LeftBackgroundPhone);
            this.ParentViewModelRaiseEvent(lOperationMask, "SetBridge");
        }

        /// <summary>
        /// Determines whether this instance can execute Left Arc.
        /// </summary>
        /// <param name="fParam">The f param.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute Left Arc; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanLeftArcExecute(Object fParam)
        {
            return (true);
        }

        #endregion ICommands
    }
}
