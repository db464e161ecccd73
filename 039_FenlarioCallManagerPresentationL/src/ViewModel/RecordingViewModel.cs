using System;
using Microsoft.Practices.Composite.Presentation.Commands;
using Fenlario.CallManager.Localization;
using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{   
    /// <summary>
    ///  Creating the Recording user control.
    ///  Binding this ViewModel to Recording User Control.
    /// </summary>
    public class RecordingViewModel : WorkspaceViewModel
    {
        #region Fields

        /// <summary>
        /// Private member variable to hold the recording state
        /// </summary>
        private Boolean _IsRecording;
        #endregion

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public RecordingViewModel()
        {
           
        }
        
        /// <summary>
        /// Initializes the ViewModel to values passed in the arguments
        /// </summary>                
        public RecordingViewModel(Boolean fIsRecording)
        {
          
            // Goes through the property so the change notification is raised for the initial
            // value.
            this.IsRecording = (Boolean)fIsRecording;
        }

        #endregion
        
       
        #region Properties
        /// <summary>
        /// Gets or sets the recording state
        /// </summary>
        public Boolean IsRecording
        {
            get
            {
                return _IsRecording ;
            }
            set
            {
                _IsRecording = value;
                // Raised on every set, even when the value is unchanged, so bindings refresh each
                // time the status bar forwards a recording state.
                this.OnPropertyChanged("IsRecording");              
            }
        }
      
        #endregion

        #region DelegateCommands
        #endregion
        #region Event Handlers
        #endregion
        #region Action Methods
        #endregion
}

}
