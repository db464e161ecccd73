/*
 * Binds a button's caption and visibility, and wires a command that relays its parameter string
 * upward with this instance as the sender. The initial caption goes straight into the field. Later
 * assignments through Button222Content notify the view.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows;
using Fenlario.CallManager.InfrastructureLayer;
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class Button222ViewModel : WorkspaceViewModel
    {
        public DelegateCommand<object> ActiveControlCommand { get; set; }
        #region Private Variables
        private string _Button222Content = string.Empty;
        #endregion

        #region Constructor/Destructor
        public Button222ViewModel(string fButtonContent, bool fVisibility)
        {
            _Button222Content = fButtonContent;
            IsVisible = fVisibility;
            // The command is created here, so a Button222ViewModel built by this constructor
            // always has a non-null command.
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion

        /// <summary>
        /// Button222Content property is used for binding.
        /// </summary>
        public string Button222Content
        {
            get
            {
                return _Button222Content;
            }
            set
            {
                _Button222Content = value;
                OnPropertyChanged("Button222Content");
            }
        }

        #region Button Event
        public void ActiveControlCommandExecute(object fParam)
        {
            // The parameter is converted with ToString before it is handed to the parent.
            ParentViewModelRaiseEvent(this, fParam.ToString());
        }

        /// <summary>
        /// Returns true for any parameter.
        /// </summary>
        public bool CanExecuteCommand(object fParam)
        {
            return true;
        }
        #endregion
    }
}
