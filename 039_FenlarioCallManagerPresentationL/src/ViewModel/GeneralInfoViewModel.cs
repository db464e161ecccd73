/*
 * Backs a general information screen with an upper-cased header, a body text and an optional Close
 * button. The button exists only once IsButtonVisible has been assigned. Each assignment builds a
 * fresh Button222ViewModel labelled "Close" and subscribes to it, and its presses reach the parent
 * as text with this view model as the sender.
 */
#region NameSpace Declarations

using System;

#endregion NameSpace Declarations

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// This class creates General Information view
    /// </summary>
    public class GeneralInfoViewModel : WorkspaceViewModel
    {
        #region Local Variables

        private string _HeaderText;

        private string _InformationText;

        private Button222ViewModel _Button222VM;

        private bool _IsButtonVisible = false;
        #endregion //Local Variables

        #region Properties

        public Button222ViewModel Button222VM
        {
            get { return _Button222VM; }
            set
            {
                _Button222VM = value;
                OnPropertyChanged("Button222VM");
            }
        }

        #endregion

        #region Properties

        public string HeaderText
        {
            get
            {
                return _HeaderText;
            }
            set
            {
                // The header is stored upper-cased, so "Call ended" is kept and shown as "CALL
                // ENDED". A null value throws at ToUpper.
                _HeaderText = value.ToUpper();
                OnPropertyChanged("HeaderText");
            }
        }

        public string InformationText
        {
            get
            {
                return _InformationText;
            }
            set
            {
                _InformationText = value;
                OnPropertyChanged("InformationText");
            }
        }
        public bool IsButtonVisible
        {
            get
            {
                return _IsButtonVisible;
            }
            set
            {
                _IsButtonVisible = value;
                OnPropertyChanged("IsButtonVisible");
                // Every assignment builds a new close button, even when the value is unchanged.
                // AddButton raises the Button222VM change notification once the new button is set up.
                AddButton(_IsButtonVisible);
            }
        }
        #endregion //Properties

        #region Constructor
        public GeneralInfoViewModel()
        {
        }
      
        #endregion //Constructor
        
        #region Commands
        /// <summary>
        /// Passes the button's event data up as text, with this view model as the sender.
        /// </summary>
        private void DisplayControllerNofityExecute(object fsender, AppDataEventArgs fEvtArgs)
        {
            ParentViewModelRaiseEvent(this, fEvtArgs.EventData.ToString());
        }

        private void AddButton(bool fVisibility)
        {
            // Writes the field instead of the property and raises the Button222VM notification
            // itself, after the subscription, so a bound view only ever sees a button that already
            // forwards its presses. Button222VM stays null until this first runs.
            _Button222VM = new Button222ViewModel("Close",fVisibility);
            _Button222VM.ParentViewModelNotifyEvent += new EventHandler<AppDataEventArgs>(this.DisplayControllerNofityExecute);
            OnPropertyChanged("Button222VM");
        }
        #endregion //Commands
    }
}
