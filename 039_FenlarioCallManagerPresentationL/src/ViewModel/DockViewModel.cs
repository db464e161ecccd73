/*
 * Holds the dock area's DockType for binding. Each DockState assignment stores the value and
 * raises a change notification by name through the WorkspaceViewModel base, with no validation or
 * equality check, so even an identical value is announced.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    #region References

    using Microsoft.Practices.Composite.Presentation;
    using Fenlario.CallManager.InfrastructureLayer;

    #endregion

    /// <summary>
    /// DockViewModel
    /// </summary>
    public class DockViewModel : WorkspaceViewModel
    {
        #region Data members

        ///<summary>
        ///DockState of Dock area
        ///</summary>
        private DockType _DockState;

        #endregion

        #region Properties

        /// <summary>
        /// DockState of Dock area
        /// </summary>
        public DockType DockState
        {
            get { return _DockState; }
            set
            {
                _DockState = value;
                OnPropertyChanged("DockState");
            }
        }

        #endregion
    }
}
