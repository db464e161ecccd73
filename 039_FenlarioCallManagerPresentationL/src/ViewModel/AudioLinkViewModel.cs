using System.Windows;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// AudioLinkViewModel class is used for binding AudioLinkControl Property/Commands to View. 
    /// </summary>
    public class AudioLinkViewModel : WorkspaceViewModel
    {
        private AudioLinkType _AudioLinkState;

        /// <summary>
        /// AudioLinkState property is used for binding.
        /// </summary>
        public AudioLinkType AudioLinkState
        {
            get
            {
                return _AudioLinkState;
            }

            set
            {
                // No equality check is made, so setting the same value still raises a change
                // notification.
                _AudioLinkState = value;
                OnPropertyChanged("AudioLinkState");
            }
        }

        public AudioLinkViewModel()
        {
        }
    }
}
