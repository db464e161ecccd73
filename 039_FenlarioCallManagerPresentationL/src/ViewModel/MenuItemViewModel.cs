using System.Windows.Controls;
using System.Windows.Input;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// MenuItemViewModel class is used for storing Menu items. 
    /// </summary>
    public class MenuItemViewModel : WorkspaceViewModel
    {
        #region Private variables
        private string _HeaderText;
        private object _Value;
        private bool _IsChecked;
        private bool _IsEnabled;
        private ICommand _Command;
        #endregion
        #region Public properties
        /// <summary>
        /// HeaderText property is used for binding.
        /// </summary>
        public string HeaderText
        {
            get { return _HeaderText; }
            set
            {
                _HeaderText = value;
                OnPropertyChanged("HeaderText");
            }
        }
        
        /// <summary>
        /// Holds the device ID as an object. The menu code reads it back with Convert.ToInt32, so
        /// it must stay convertible to an integer.
        /// </summary>
        public object Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                OnPropertyChanged("Value");
            }

        }
        /// <summary>
        /// IsChecked property is used for setting check flag.
        /// </summary>
        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                _IsChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// IsEnabled property is used for binding.
        /// </summary>
        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set
            {
                _IsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        
        /// <summary>
        /// Command property is used for binding command to View. 
        /// </summary>
        public ICommand Command
        {
            get { return _Command; }
            // Assigning the command raises no change notification, so it must be set before the
            // view binds to it.
            set { _Command = value; }
        }
        #endregion

    }
}
