/*
 * Composes the phone area from a PhoneStateViewModel and a CallStateViewModel, and routes calls to
 * them, mostly by passing them straight to the phone-state child. The constructor copies the
 * static CurrentDispatcher into PhoneStateViewModel before creating that child, so the dispatcher
 * must be assigned before any PhoneViewModel is built. UpdateCallStatus is the only method that
 * feeds both children. All three phones' statuses go to the phone-state area, while the call-state
 * area gets a list of state names built from the foreground phone's status alone. Notifications
 * from both children are forwarded upward through ParentViewModelRaiseEvent.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    #region References

    using System.Collections.Generic;
    using System.Windows.Threading;
    using Fenlario.CallManager.InfrastructureLayer;

    #endregion

    /// <summary>
    /// PhoneViewModel
    /// </summary>
    public class PhoneViewModel : WorkspaceViewModel
    {
        #region Data members

        ///<summary>
        ///PhoneStateVM
        ///</summary>
        private PhoneStateViewModel _PhoneStateVM;

        ///<summary>
        ///CallStateVM
        ///</summary>
        private CallStateViewModel _CallStateVM;

        #endregion

        #region Properties

        /// <summary>
        /// Static, and only read by the constructor. Assigning it after a PhoneViewModel exists
        /// does not change the value already copied into PhoneStateViewModel.
        /// </summary>
        public static Dispatcher CurrentDispatcher { get; set; }
        /// <summary>
        /// PhoneStateVM
        /// </summary>
        public PhoneStateViewModel PhoneStateVM
        {
            get { return _PhoneStateVM; }
            set
            {
                _PhoneStateVM = value;
                OnPropertyChanged("PhoneStateVM");
            }
        }

        /// <summary>
        /// CallStateVM
        /// </summary>
        public CallStateViewModel CallStateVM
        {
            get { return _CallStateVM; }
            set
            {
                _CallStateVM = value;
                OnPropertyChanged("CallStateVM");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// parameterless constructor
        /// </summary>
        public PhoneViewModel() 
        {
            // Copies the current reference, not a link to this property. It runs before the child
            // is created, so the child's cross-thread marshalling uses this dispatcher.
            PhoneStateViewModel.CurrentDispatcher = CurrentDispatcher;
            PhoneStateVM = new PhoneStateViewModel();
            PhoneStateVM.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(PhoneStateVM_ParentViewModelNotifyEvent);
            CallStateVM = new CallStateViewModel();
            CallStateVM.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(CallStateVM_ParentViewModelNotifyEvent);
        }
        #endregion

        #region Public Members

        public void SetTargetForPhoneStateArea(int fNumberOfTargets, int fPluggedStatus, List<TargetType> fListOfTargetTypes)
        {
            PhoneStateVM.SetTargetForPhoneStateArea(fNumberOfTargets, fPluggedStatus, fListOfTargetTypes);
        }

        public bool GetAllTargetBridgingStatus(PhoneStates fPhoneStates)
        {
            return PhoneStateVM.GetAllTargetBridgingStatus(fPhoneStates);
        }

        public void UpdateTargetStatus(TargetType fPhoneType)
        {
            PhoneStateVM.UpdateTargetStatus(fPhoneType);
        }

        /// <summary>
        /// Example: fForegroundPhone = HeadsetPhone with fHPCallStatus = Hold updates every phone
        /// in the phone-state area, then sends the list "Resume" to the call-state area. A
        /// foreground value outside the three phone types still updates the phone-state area but
        /// leaves the call-state area as it was.
        /// </summary>
        public void UpdateCallStatus(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus,
                                     bool fMuteStatus, bool fMSHHookStatus)
        {
            UpdatePhoneStateArea(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);

            //Update the Call state text as per foreground call
            switch (fForegroundPhone)
            {
                case TargetType.StandardPhone:
                    UpdateCallStateArea(fSPCallStatus, fMuteStatus, fMSHHookStatus);
                    break;
                case TargetType.HeadsetPhone:
                    UpdateCallStateArea(fHPCallStatus, fMuteStatus, fMSHHookStatus);
                    break;
                case TargetType.ModularPhone:
                    UpdateCallStateArea(fMPCallStatus, fMuteStatus, fMSHHookStatus);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Takes the mute state as a string and passes it unchanged to the call-state child.
        /// </summary>
        public void UpdateCallStateMuteStatus(string fMuteStatus)
        {
            CallStateVM.UpdateCallStateMuteStatus(fMuteStatus);
        }

        public void UpdatePluggedStatus(int fTargetPluggedStatus)
        {
            PhoneStateVM.UpdatePluggedStatus(fTargetPluggedStatus);
        }

        public void UpdateFeatureList(List<object> fFeatureList)
        {
            PhoneStateVM.UpdateFeatureList(fFeatureList);
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Update the Call State area as per foreground call
        /// </summary>
        public void UpdateCallStateArea(CallStatus fCallStatus, bool fMuteStatus, bool fMSHHookStatus)
        {
            // Builds an ordered list of state names for CallStateVM. The list is sent only in the
            // cases below, so any other status leaves the call-state area showing its previous
            // list.
            List<string> CallStateList = new List<string>();

            switch (fCallStatus)
            {
                // Idle ignores fMuteStatus and yields a single entry, chosen by the MSH hook flag.
                case CallStatus.Idle:
                    if (fMSHHookStatus)
                    {
                        CallStateList.Add("MSHOffHook");
                    }
                    else
                    {
                        CallStateList.Add("OffHook");
                    }
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                   break;
                // Ringing and OutGoingRing build the same three-entry list: the mute state, a
                // Separator entry, then the hook state. Example: fMuteStatus = true and
                // fMSHHookStatus = false give Muted, Separator, OnHook.
                case CallStatus.Ringing:
                    if (fMuteStatus)
                    {
                        CallStateList.Add("Muted");
                    }
                    else
                    {
                        CallStateList.Add("UnMuted");
                    }
                    CallStateList.Add("Separator");
                    if (fMSHHookStatus)
                    {
                        CallStateList.Add("MSHOnHook");
                    }
                    else
                    {
                        CallStateList.Add("OnHook");
                    }
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                case CallStatus.OutGoingRing:
                    if (fMuteStatus)
                    {
                        CallStateList.Add("Muted");
                    }
                    else
                    {
                        CallStateList.Add("UnMuted");
                    }
                    CallStateList.Add("Separator");
                    if (fMSHHookStatus)
                    {
                        CallStateList.Add("MSHOnHook");
                    }
                    else
                    {
                        CallStateList.Add("OnHook");
                    }
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                // Hold yields only Resume, and each of the three parked statuses below yields only
                // UnPark, whatever the mute and hook flags are.
                case CallStatus.Hold:
                    CallStateList.Add("Resume");
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                case CallStatus.PhoneParked:
                    CallStateList.Add("UnPark");
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                case CallStatus.ParkedHoldRing:
                    CallStateList.Add("UnPark");
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                case CallStatus.CallParked:
                    CallStateList.Add("UnPark");
                    CallStateVM.UpdateCallStateViewModelExecute(CallStateList);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// PopupMenuItemList
        /// </summary>
        /// <param name="fListOfOptions"></param>
        public void UpdatePopupMenuItemList(List<string> fListOfOptions)
        {
            PhoneStateVM.UpdatePopupMenuItemList(fListOfOptions);
        }

        public void ClosePopupMenu()
        {
            PhoneStateVM.ClosePopupMenu();
        }

        private void UpdatePhoneStateArea(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            PhoneStateVM.UpdatePhoneStateArea(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
        }

        /// <summary>
        /// Unlike the phone-state handler, this forwards only the EventData carried in the args,
        /// not the args object itself.
        /// </summary>
        private void CallStateVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            ParentViewModelRaiseEvent(fSender, fAppDataEventArgs.EventData);
        }

        /// <summary>
        /// Forwards the whole AppDataEventArgs object, unchanged, with the original sender.
        /// </summary>
        private void PhoneStateVM_ParentViewModelNotifyEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            ParentViewModelRaiseEvent(fSender, fAppDataEventArgs);
        }
        #endregion
    }
}
