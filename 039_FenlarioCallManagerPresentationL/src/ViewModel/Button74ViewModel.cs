using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows;
using Fenlario.CallManager.InfrastructureLayer;
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// Button74ViewModel class is used for binding Button74 Property/Commands to View.
    /// </summary>
    public class Button74ViewModel : WorkspaceViewModel
    {
        #region Private variables
        /// <summary>
        /// _Button74State field is placeholder for  storing control state data.
        /// </summary>
        private Button74Type _Button74State;
        private bool _IsEnabled;
        /// <summary>
        /// ActiveControlCommand property is used for binding commands to view.
        /// </summary>
        public DelegateCommand<object> ActiveControlCommand { get; set; }
        #endregion

        #region Constructors/Destructor
        /// <summary>
        /// By default the button is visible but disabled and shows the Close state.
        /// </summary>
        public Button74ViewModel()
        {
            Button74State = Button74Type.Close;
            IsVisible = true;
            IsEnabled = false;
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }

        public Button74ViewModel(Button74Type fButtonType, bool fVisibility, bool fIsEnabled)
        {
            Button74State = fButtonType;
            IsVisible = fVisibility;
            // IsEnabled is a bound property of its own and is separate from CanExecuteCommand,
            // which always returns true.
            IsEnabled = fIsEnabled;
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion
        #region Property changed events
        /// <summary>
        /// Button74State property is used for binding.
        /// </summary>
        public Button74Type Button74State
        {
            get
            {
                return _Button74State;
            }
            set
            {
                _Button74State = value;
                OnPropertyChanged("Button74State");
            }
        }
        /// <summary>
        /// IsEnabled property is used for binding.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                _IsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        #endregion
        #region Button Events
        public void ActiveControlCommandExecute(object fParam)
        {
            // The parent receives this instance as the sender and the parameter as text, and a
            // null parameter throws.
            ParentViewModelRaiseEvent(this, fParam.ToString());
        }

        public bool CanExecuteCommand(object fParam)
        {
            return true;
        }
        #endregion
    }
}
