#region NameSpace Declarations
using Microsoft.Practices.Composite.Presentation.Commands;



#endregion NameSpace Declarations

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// View model for a mute or hook button. It defaults to UnMuted.
    /// </summary>
    public class Button120ViewModel : WorkspaceViewModel
    {
        #region Local Variables

        /// <summary>
        /// This variable holds the state of the button so as to identify the buttons and assign triggers.
        /// </summary>
        private Button120Type _Button120State = Button120Type.UnMuted;

        #endregion //Local Variables

        #region Commands
        
        /// <summary>
        /// This is the command which will get executed when any events occurs in runtime.
        /// </summary>
        public DelegateCommand<object> ActiveControlCommand { get; private set; }

        #endregion //Commands

        #region Properties

        /// <summary>
        /// Gets or sets the variable which holds the state of the button so as to identify the buttons and assign triggers.
        /// </summary>
        public Button120Type Button120State
        {
            get
            {
                return _Button120State;
            }
            set
            {
                _Button120State = value;
                OnPropertyChanged("Button120State");
            }
        }

        #endregion //Properties

        #region Constructors

        /// <summary>
        /// This is the constructor of the class Button120ViewModel.
        /// </summary>
        public Button120ViewModel()
        {
            // Assign default value - UNMUTED
            Button120State = Button120Type.UnMuted;
        }

        /// <summary>
        /// Constructor which is called by Services to update a view, eg at the Init time
        /// </summary>
        /// <param name="fButtonType"></param>
        /// <param name="fVisibility"></param>
        public Button120ViewModel(Button120Type fButtonType, bool fVisibility)
        {
            Button120State = fButtonType;

            IsVisible = fVisibility;

            //Initialize the command for a button.
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion

        #region Command

        /// <summary>
        /// Gets executed whenever there are events going to the Button120 control.
        /// </summary>
        /// <param name="fParam"></param>
        public void ActiveControlCommandExecute(object fParam)
        {
            // The parameter must not be null, since ToString is called on it. The parent receives
            // this button as the sender.
            ParentViewModelRaiseEvent(this, fParam.ToString());
        }

        /// <summary>
        /// Checks the current condition of the command to see if it can get executed.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Always returns true because it does not restrict the events from the UI</returns>
        public bool CanExecuteCommand(object fParam)
        {
            // Always allows execution, so whether clicks are accepted depends only on the view.
            return true;
        }

        #endregion //Commands
    }
}
