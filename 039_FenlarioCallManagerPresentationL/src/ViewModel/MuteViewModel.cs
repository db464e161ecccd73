namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    #region References

    using Microsoft.Practices.Composite.Presentation;
    using System.Windows.Threading;
    using System.Windows;

    #endregion

    /// <summary>
    /// MuteViewModel
    /// </summary>
    public class MuteViewModel : WorkspaceViewModel
    {
        #region Data members

        ///<summary>
        ///IsMute is true if device on mute
        ///</summary>
        private bool _IsMute;

        #endregion

        #region Properties

        /// <summary>
        /// IsMute is true if device on mute
        /// </summary>
        public bool IsMute
        {
            get { return _IsMute; }
            set
            {
                // A change notice is raised on every set, even when the value is unchanged.
                _IsMute = value;
                OnPropertyChanged("IsMute");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// parameterless constructor
        /// </summary>
        public MuteViewModel() {}

        /// <summary>
        /// Sets the value through the property, so a change notice is raised during construction.
        /// </summary>
        public MuteViewModel(bool fIsMute)
        {
            IsMute = fIsMute;
        }

        #endregion
    }
}
