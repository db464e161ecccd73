/*
 * Holds one flag that tells a bound view whether the conference headset option is enabled; it
 * stays false unless set through the constructor or the property.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    public class ConferenceHeadsetViewModel : WorkspaceViewModel
    {

        /// <summary>
        /// Assigning this public field directly skips the change notification.
        /// </summary>
        public bool _EnableConferenceHeadset = false;

        public bool EnableConferenceHeadset
        {
            get
            {
                return _EnableConferenceHeadset;
            }
            set
            {
                _EnableConferenceHeadset = value;
                OnPropertyChanged("EnableConferenceHeadset");

            }
        }
        



        public ConferenceHeadsetViewModel()
        {

        }

        public ConferenceHeadsetViewModel(bool fValue)
        {
            EnableConferenceHeadset = fValue;

        }

    }
}
