/*
 * Builds the row of call-state buttons from a list of state names and keeps their mute display in
 * step. Assigning CallStateButtonStates clears CallStateOptions and creates one button per
 * recognized name, in list order; a name becomes either a Button120ViewModel or a
 * Button240ViewModel. Each created button is subscribed, so its notifications go upward with this
 * view model as the sender. Button120VM and Button240VM are left pointing at the last button of
 * each kind. UpdateCallStateMuteStatus later switches the first mute button between Muted and
 * UnMuted without rebuilding the row.
 */
#region NameSpace Declarations
using System;
using System.Collections.Generic;
#endregion NameSpace Declarations

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class CallStateViewModel : WorkspaceViewModel
    {
        #region Local Variables

        private Button120ViewModel _Button120VM;

        private Button240ViewModel _Button240VM;

        /// <summary>
        /// The buttons in display order; rebuilt from scratch for each state list and read by the
        /// mute update.
        /// </summary>
        private ThreadSafeObservableCollection<WorkspaceViewModel> _CallStateOptions;

        private List<string> _CallStateButtonStates;

        #endregion //Local Variables

        #region Constructor
        public CallStateViewModel()
        {
            _CallStateButtonStates = new List<string>();

            _CallStateOptions = new ThreadSafeObservableCollection<WorkspaceViewModel>();
        }
        #endregion //Constructor

        #region Properties
        
        public ThreadSafeObservableCollection<WorkspaceViewModel> CallStateOptions
        {
            get
            {
                return _CallStateOptions;
            }
            set
            {
                _CallStateOptions = value;
                OnPropertyChanged("CallStateOptions");
            }
        }

        public List<string> CallStateButtonStates
        {
            get { return _CallStateButtonStates; }
            set
            {
                _CallStateButtonStates = value;
                this.OnPropertyChanged("CallStateButtonStates");
                // The rebuild runs after the change notification, so a bound view first sees the
                // new list and then the replaced buttons. An empty list makes the rebuild throw.
                this.UpdateCallStateViewModelExecute(_CallStateButtonStates);
            }
        }

        public Button120ViewModel Button120VM
        {
            get { return _Button120VM; }
            set
            {
                _Button120VM = value;
                OnPropertyChanged("Button120VM");
            }
        }

        public Button240ViewModel Button240VM
        {
            get { return _Button240VM; }
            set
            {
                _Button240VM = value;
                OnPropertyChanged("Button240VM");
            }
        }

         #endregion //Properties

        #region Commands

        /// <summary>
        /// Changes only the first Button120ViewModel whose state is Muted or UnMuted, then returns;
        /// Button120 buttons in other states are passed over. Example: with OnHook(120),
        /// UnMuted(120) and Resume(240) and input "Muted", OnHook is left alone and UnMuted becomes
        /// Muted. Any input other than exactly "Muted" sets UnMuted.
        /// </summary>
        public void UpdateCallStateMuteStatus(string fMuteStatus)
        {
            // A row of zero or one button is left unchanged, even when that one button is a mute
            // button.
            if (_CallStateOptions.Count <= 1)
            {
                return;
            }

            foreach (WorkspaceViewModel lButton in _CallStateOptions)
            {
                Button120ViewModel lActiveMicControl = lButton as Button120ViewModel;
                if (lActiveMicControl == null)
                {
                    continue;
                }

                switch (lActiveMicControl.Button120State.ToString())
                {
                    case "Muted":
                        if (fMuteStatus == "Muted")
                        {
                            lActiveMicControl.Button120State = Button120Type.Muted;
                        }
                        else
                        {
                            lActiveMicControl.Button120State = Button120Type.UnMuted;
                        }
                        return;

                    case "UnMuted":
                        if (fMuteStatus == "Muted")
                        {
                            lActiveMicControl.Button120State = Button120Type.Muted;
                        }
                        else
                        {
                            lActiveMicControl.Button120State = Button120Type.UnMuted;
                        }
                        return;
                }
            }
        }

        
        public void UpdateCallStateViewModelExecute(List<string> fCallStateButtonList)
        {
            //Clear all the information
            _CallStateOptions.Clear();
            // The row is cleared first, so an empty list leaves CallStateOptions empty and then
            // throws. Names outside both case groups are skipped without error. The switch matches
            // case exactly, so the ignore-case flag on Enum.Parse never widens what is accepted.
            if (fCallStateButtonList.Count > 0)
            {
                foreach (string lData in fCallStateButtonList)
                {
                    switch (lData)
                    {
                        case "Muted":
                        case "UnMuted":
                        case "OnHook":
                        case "Separator":
                        case "MSHOnHook":
                            Update120ViewModel((Button120Type)Enum.Parse(typeof(Button120Type), lData, true), true);
                            break;

                        case "Resume":
                        case "UnPark":
                        case "OffHook":
                        case "MSHOffHook":
                            Update240ViewModel((Button240Type)Enum.Parse(typeof(Button240Type), lData, true), true);
                            break;
                    }
                }
            }
            else
            {
                throw new Exception("Call State has  not been set.");
            }

        }

        #endregion //Commands

        #region UI Updation

        public void DisplayControllerNotificationExecute(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            ParentViewModelRaiseEvent(this, fAppDataEventArgs.EventData);
        }

        /// <summary>
        /// Each call replaces Button240VM and adds the new button to the row. With several such
        /// names, the row holds all of them while the property holds only the last.
        /// </summary>
        private void Update240ViewModel(Button240Type fButton240Type, bool fIsVisible)
        {
            Button240VM = new Button240ViewModel(fButton240Type, fIsVisible);
            Button240VM.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);
            _CallStateOptions.Add(Button240VM);
        }

        private void Update120ViewModel(Button120Type fButton120Type, bool fIsVisible)
        {
            Button120VM = new Button120ViewModel(fButton120Type, fIsVisible);
            Button120VM.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);
            _CallStateOptions.Add(Button120VM); 
        }
        #endregion //UI Updation


    }
}
