/*
 * Tracks which phone target is in the foreground and what state to show for it, using a bitmask of
 * plugged targets and per-device call statuses. SetTargets seeds the mask, the target list and the
 * foreground phone. UpdatePluggedStatus compares each new mask with the stored one and handles one
 * changed target: it reads that device's call status from the shared DeviceConfiguration instance
 * and changes the shown state only if that target is the foreground phone. UpdatePhoneStateArea
 * sets the foreground phone and its state straight from supplied statuses, using GetPhoneState to
 * turn a call status into a shown state. A popup menu is filled from option names, and picking an
 * item closes it and reports the choice upward.
 */
#region NameSpace Declarations

using System;using Microsoft.Practices.Composite.Presentation.Commands;
using System.Collections.Generic;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.Localization;
using static Fenlario.CallManager.InfrastructureLayer.DeviceConfiguration;
#endregion NameSpace Declarations

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class OneTargetViewModel : WorkspaceViewModel
    {
        #region Local Variables

        /// <summary>
        /// The target whose state is shown. It changes only through the constructor, SetTargets,
        /// UpdatePhoneStateArea or the property, never through plugging events.
        /// </summary>
        private TargetType _ForegroundPhone;

        private PhoneStates _ForegroundPhoneState;

        /// <summary>
        /// Null until UpdatePopupMenuItemList first runs; after that it is reused and only cleared.
        /// </summary>
        private ThreadSafeObservableCollection<MenuItemViewModel> _PopupMenuItemList = null;

        private bool _IsPopMenuOpen = false;

        #endregion //Local Varables

        #region Properties
        /// <summary>
        /// This variable is used to identify how many targets were attached to the CallManager
        /// This can vary from 0 to 7.
        /// First bit for Parent
        /// Second bit for Head Phone Piggy Back
        /// Third bit for Mobile Phone Piggy Back
        /// Therefore 0 represents - No target attached
        ///           1 represents - Only Parent Target is attached
        ///           2 represnets - Only Head Phone Piggy Back is attached
        ///           4 --> Only Mobile Phone attached
        ///           3 --> Parent and HP Piggy Back is attached
        ///           5 --> Parenbt and MP is attached
        ///           6 --> HP and MP is attached
        ///           7 --> Parent, HP and MP is attached
        /// </summary>
        public int PluggedStatus { get; set; }

        public TargetType ForegroundPhone
        {
            get
            {
                return _ForegroundPhone;
            }
            set
            {
                _ForegroundPhone = value;
                OnPropertyChanged("ForegroundPhone");
            }
        }

        public PhoneStates ForegroundPhoneState
        {
            get
            {
                return _ForegroundPhoneState;
            }
            set
            {
                _ForegroundPhoneState = value;
                OnPropertyChanged("ForegroundPhoneState");
            }
        }

        public ThreadSafeObservableCollection<MenuItemViewModel> PopupMenuItemList
        {
            get
            {
                return _PopupMenuItemList;
            }
            set
            {
                _PopupMenuItemList = value;
                OnPropertyChanged("PopupMenuItemList");
            }
        }

        public bool IsPopMenuOpen
        {
            get
            {
                return _IsPopMenuOpen;
            }
            set
            {
                _IsPopMenuOpen = value;
                OnPropertyChanged("IsPopMenuOpen");
            }
        }

        /// <summary>
        /// Stored by SetTargets; nothing in this class reads it again.
        /// </summary>
        public List<TargetType> ListOfTargets { get; set; }

        #endregion //Properties

        #region Commands

        public DelegateCommand<object> ForegroundPhoneCommand { get; private set; }

        public DelegateCommand<object> PopMenuItemCommand { get; private set; }
       
        #endregion

        #region Constructors

        /// <summary>
        /// Creates the commands. The other constructor calls this one, so both commands are always
        /// set.
        /// </summary>
        public OneTargetViewModel()
        {
            ForegroundPhoneCommand = new DelegateCommand<object>(ForegroundPhoneExecute, CanForegroundPhoneExecute);

            PopMenuItemCommand = new DelegateCommand<object>(PopMenuItemExecute, CanPopMenuItemExecute);
        }


        public OneTargetViewModel(TargetType fForegroundPhone, PhoneStates fForegroundPhoneState) : this()
        {
            ForegroundPhone = fForegroundPhone;
            ForegroundPhoneState = fForegroundPhoneState;
        }
        #endregion //Constructors

        #region Command

        #region ForegroundPhoneCommand

        /// <summary>
        /// Raises with the foreground target itself as the sender and the name of its state as the
        /// data; the command parameter is ignored.
        /// </summary>
        public void ForegroundPhoneExecute(object fParam)
        {
            ParentViewModelRaiseEvent(ForegroundPhone, ForegroundPhoneState.ToString());
        }

        public bool CanForegroundPhoneExecute(object fParam)
        {
            return true;
        }

        #endregion //ForegroundPhoneCommand

        #endregion

        #region Methods
        /// <summary>
        /// When the PM will start, this function will be called to set the default values 
        /// </summary>
        /// <param name="fPluggedStatus"></param>
        /// <param name="fListOfTargetTypes"></param>
        public void SetTargets(int fPluggedStatus, List<TargetType> fListOfTargetTypes)
        {
            this.PluggedStatus = fPluggedStatus;

            this.ListOfTargets = fListOfTargetTypes;

            // Throws when the list is empty, because the first element becomes the foreground
            // phone.
            this.ForegroundPhone = fListOfTargetTypes[0];

            // Only mask 0 gives Disabled; for example, mask 2 with Parent as the first target
            // gives Enabled.
            this.ForegroundPhoneState = fPluggedStatus > 0 ? PhoneStates.Enabled : PhoneStates.Disabled;
        }

        /// <summary>
        /// Anytime the Device is connected or removed then the PlyuggedStatus variable is updated
        /// </summary>
        /// <param name="fTargetPluggedStatus"></param>
        public void UpdatePluggedStatus(int fTargetPluggedStatus)
        {
            PhoneStates lPhoneState;
           // XOR keeps only the bits that differ between the stored mask and the new one, so each
           // set bit marks a target just plugged in or removed. Example: old 1 and new 3 give 2,
           // the headset piggyback bit.
           int XOR_PluggedStatus = this.PluggedStatus ^ fTargetPluggedStatus;
                // The branches form an else-if chain in the order Parent, HP_PB, MP_PB. When
                // several bits change at once, only the first is handled, though the whole new
                // mask is still stored at the end. Example: old 0 and new 3 give XOR 3, and only
                // Parent is handled.
                if ((XOR_PluggedStatus & Constants.MAIN_PHONE_ONE) == 1) //This is the last change that was made in the MAIN Handset
                {    
                    // PluggedStatus still holds the old mask here, because it is replaced only
                    // after this chain. Disabled means the target was absent and has just been
                    // plugged in; Enabled means it was present and has just been removed.
                    if(UpdateIdleStateOfTheTarget(TargetType.Parent) == PhoneStates.Disabled)
                    {
                         lPhoneState = PhoneStates.Enabled;

                        //Now check if there any Call State for the Device.
                        CallStatus lPrimaryDeviceCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                                            (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.PrimaryDeviceCallStatus);
                        

                        // A newly plugged device starts as Enabled and takes a call-derived state
                        // only when it reports a non-idle call. Sending an idle status through
                        // GetPhoneState here would read the old mask and return Disabled.
                        if (lPrimaryDeviceCallStatus != CallStatus.CallStatusIdle)
                        {
                            lPhoneState = GetPhoneState(TargetType.Parent, lPrimaryDeviceCallStatus);
                        }

                        EnableDisablePhone(TargetType.Parent, lPhoneState);
                    }
                    else
                    {
                        EnableDisablePhone(TargetType.Parent, PhoneStates.Disabled);
                    }
                }

                else if ((XOR_PluggedStatus & Constants.HEADSET_PIGGYBACK_TWO) == 2)//This is the last change that was made in the HP Piggy Back
                {
                        // Same steps as the Parent branch, using the secondary call status
                        // parameter. All three branches read through
                        // HandleForPrimaryDeviceAttached.
                        if(UpdateIdleStateOfTheTarget(TargetType.HP_PB) == PhoneStates.Disabled)
                        {
                             lPhoneState = PhoneStates.Enabled;

                            //Now check if there any Call State for the Device.
                            CallStatus lMobileDeviceCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                                                (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SecondaryDeviceCallStatus);
                            
                            if (lMobileDeviceCallStatus != CallStatus.CallStatusIdle)
                            {
                                lPhoneState = GetPhoneState(TargetType.HP_PB, lMobileDeviceCallStatus);
                            }

                            EnableDisablePhone(TargetType.HP_PB, lPhoneState);
                        }
                        else
                        {
                            EnableDisablePhone(TargetType.HP_PB, PhoneStates.Disabled);
                        }
                 }
                else if ((XOR_PluggedStatus & Constants.MOBILE_PHONE_FOUR) == 4) //This is the last change that was made in the MP Piggy Back
                {
                        // Same steps for MP_PB, using the tertiary call status parameter.
                        if(UpdateIdleStateOfTheTarget(TargetType.MP_PB) == PhoneStates.Disabled)
                        {
                                lPhoneState = PhoneStates.Enabled;

                                //Now check if there any Call State for the Device.
                                CallStatus lTertiaryDeviceCallStatus = (CallStatus)DeviceConfiguration.DeviceConfigurationInstance.GetDeviceConfigurationParameter
                                                    (DeviceConfiguration.DeviceConfigurationInstance.HandleForPrimaryDeviceAttached, DeviceConfigurationType.TertiaryDeviceCallStatus);

                                if (lTertiaryDeviceCallStatus != CallStatus.CallStatusIdle)
                                {
                                    lPhoneState = GetPhoneState(TargetType.MP_PB, lTertiaryDeviceCallStatus);
                                }

                                EnableDisablePhone(TargetType.MP_PB, lPhoneState);
                        }
                        else
                        {
                            EnableDisablePhone(TargetType.MP_PB, PhoneStates.Disabled);
                        }
                }
            // The new mask is stored only after the branch has used the old one; the next call
            // compares against it.
            this.PluggedStatus = fTargetPluggedStatus;
        }

        /// <summary>
        /// Returns Enabled when the target's bit is set in the current PluggedStatus, and Disabled
        /// otherwise, including for any target type outside the three cases. It reads the mask and
        /// changes no state.
        /// </summary>
        PhoneStates UpdateIdleStateOfTheTarget(TargetType fTargetType)
        {
            PhoneStates lState = PhoneStates.Disabled;

            switch (fTargetType)
            {
                case TargetType.Parent:

                    if ((PluggedStatus & Constants.MAIN_PHONE_ONE) == 1)
                    {
                        lState = PhoneStates.Enabled;
                    }
                    break;

                case TargetType.HP_PB:

                    if ((PluggedStatus & Constants.HEADSET_PIGGYBACK_TWO) == 2)
                    {
                        lState = PhoneStates.Enabled;
                    }

                    break;

                case TargetType.MP_PB:

                    if ((PluggedStatus & Constants.MOBILE_PHONE_FOUR) == 4)
                    {
                        lState = PhoneStates.Enabled;
                    }
                    break;
            }
            return lState;
        }

        /// <summary>
        /// Applies the state only when the given target is the foreground phone. A plug change on a
        /// background target is recorded in the mask but changes nothing on screen.
        /// </summary>
        void EnableDisablePhone(TargetType fTypeOfPhone, PhoneStates fState)
        {
            switch (fTypeOfPhone)
            {
                    case TargetType.Parent:

                    if (ForegroundPhone == TargetType.Parent)
                    {
                        ForegroundPhoneState = fState;
                        return; // No need to move further
                    }

                    break;

                    case TargetType.HP_PB:

                    if (ForegroundPhone == TargetType.HP_PB)
                    {
                        ForegroundPhoneState = fState;
                        return; // No need to move further
                    }

                    break;

                    case TargetType.MP_PB:

                    if (ForegroundPhone == TargetType.MP_PB)
                    {
                        ForegroundPhoneState = fState;
                    }
                    break;
            }
        }


        /// <summary>
        /// Sets the foreground phone first, then takes the status that belongs to it; the other two
        /// statuses are ignored. For a target type outside the three cases, the phone changes but
        /// the previous state stays.
        /// </summary>
        public void UpdatePhoneStateArea(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            ForegroundPhone = fForegroundPhone;

            switch (fForegroundPhone)
            {
                case TargetType.Parent:
                    ForegroundPhoneState = GetPhoneState(fForegroundPhone, fSPCallStatus);
                    break;

                case TargetType.HP_PB:
                    ForegroundPhoneState = GetPhoneState(fForegroundPhone, fHPCallStatus);
                    break;

                case TargetType.MP_PB:
                    ForegroundPhoneState = GetPhoneState(fForegroundPhone, fMPCallStatus);
                    break;
            }
        }
        
        /// <summary>
        /// Idle defers to the plug mask, so an idle but unplugged target shows Disabled. LocalHold,
        /// RingIn and RingOut all show as Parked. Failed, Busy, Transfer, Park and any status not
        /// listed keep the starting value, Enabled. fTargetType is used only in the idle case.
        /// </summary>
        public PhoneStates GetPhoneState(TargetType fTargetType,  CallStatus fCallStatus)
        {
                PhoneStates lState = PhoneStates.Enabled;
                switch (fCallStatus)
                {
                    case CallStatus.CallStatusIdle:
                            lState = UpdateIdleStateOfTheTarget(fTargetType);
                            break;

                    case CallStatus.CallStatusActive:
                        lState = PhoneStates.ActiveCall;
                        break;

                    case CallStatus.CallStatusHold:
                        lState = PhoneStates.OnHold;
                        break;

                    case CallStatus.CallStatusConference:
                        lState = PhoneStates.NWayCall;
                        break;

                    case CallStatus.CallStatusLocalHold:
                        lState = PhoneStates.Parked;
                        break;

                    case CallStatus.CallStatusRingIn:
                        lState = PhoneStates.Parked;
                        break;

                    case CallStatus.CallStatusRingOut:
                        lState = PhoneStates.Parked;
                        break;

                    case CallStatus.CallStatusFailed:
                        break;
                    case CallStatus.CallStatusBusy:
                        break;
                    case CallStatus.CallStatusTransfer:
                        break;
                    case CallStatus.CallStatusPark:
                        break;

                }
               return lState;
        }
        
        /// <summary>
        /// Replaces the menu contents with one item per option name, in the given order, then opens
        /// the menu. Each name serves as the localization lookup key for the header and is kept as
        /// the item's Value, and every item shares PopMenuItemCommand. An empty list still opens
        /// the menu, with no items.
        /// </summary>
        public void UpdatePopupMenuItemList(List<string> fListOfOptions)
        {
                if (PopupMenuItemList == null)
                {
                    PopupMenuItemList = new ThreadSafeObservableCollection<MenuItemViewModel>();
                }

                // Clear all previous menu items
                PopupMenuItemList.Clear();

                foreach (string lOption in fListOfOptions)
                {
                    PopupMenuItemList.Add(new MenuItemViewModel()
                    {
                        HeaderText = LocalizationManager.ResourceManager.GetObject(lOption).ToString(),
                        Value = lOption.ToString(),
                        IsChecked = false,
                        IsEnabled = true,
                        Command = PopMenuItemCommand
                    });
                }

                IsPopMenuOpen = true;
        }

        #region PopMenuItemCommand

        /// <summary>
        /// Closes the menu before reporting, then sends an AppDataEventArgs tagged "Popup" that
        /// carries the parameter as text.
        /// </summary>
        public void PopMenuItemExecute(object fParam)
        {
            IsPopMenuOpen = false;
                ParentViewModelRaiseEvent(this, new AppDataEventArgs("Popup",fParam.ToString()));
        }

        public bool CanPopMenuItemExecute(object fParam)
        {
            return true;
        }

        #endregion //PopMenuItemCommand

        #endregion //Methods
    }

}
