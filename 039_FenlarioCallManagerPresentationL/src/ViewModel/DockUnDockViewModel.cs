/*
 * Provides header text and an animation flag for binding, and owns a child close-button view model
 * whose command events it relays upward. The constructor creates that child with the caption
 * "Close", visible, and subscribes to its parent notification event. When the child raises that
 * event, the handler re-raises the event data as a string, with this instance as the sender.
 * Assigning a new Button222VM through the setter does not subscribe to the new child.
 */
using System;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// DockUnDockViewModel class is used for binding DockUnDockControl Property/Commands to View.
    /// </summary>
    public class DockUnDockViewModel : WorkspaceViewModel
    {
        #region Private variables
        private string _HeaderText;
        Button222ViewModel _Button222VM;
        #endregion
        /// <summary>
        /// HeaderText property is used for binding.
        /// </summary>
        public string HeaderText
        {
            get
            {
                return _HeaderText;
            }
            set
            {
                _HeaderText = value;
                OnPropertyChanged("HeaderText");
            }
        }


        /// <summary>
        /// IsAnimated property is used for binding.
        /// </summary>
        public bool IsAnimated
        {
            get
            {
                return _IsAnimated;
            }
            set
            {
                _IsAnimated = value;
                OnPropertyChanged("IsAnimated");
            }
        }

        /// <summary>
        /// Button222VM property is used for binding.
        /// </summary>
        public Button222ViewModel Button222VM
        {
            get
            {
                return _Button222VM;
            }
            set
            {
                _Button222VM = value;
                OnPropertyChanged("Button222VM");
            }
        }

        /// <summary>
        /// Defaults to true through this initializer, and the constructor assigns true again.
        /// </summary>
        private bool _IsAnimated = true;

        public DockUnDockViewModel()
        {
            _IsAnimated = true;
            _Button222VM=new Button222ViewModel("Close",true);
            // Subscribes only to the child created here.
            _Button222VM.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(DisplayControllerNofityExecute);

        }



        /// <summary>
        /// Sends this dock view model, not the child button, as the sender of the relayed event.
        /// </summary>
        private void DisplayControllerNofityExecute(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            ParentViewModelRaiseEvent(this, fAppDataEventArgs.EventData.ToString());
        }
    }
}
