using System.Collections.ObjectModel;

namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// CustomizeShortcutViewModel class is used for binding CustomizeShortcut Property/Commands to View. 
    /// </summary>
    public class CustomizeShortcutViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// This helper loads the shortcut list once, in the constructor.
        /// </summary>
        CustomShortcutKey lCustomShortcutKey;

        private CustomizeShortcutViewModel _CustomizeShortcutVM;

        private ObservableCollection<CustomShortcutKey> _ShortCutKeys;

        /// <summary>
        /// CustomizeShortcutVM property is used for binding.
        /// </summary>
        public CustomizeShortcutViewModel CustomizeShortcutVM
        {
            get
            {
                return _CustomizeShortcutVM;
            }
            set
            {
                _CustomizeShortcutVM = value;
                OnPropertyChanged("CustomizeShortcutVM");
            }
        }

        /// <summary>
        /// ShortCutKeys property is used for binding.
        /// </summary>
        public ObservableCollection<CustomShortcutKey> ShortCutKeys
        {
            get
            {
                return _ShortCutKeys;
            }
            set
            {
                _ShortCutKeys = value;
                OnPropertyChanged("ShortCutKeys");
            }
        }

        /// <summary>
        /// The shortcut keys are loaded when the view model is created. CustomizeShortcutVM is
        /// never set here, so it stays null until a caller assigns it.
        /// </summary>
        public CustomizeShortcutViewModel()
        {
            lCustomShortcutKey = new CustomShortcutKey();
            ShortCutKeys = lCustomShortcutKey.LoadShortCutKeys();
        }
    }
}
