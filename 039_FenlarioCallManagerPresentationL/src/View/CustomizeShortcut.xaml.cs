using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Fenlario.CallManager.PresentationLayer.ViewModel;

namespace Fenlario.CallManager.PresentationLayer.View
{
    /// <summary>
    /// Interaction logic for CustomizeShortcut.xaml. The owner sets a CustomizeShortcutViewModel as
    /// DataContext. A key pressed in the box becomes the selected command's new shortcut; Save writes
    /// the list to the file CustomShortcutKey loads and raises "ReassignShortcut".
    /// </summary>
    public partial class CustomizeShortcut : Window
    {
        private static readonly Key[] ModifierOnlyKeys = { Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LeftShift, Key.RightShift, Key.LWin, Key.RWin };

        public event EventHandler<AppDataEventArgs> StartupCallManagerNotifyEvent;

        public CustomizeShortcut()
        {
            InitializeComponent();
        }

        private void NewShortcut_PreviewKeyDown(object fSender, KeyEventArgs fKeyEventArgs)
        {
            CustomShortcutKey lShortcutKey = lvShortcuts.SelectedItem as CustomShortcutKey;
            // With Alt held, WPF reports Key.System and the pressed key in SystemKey.
            Key lKey = fKeyEventArgs.Key == Key.System ? fKeyEventArgs.SystemKey : fKeyEventArgs.Key;
            fKeyEventArgs.Handled = true;
            // A modifier alone waits for the key that goes with it.
            if (lShortcutKey == null || ModifierOnlyKeys.Contains(lKey))
                return;
            lShortcutKey.NewTempKey = lKey;
            lShortcutKey.NewTempModifier = Keyboard.Modifiers;
            // Same text as CustomShortcutKey.LoadShortCutKeys gives.
            lShortcutKey.Shortcut = lShortcutKey.NewTempModifier != ModifierKeys.None ? lShortcutKey.NewTempModifier + " + " + lKey : lKey.ToString();
            tbNewShortcut.Text = lShortcutKey.Shortcut;
            lvShortcuts.Items.Refresh();
        }

        private void Save_Click(object fSender, RoutedEventArgs fRoutedEventArgs)
        {
            CustomizeShortcutViewModel lViewModel = (CustomizeShortcutViewModel)DataContext;
            // A command whose shortcut was not changed keeps its Key and Modifier.
            XElement lRoot = new XElement("root", lViewModel.ShortCutKeys.Select(k => new XElement("ShortCutKey",
                new XAttribute("Command", k.Command),
                new XAttribute("Key", k.NewTempKey != Key.None ? k.NewTempKey : k.Key),
                new XAttribute("Modifier", k.NewTempKey != Key.None ? k.NewTempModifier : k.Modifier))));
            lRoot.Save(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Fenlario Call Manager\ShortcutKeys.xml");
            EventHandler<AppDataEventArgs> lHandler = StartupCallManagerNotifyEvent;
            if (lHandler != null)
                lHandler(this, new AppDataEventArgs("ReassignShortcut", string.Empty));
            Close();
        }
    }
}
