using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows;
using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// Button111ViewModel class is used for binding Button111 Property/Commands to View.
    /// </summary>
    public class Button111ViewModel : WorkspaceViewModel
    {
        #region Private variables
        /// <summary>
        /// _Button111State field is placeholder for  storing control state data.
        /// </summary>
        private Button111Type _Button111State;
        #endregion

        /// <summary>
        /// ActiveControlCommand property is used for binding commands to view.
        /// </summary>
        public DelegateCommand<object> ActiveControlCommand { get; private set; }

        #region Constructors/Destructor
        /// <summary>
        /// This constructor creates no ActiveControlCommand, so a button bound to it stays without
        /// a command.
        /// </summary>
        public Button111ViewModel()
        {
            Button111State = Button111Type.OffHook;
        }

        public Button111ViewModel(Button111Type fButtonType, bool fVisibility)
        {
            // The state is set through the property, so a change notification is raised during
            // construction.
            Button111State = fButtonType;
            IsVisible = fVisibility;
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion

        #region Property changed events
        /// <summary>
        /// Button111State property is used for binding.
        /// </summary>
        public Button111Type Button111State
        {
            get
            {
                return _Button111State;
            }
            set
            {
                _Button111State = value;
                OnPropertyChanged("Button111State");
            }
        }
        #endregion

        #region Button Events
        /// <summary>
        /// This method is used to active the appropriate commands
        /// </summary>
        /// <param name="fParam"></param>
        public void ActiveControlCommandExecute(object fParam)
        {
            ParentViewModelRaiseEvent("Button111", fParam.ToString());
        }

        /// <summary>
        /// This method is used to check the command is executed or not.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Return bool value</returns>
        public bool CanExecuteCommand(object fParam)
        {
            return true;
        }
        #endregion
    }
}
