/*
 * Exposes the options area's OptionsType as a bindable property, and a settings command, for the
 * view. Each OptionsState assignment stores the value and raises a change notification by name
 * through the WorkspaceViewModel base, with no equality check. Both constructors create
 * SettingsCommand bound to SettingsExecute, and the second one sets OptionsState first.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    #region References

    using Microsoft.Practices.Composite.Presentation;
    using System.Windows;
    using Microsoft.Practices.Composite.Presentation.Commands;
    using Fenlario.CallManager.InfrastructureLayer;

    #endregion

    /// <summary>
    /// OptionsViewModel
    /// </summary>
    public class OptionsViewModel : WorkspaceViewModel
    {
        #region Data members

        ///<summary>
        ///OptionsState of Options area
        ///</summary>
        private OptionsType _OptionsState;

        #endregion

        #region Properties

        /// <summary>
        /// OptionsState of Options area
        /// </summary>
        public OptionsType OptionsState
        {
            get { return _OptionsState; }
            set
            {
                _OptionsState = value;
                OnPropertyChanged("OptionsState");
            }
        }

        /// <summary>
        /// The private setter means only the constructors assign it. Each one wraps SettingsExecute
        /// with no can-execute delegate, so nothing here changes the command's availability.
        /// </summary>
        public DelegateCommand<object> SettingsCommand { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// parameterless constructor
        /// </summary>
        public OptionsViewModel() 
        {
            SettingsCommand = new DelegateCommand<object>(SettingsExecute);
        }

        /// <summary>
        /// constructor which takes OptionsState as argument
        /// </summary>
        /// <param name="fOptionsState">OptionsState of Options area</param>
        public OptionsViewModel(OptionsType fOptionsState)
        {
            // Goes through the property, so the change notification fires during construction,
            // before any handler can have been attached.
            OptionsState = fOptionsState;
            SettingsCommand = new DelegateCommand<object>(SettingsExecute);
        }
        #endregion

        #region Public Members

        public void CallOptionsExecute(object fParam)
        {
        }

        public void SettingsExecute(object fParam)
        {
        }
        #endregion
    }
}
