/*
 * Exposes a bindable button caption and a command. Executing the command forwards its parameter,
 * as text, to the parent view model, with this instance as the sender. The constructor sets the
 * caption, the visibility and the command. Later caption changes raise a property-change
 * notification.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows;
using Fenlario.CallManager.PresentationLayer.Model;
using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class Button220ViewModel : WorkspaceViewModel
    {
        #region Private variables
        private string _Button220Content = string.Empty;
        #endregion
        public DelegateCommand<object> ActiveControlCommand { get; set; }
        #region Constructor/Destructor
        public Button220ViewModel(string fButtonContent, bool fVisibility)
        {
            // Writes the field rather than the property, so no change notification is raised
            // during construction.
            _Button220Content = fButtonContent;
            IsVisible = fVisibility;
            ActiveControlCommand = new DelegateCommand<object>(ActiveControlCommandExecute, CanExecuteCommand);
        }
        #endregion

        /// <summary>
        /// Button220Content property is used for binding.
        /// </summary>
        public string Button220Content
        {
            get
            {
                return _Button220Content;
            }
            set
            {
                _Button220Content = value;
                OnPropertyChanged("Button220Content");
            }
        }

        #region Button Events
        public void ActiveControlCommandExecute(object fParam)
        {
            // Passes this instance as the first argument, where Button111 passes a name string.
            ParentViewModelRaiseEvent(this, fParam.ToString());
        }

        /// <summary>
        /// Always true, so this check never disables the bound control.
        /// </summary>
        public bool CanExecuteCommand(object fParam)
        {
            return true;
        }
        #endregion
    }

}
