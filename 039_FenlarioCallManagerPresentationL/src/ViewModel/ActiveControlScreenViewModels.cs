/*
 * Backs two ringing screens, one for a queue of several calls and one for a single call. The two
 * classes differ only in that the multi-call class also keeps an ActiveTarget beside
 * RingingTarget. Each one builds an off-hook button and an on-hook button in its constructor and
 * subscribes to both, so a press on either button reaches the screen and is passed upward with the
 * screen as the sender. Setting PhoneNumber also sets HeaderText, and HeaderText decides whether
 * the whole screen is visible.
 */
#region NameSpace Declarations
using Fenlario.CallManager.InfrastructureLayer;
using Microsoft.Practices.Composite.Presentation.Commands;
#endregion //NameSpace Declarations
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// This is the view model class for the Ringing screen window when there are two calls in the queue for multiple devices.
    /// </summary>
    public class RingingViewWithMultipleCallViewModel : WorkspaceViewModel
    {
        #region Local Variables

        private Button111ViewModel _Button111VM1;

        private Button111ViewModel _Button111VM2;

        private string _PhoneNumber;

        private string _HeaderText;

        private TargetType _RingingTarget;

        /// <summary>
        /// A second target kept beside RingingTarget; this class only stores it and announces
        /// changes to bindings.
        /// </summary>
        private TargetType _ActiveTarget;

        #endregion //Local Variables

        #region Constructor

        public RingingViewWithMultipleCallViewModel()
        {
            // Both buttons are created and subscribed before any view binds. A button assigned
            // later through the Button111VM1 or Button111VM2 setter is not subscribed by this
            // class, so its presses are not forwarded.
            _Button111VM1 = new Button111ViewModel(Button111Type.OffHook, true);
            _Button111VM1.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);

            _Button111VM2 = new Button111ViewModel(Button111Type.OnHook, true);
            _Button111VM2.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);
        }
        #endregion //Constructor

        #region Properties

        public Button111ViewModel Button111VM1
        {
            get { return _Button111VM1; }
            set
            {
                _Button111VM1 = value;
                OnPropertyChanged("Button111VM1");
            }
        }

        public Button111ViewModel Button111VM2
        {
            get { return _Button111VM2; }
            set
            {
                _Button111VM2 = value;
                OnPropertyChanged("Button111VM2");
            }
        }
        /// <summary>
        /// This is used to set the ringing target for the current ringing call.
        /// </summary>
        public TargetType RingingTarget
        {
            get
            {
                return _RingingTarget;
            }
            set
            {
                _RingingTarget = value;
                OnPropertyChanged("RingingTarget");
            }
        }

        public TargetType ActiveTarget
        {
            get
            {
                return _ActiveTarget;
            }
            set
            {
                _ActiveTarget = value;
                OnPropertyChanged("ActiveTarget");
            }
        }

        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                // Blank or whitespace-only text hides the screen through IsVisible: "  " trims to
                // length 0 and hides it, while "12" shows it. A null value throws at Trim before
                // any notification is raised.
                if (_HeaderText.Trim().Length == 0)
                {
                    IsVisible = false;
                }
                else
                {
                    IsVisible = true;
                }
                OnPropertyChanged("HeaderText");
            }
        }

        public string PhoneNumber
        {
            get { return _PhoneNumber; }
            set
            {
                _PhoneNumber = value;
                // The header is set before PhoneNumber is announced, so the IsVisible change and
                // the header notification come first.
                this.HeaderText = _PhoneNumber;
                OnPropertyChanged("PhoneNumber");
            }
        }

        #endregion //Properties

        #region UI Updation
        /// <summary>
        /// Relays a child button's event data unchanged to this view model's parent, with this
        /// screen as the sender in place of the button.
        /// </summary>
        public void DisplayControllerNotificationExecute(object fsender, AppDataEventArgs fEvtArgs)
        {
            ParentViewModelRaiseEvent(this, (fEvtArgs.EventData));
        }
        #endregion
    }
    /// <summary>
    /// This is the view model class for the Ringing screen window when there is only one call is in the queue for single device.
    /// </summary>
    public class RingingViewWithSingleCallViewModel : WorkspaceViewModel
    {
        #region Local Variables

        private Button111ViewModel _Button111VM1;

        private Button111ViewModel _Button111VM2;

        private string _PhoneNumber;

        private string _HeaderText;

        private TargetType _RingingTarget;

        #endregion //Local Variables

        #region Constructor

        /// <summary>
        /// Wired the same way as the multi-call screen: both buttons forward through
        /// DisplayControllerNotificationExecute, and buttons assigned later through the properties
        /// are not subscribed.
        /// </summary>
        public RingingViewWithSingleCallViewModel()
        {
            _Button111VM1 = new Button111ViewModel(Button111Type.OffHook, true);
            _Button111VM1.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);
            
            _Button111VM2 = new Button111ViewModel(Button111Type.OnHook, true);
            _Button111VM2.ParentViewModelNotifyEvent += new System.EventHandler<AppDataEventArgs>(this.DisplayControllerNotificationExecute);
        }
        #endregion //Constructor

        #region Properties

        public Button111ViewModel Button111VM1
        {
            get { return _Button111VM1; }
            set
            {
                _Button111VM1 = value;
                OnPropertyChanged("Button111VM1");
            }
        }

        public Button111ViewModel Button111VM2
        {
            get { return _Button111VM2; }
            set
            {
                _Button111VM2 = value;
                OnPropertyChanged("Button111VM2");
            }
        }
        /// <summary>
        /// This is used to set the ringing target for the current ringing call.
        /// </summary>
        public TargetType RingingTarget
        {
            get
            {
                return _RingingTarget;
            }
            set
            {
                _RingingTarget = value;
                OnPropertyChanged("RingingTarget");
            }
        }

        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                // Empty or whitespace-only text hides this screen; a null value throws at Trim.
                if (_HeaderText.Trim().Length == 0)
                {
                    IsVisible = false;
                }
                else
                {
                    IsVisible = true;
                }
                OnPropertyChanged("HeaderText");
            }
        }

        public string PhoneNumber
        {
            get { return _PhoneNumber; }
            set
            {
                _PhoneNumber = value;
                // Setting the number also sets the header, which updates IsVisible before
                // PhoneNumber is announced.
                this.HeaderText = _PhoneNumber;
                OnPropertyChanged("PhoneNumber");
            }
        }

        #endregion //Properties

        #region UI Updation
        /// <summary>
        /// Passes the button's event data up with this view model as the sender.
        /// </summary>
        public void DisplayControllerNotificationExecute(object fsender, AppDataEventArgs fEvtArgs)
        {
            ParentViewModelRaiseEvent(this, (fEvtArgs.EventData));
        }
        #endregion
    }
}
