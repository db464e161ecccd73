#region NameSpace Declarations
using Microsoft.Practices.Composite.Presentation.Commands;
#endregion NameSpace Declarations

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// View model for a call-control button whose state selects its look and whose clicks are
    /// passed to the parent.
    /// </summary>
    public class Button240ViewModel : WorkspaceViewModel
    {
        #region Local Variables

        /// <summary>
        /// This variable holds the state of the button240
        /// </summary>
        private Button240Type _Button240State;

        #endregion //Local Variables

        #region Commands
        
        /// <summary>
        /// This is the command which will get executed when any events occurs in runtime.
        /// </summary>
        public DelegateCommand<object> ActiveControlCommand { get; set; }

        #endregion //Commands

        #region Properties

        /// <summary>
        /// Gets or sets the variable which holds the state of the button type
        /// </summary>
        public Button240Type Button240State
        {
            get
            {
                return _Button240State;
            }
            set
            {
                _Button240State = value;
                OnPropertyChanged("Button240State");
            }
        }

        #endregion //Properties

        #region Constructors

        /// <summary>
        /// This is the constructor of the class Button240ViewModel.
        /// </summary>
        public Button240ViewModel()
        {
            // Assign default value
            Button240State = Button240Type.OffHook;
        }

        public Button240ViewModel(Button240Type fButtonType, bool fVisibility)
        {
            Button240State = fButtonType;

            IsVisible = fVisibility;

            //Initialize the command for a button.
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion

        #region Command

        /// <summary>
        /// Gets executed whenever there are events going to the Button240 control.
        /// </summary>
        /// <param name="fParam"></param>
        public void ActiveControlCommandExecute(object fParam)
        {
            // The command parameter must not be null, since ToString is called on it.
            ParentViewModelRaiseEvent(this, fParam.ToString());
        }

        /// <summary>
        /// Checks the current condition of the command to see if it can get executed.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Always returns true because it does not restrict the events from the UI</returns>
        public bool CanExecuteCommand(object fParam)
        {
            return true;
        }
        #endregion //Commands
    }
}
