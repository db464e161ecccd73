/*
 * Shows phone options as buttons, with a close button and up/down buttons that page through them
 * three at a time. Assigning PhoneStateOptions builds one Button222ViewModel per option, puts them
 * all into AllPhoneOptions and resets the paging. The three Button74ViewModel children then drive
 * HandleListViewItems, which rewrites AllPhoneOptions to a three-item window on each NavDown or
 * NavUp. Option buttons and the close button report upward with this view model as the sender. The
 * paging indexes are static, so all instances share one window position.
 */
#region NameSpace Declarations
using System;
using System.Collections.Generic;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.Localization;
#endregion NameSpace Declarations
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class PhoneOptionsViewModel : WorkspaceViewModel
    {
        #region Local Variable

        private List<string> _PhoneStateOptions = null;

        public static int lPhoneOptionMinIndex = 0;

        /// <summary>
        /// Start and end are the first and last indexes of the visible window, inclusive. A fresh
        /// build sets them to 0 and 2.
        /// </summary>
        public static int lPhoneOptionCurrentStartIndex = 0;

        public static int lPhoneOptionCurrentEndIndex = 2;

        /// <summary>
        /// The option count from the last build; NavDown is disabled once the window end reaches
        /// this value minus one.
        /// </summary>
        public static int lPhoneOptionMaxIndex = 0; 

        private Button222ViewModel Button222VM = null;

        private string _HeaderText;

        private Button74ViewModel _Button74VM1 = null;

        private Button74ViewModel _Button74VM2 = null;

        private Button74ViewModel _Button74VM3 = null;

        /// <summary>
        /// Every option button in order; the window is copied from this list.
        /// </summary>
        public List<Button222ViewModel> Button222List = null;

        private ThreadSafeObservableCollection<Button222ViewModel> _AllPhoneOptions = null;

        /// <summary>
        /// True only when there are more than three options; decides whether NavDown starts
        /// enabled.
        /// </summary>
        public bool lIsEnabled = false;
        #endregion //Local Variable

        #region Properties

        public ThreadSafeObservableCollection<Button222ViewModel> AllPhoneOptions
        {
            get
            {
                return _AllPhoneOptions;
            }
            set
            {
                _AllPhoneOptions = value;
                OnPropertyChanged("AllPhoneOptions");

            }
        }
        public List<string> PhoneStateOptions
        {
            get { return _PhoneStateOptions; }
            set
            {
                _PhoneStateOptions = value;
                OnPropertyChanged("PhoneStateOptions");
                this.ShowPhoneOptionsScreen(_PhoneStateOptions);
            }
        }

        public Button74ViewModel Button74VM1
        {
            get { return _Button74VM1; }
            set
            {
                _Button74VM1 = value;
                OnPropertyChanged("Button74VM1");
            }
        }

        public Button74ViewModel Button74VM2
        {
            get { return _Button74VM2; }
            set
            {
                _Button74VM2 = value;
                OnPropertyChanged("Button74VM2");
            }
        }

        public Button74ViewModel Button74VM3
        {
            get { return _Button74VM3; }
            set
            {
                _Button74VM3 = value;
                OnPropertyChanged("Button74VM3");
            }
        }


        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                OnPropertyChanged("HeaderText");
            }
        }

        #endregion //Properties

        #region constructor

        public PhoneOptionsViewModel()
        {
            this.Button222List = new List<Button222ViewModel>();
            _AllPhoneOptions = new ThreadSafeObservableCollection<Button222ViewModel>();
            _PhoneStateOptions = new List<string>();
        }

        #endregion //constructor

        #region Methods

        public void ShowPhoneOptionsScreen(List<string> fPhoneStateOptions)
        {
            //Clear all the information
            _AllPhoneOptions.Clear();
            Button222List.Clear();
            lPhoneOptionCurrentStartIndex = lPhoneOptionMinIndex;
            lPhoneOptionCurrentEndIndex = 2;

            lIsEnabled = false;

            // At first the full list goes into AllPhoneOptions, not just three items; the first
            // NavDown or NavUp replaces it with a three-item window.
            foreach (string lData in fPhoneStateOptions)
            {
                Button222VM = new Button222ViewModel(lData.ToString(), true);
                Button222VM.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.DisplayControllerNofityExecute);
                Button222List.Add(Button222VM);
                _AllPhoneOptions.Add(Button222VM);
            }

            // The count is read from the stored PhoneStateOptions list, not from the argument, so
            // it matches the built buttons only when this method runs through the property setter.
            lPhoneOptionMaxIndex = _PhoneStateOptions.Count;

            if (lPhoneOptionMaxIndex > 3)
            {
                lIsEnabled = true;
            }

            Button74VM1 = new Button74ViewModel(Button74Type.Close, true, true);
            _Button74VM1.ParentViewModelNotifyEvent+= new EventHandler<AppDataEventArgs>(this.HandleListViewItems);

            Button74VM2 = new Button74ViewModel(Button74Type.NavDown, true, lIsEnabled);
            _Button74VM2.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.HandleListViewItems);

            // NavUp starts disabled because the window starts at index 0; Close is always enabled.
            Button74VM3 = new Button74ViewModel(Button74Type.NavUp, true, false);
            _Button74VM3.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.HandleListViewItems);
        }

        public void HandleListViewItems(object fParam, AppDataEventArgs fEventArgs)
        {
            int i;
            int x = 0;

            switch (fEventArgs.EventData)
            {
                // Example with five options, starting at start 0, end 2. The first NavDown gives
                // start 1, end 3 and shows items 1 to 3; NavDown stays on because 3 is not 4. The
                // second gives start 2, end 4, shows items 2 to 4 and disables NavDown.
                case "NavDown":
                    Button74VM3.IsEnabled = true;
                    lPhoneOptionCurrentStartIndex = lPhoneOptionCurrentStartIndex + 1;
                    x = lPhoneOptionCurrentStartIndex;
                    lPhoneOptionCurrentEndIndex += 1;
                    _AllPhoneOptions.Clear();
                    for (i = 0; i < 3; i++)
                    {
                        _AllPhoneOptions.Add(Button222List[x]);
                        x++;
                    }
                    if (lPhoneOptionCurrentEndIndex == (lPhoneOptionMaxIndex - 1))
                    {
                        Button74VM2.IsEnabled = false;
                    }

                    break;

                // Mirrors NavDown: re-enables NavDown, moves the window back by one and disables
                // NavUp when the start returns to 0.
                case "NavUp":
                    Button74VM2.IsEnabled = true;
                    lPhoneOptionCurrentStartIndex = lPhoneOptionCurrentStartIndex - 1;
                    x = lPhoneOptionCurrentStartIndex ;
                    lPhoneOptionCurrentEndIndex -= 1;
                    _AllPhoneOptions.Clear();
                    for (i = 0; i < 3; i++)
                    {
                        _AllPhoneOptions.Add(Button222List[x]);
                        x++;
                    }
                    if (lPhoneOptionCurrentStartIndex == lPhoneOptionMinIndex)
                    {
                        Button74VM3.IsEnabled = false;
                    }
                    break;

                // Sends the close button's state name upward by the same path as option presses.
                case "Close":
                    DisplayControllerNofityExecute(this, new AppDataEventArgs(this,Button74VM1.Button74State.ToString()));
                    break;
            }
        }

        private void DisplayControllerNofityExecute(object fsender, AppDataEventArgs fEvtArgs)
        {
            ParentViewModelRaiseEvent(this, fEvtArgs.EventData.ToString());
        }
        #endregion //Methods

    }
}
