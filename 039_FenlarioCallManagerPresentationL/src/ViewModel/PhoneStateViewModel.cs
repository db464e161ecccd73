/*
 * Holds the phone-state area, which shows one child view model chosen by how many phones are
 * attached. Setting NumberOfTargets rebuilds TargetsVM through SetActiveTarget. The collection is
 * cleared and, for one, two or three targets, refilled with a single new One-, Two- or
 * ThreeTargetsViewModel whose notify event is forwarded upward. The update methods switch on
 * NumberOfTargets and cast TargetsVM[0] to the matching type, so they rely on that rebuild having
 * happened. SetTargetForPhoneStateArea reads the static CurrentDispatcher to marshal child updates
 * onto the dispatcher's thread, so it must be set before that method runs.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    #region References

    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;
    using System.Threading;
    using Microsoft.Practices.Composite.Presentation;
    using System.Windows;
    using Microsoft.Practices.Composite.Presentation.Commands;
    using Fenlario.CallManager.InfrastructureLayer;

    #endregion

    /// <summary>
    /// PhoneStateViewModel
    /// </summary>
    public class PhoneStateViewModel : WorkspaceViewModel
    {
        #region Data members

        ///<summary>
        ///Number Of Targets
        ///</summary>
        private Targets _NumberOfTargets = new Targets();

        /// <summary>
        /// Holds at most one child, because SetActiveTarget clears it before adding. Index 0 is the
        /// active child for every target count except None, when the collection stays empty.
        /// </summary>
        private ThreadSafeObservableCollection<WorkspaceViewModel> _TargetsVM = null;

        private List<object> _FeatureList;

        #endregion

        #region Properties

        /// <summary>
        /// Static, so one dispatcher is shared by every instance. PhoneViewModel's constructor
        /// copies its own static value into this one.
        /// </summary>
        public static Dispatcher CurrentDispatcher { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// parameterless constructor
        /// </summary>
        public PhoneStateViewModel()
        {
            // Must come before NumberOfTargets is set, because that setter calls SetActiveTarget,
            // which clears TargetsVM.
            TargetsVM = new ThreadSafeObservableCollection<WorkspaceViewModel>();  
            NumberOfTargets = Targets.None;
            // Assigned after NumberOfTargets = None. This is harmless, because SetActiveTarget
            // adds no child for None and so never reads _FeatureList.
            _FeatureList = new List<object>();
        }

        #endregion
        #region Public Members

        /// <summary>
        /// Number Of Targets
        /// </summary>
        public Targets NumberOfTargets
        {
            get { return _NumberOfTargets; }
            set
            {
                // The value is stored before SetActiveTarget so the rebuild switches on the new
                // count, and the notification is raised after the new child is in place. Every
                // assignment rebuilds, even when the value is the same, which discards the
                // previous child and its state.
                _NumberOfTargets = value;
                SetActiveTarget();
                OnPropertyChanged("NumberOfTargets");
            }
        }

        /// <summary>
        /// The setter replaces the collection without calling SetActiveTarget. A replacement must
        /// therefore already hold a child that matches NumberOfTargets, or the casts in the update
        /// methods fail.
        /// </summary>
        public ThreadSafeObservableCollection<WorkspaceViewModel> TargetsVM
        {
            get
            {
            
                return _TargetsVM;
            }

            set
            {
                _TargetsVM = value;
                OnPropertyChanged("TargetsVM");
            }
        }

        /// <summary>
        /// Maps the raw attached-phone count onto Targets by comparing it with the TargetsCount
        /// values. Example: a count equal to (int)TargetsCount.TwoPhonesAttached sets
        /// NumberOfTargets to TwoTargets, which builds a fresh TwoTargetsViewModel, and that child
        /// then receives the plugged status and target types. A count that matches no case leaves
        /// NumberOfTargets and TargetsVM unchanged.
        /// </summary>
        public void SetTargetForPhoneStateArea(int fNumberOfTargets, int fPluggedStatus, List<TargetType> fListOfTargetTypes)
        {
           switch (fNumberOfTargets)
           {
                case (int)TargetsCount.OnePhoneAttached:
                    NumberOfTargets = Targets.OneTarget;
                    // The child is rebuilt on the calling thread, but SetTargets is queued on the
                    // dispatcher when the caller is on another thread. The child is taken from
                    // TargetsVM[0] before queuing, so a later count change cannot alter what the
                    // queued call uses.
                    OneTargetViewModel lOneTarget = (OneTargetViewModel)TargetsVM[0];
                    // On the dispatcher's own thread the child is updated at once. From any other
                    // thread, BeginInvoke queues the call at Normal priority and this method
                    // returns before SetTargets runs.
                    if (Thread.CurrentThread != CurrentDispatcher.Thread)
                    {
                        CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => lOneTarget.SetTargets(fPluggedStatus, fListOfTargetTypes)));
                    }
                    else
                    {
                        ((OneTargetViewModel)TargetsVM[0]).SetTargets(fPluggedStatus, fListOfTargetTypes);
                    }
                    break;
                case (int)TargetsCount.TwoPhonesAttached:
                    NumberOfTargets = Targets.TwoTargets;
                    TwoTargetsViewModel lTwoTargets = (TwoTargetsViewModel)TargetsVM[0];
                    if (Thread.CurrentThread != CurrentDispatcher.Thread)
                    {
                        CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => lTwoTargets.SetTargets(fPluggedStatus, fListOfTargetTypes)));
                    }
                    else
                    {
                        ((TwoTargetsViewModel)TargetsVM[0]).SetTargets(fPluggedStatus, fListOfTargetTypes);
                    }
                    break;
                case (int)TargetsCount.ThreePhonesAttached:
                    NumberOfTargets = Targets.ThreeTargets;
                    ThreeTargetsViewModel lThreeTargets = (ThreeTargetsViewModel)TargetsVM[0];
                    if (Thread.CurrentThread != CurrentDispatcher.Thread)
                    {
                        CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => lThreeTargets.SetTargets(fPluggedStatus, fListOfTargetTypes)));
                    }
                    else
                    {
                        ((ThreeTargetsViewModel)TargetsVM[0]).SetTargets(fPluggedStatus, fListOfTargetTypes);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the two- and three-target children are asked for their bridging status. Example:
        /// with NumberOfTargets = OneTarget or None, false is returned without touching TargetsVM.
        /// </summary>
        public bool GetAllTargetBridgingStatus(PhoneStates fPhoneStates)
        {
            bool lMSHBridgeStatus = false;
            switch (NumberOfTargets)
            {
                case Targets.None:
                case Targets.OneTarget:
                    lMSHBridgeStatus = false;
                    break;
                case Targets.TwoTargets:
                    lMSHBridgeStatus = ((TwoTargetsViewModel)TargetsVM[0]).GetAllTargetBridgingStatus(fPhoneStates);
                    break;
                case Targets.ThreeTargets:
                    lMSHBridgeStatus = ((ThreeTargetsViewModel)TargetsVM[0]).GetAllTargetBridgingStatus(fPhoneStates);
                    break;
                default:
                    break;
            }
            return lMSHBridgeStatus;
        }

        /// <summary>
        /// Passes every phone's call status to the active child. None matches no case and does
        /// nothing.
        /// </summary>
        public void UpdatePhoneStateArea(TargetType fForegroundPhone, CallStatus fSPCallStatus, CallStatus fHPCallStatus, CallStatus fMPCallStatus)
        {
            switch (NumberOfTargets)
            {
                case Targets.OneTarget:
                    ((OneTargetViewModel)TargetsVM[0]).UpdatePhoneStateArea(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
                    break;
                case Targets.TwoTargets:
                    ((TwoTargetsViewModel)TargetsVM[0]).UpdatePhoneStateArea(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
                    break;
                case Targets.ThreeTargets:
                    ((ThreeTargetsViewModel)TargetsVM[0]).UpdatePhoneStateArea(fForegroundPhone, fSPCallStatus, fHPCallStatus, fMPCallStatus);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the two- and three-target children take per-target status. OneTarget and None fall
        /// to the default and do nothing.
        /// </summary>
        public void UpdateTargetStatus(TargetType fPhoneType)
        {
            switch (NumberOfTargets)
            {
                case Targets.TwoTargets:
                    ((TwoTargetsViewModel)TargetsVM[0]).UpdateTargetStatus(fPhoneType);
                    break;
                case Targets.ThreeTargets:
                    ((ThreeTargetsViewModel)TargetsVM[0]).UpdateTargetStatus(fPhoneType);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Forwards the plugged status to whichever child is active, and does nothing when
        /// NumberOfTargets is None.
        /// </summary>
        public void UpdatePluggedStatus(int fTargetPluggedStatus)
        {
            switch (NumberOfTargets)
            {
                case Targets.OneTarget:
                    ((OneTargetViewModel)TargetsVM[0]).UpdatePluggedStatus(fTargetPluggedStatus);
                    break;
                case Targets.TwoTargets:
                    ((TwoTargetsViewModel)TargetsVM[0]).UpdatePluggedStatus(fTargetPluggedStatus);
                    break;
                case Targets.ThreeTargets:
                    ((ThreeTargetsViewModel)TargetsVM[0]).UpdatePluggedStatus(fTargetPluggedStatus);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set Active Target based on no of devices attached 
        /// </summary>
        public void SetActiveTarget()
        {
            // Clearing first keeps TargetsVM at one item at most, so index 0 is always the newly
            // built child.
            TargetsVM.Clear();
            switch (NumberOfTargets)
            {
                case Targets.OneTarget:
                    OneTargetViewModel lOneTargetViewModel = new OneTargetViewModel();
                    // Each child's notify event is routed through
                    // TargetsVM_ParentViewModelNotifyEvent, so its notifications reach this view
                    // model's own parent.
                    lOneTargetViewModel.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(TargetsVM_ParentViewModelNotifyEvent);
                    TargetsVM.Add(lOneTargetViewModel);
                    break;
                case Targets.TwoTargets:
                    TwoTargetsViewModel lTwoTargetsViewModel = new TwoTargetsViewModel();
                    lTwoTargetsViewModel.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(TargetsVM_ParentViewModelNotifyEvent);
                    TargetsVM.Add(lTwoTargetsViewModel);
                    // Called after the child is added, with the list reference last given to
                    // UpdateFeatureList. The one-target child gets no feature list.
                    lTwoTargetsViewModel.UpdateFeatureList(_FeatureList);
                    break;
                case Targets.ThreeTargets:
                    ThreeTargetsViewModel lThreeTargetsViewModel = new ThreeTargetsViewModel();
                    lThreeTargetsViewModel.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(TargetsVM_ParentViewModelNotifyEvent);
                    TargetsVM.Add(lThreeTargetsViewModel);
                    lThreeTargetsViewModel.UpdateFeatureList(_FeatureList);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only stores the reference and does not update existing children. The new list takes
        /// effect the next time NumberOfTargets is assigned and SetActiveTarget builds a two- or
        /// three-target child.
        /// </summary>
        public void UpdateFeatureList(List<object> fFeatureList)
        {
            _FeatureList = fFeatureList;
        }

        /// <summary>
        /// Passes the original sender and the whole event args upward unchanged.
        /// </summary>
        public void TargetsVM_ParentViewModelNotifyEvent(object sender, AppDataEventArgs e)
        {
            ParentViewModelRaiseEvent(sender, e);
        }

        public void UpdatePopupMenuItemList(List<string> fListOfOptions)
        {
            switch (NumberOfTargets)
            {
                case Targets.OneTarget:
                    ((OneTargetViewModel)TargetsVM[0]).UpdatePopupMenuItemList(fListOfOptions);
                    break;
                case Targets.TwoTargets:
                    ((TwoTargetsViewModel)TargetsVM[0]).UpdatePopupMenuItemList(fListOfOptions);
                    break;
                case Targets.ThreeTargets:
                    ((ThreeTargetsViewModel)TargetsVM[0]).UpdatePopupMenuItemList(fListOfOptions);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Closes the active child's popup menu by clearing its IsPopMenuOpen flag, and does
        /// nothing for None.
        /// </summary>
        public void ClosePopupMenu()
        {
            switch (NumberOfTargets)
            {
                case Targets.OneTarget:
                    ((OneTargetViewModel)TargetsVM[0]).IsPopMenuOpen  = false;
                    break;
                case Targets.TwoTargets:
                    ((TwoTargetsViewModel)TargetsVM[0]).IsPopMenuOpen  = false;
                    break;
                case Targets.ThreeTargets:
                    ((ThreeTargetsViewModel)TargetsVM[0]).IsPopMenuOpen  = false;
                    break;
                default:
                    break;
            }
        }

        #endregion
    }

}
