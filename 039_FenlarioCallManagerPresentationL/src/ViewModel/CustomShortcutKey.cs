/*
 * Loads user-defined keyboard shortcuts from an XML file in the user's application-data folder,
 * and first copies a default file from a resource embedded in the entry assembly when that file is
 * missing or empty. LoadShortCutKeys calls CreateDefaultFile, then turns each ShortCutKey element
 * into a new CustomShortcutKey. Each item gets a description from the localized resources and a
 * display text that joins its modifier and key. The logger is a static field shared by every
 * instance and set again by each constructor.
 */
namespace Fenlario.CallManager.PresentationLayer.ViewModel {
    using System.Xml.Linq;
    using System.Windows.Input;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.IO;
    using Fenlario.CallManager.InfrastructureLayer;
    using System.Windows;
    using System.ComponentModel;
    using Fenlario.CallManager.Localization;
    using System.Reflection;
    
    public class CustomShortcutKey : INotifyPropertyChanged {
        
        /// <summary>
        /// Static, so every construction reassigns it to the same log manager instance that the
        /// catch block in LoadShortCutKeys writes to.
        /// </summary>
        private static ILogManager _LogMgr;
        
        public string Command {
            get;
            set;
        }
        
        public Key Key {
            get;
            set;
        }
        
        public ModifierKeys Modifier {
            get;
            set;
        }
        
        public string Description {
            get;
            set;
        }
        
        public string Shortcut {
            get;
            set;
        }
        
        public Key NewTempKey {
            get;
            set;
        }
        
        public ModifierKeys NewTempModifier {
            get;
            set;
        }
        
        public ObservableCollection<CustomShortcutKey> ShortCutKeyCollection {
            get;
            set;
        }
        
        public CustomShortcutKey() {
            _LogMgr = LogManager.LogManagerInstance;
            // Ends with a backslash so the file name can be appended directly without a separator.
            _ApplicationShortCutKeysPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Fenlario Call Manager\";
        }
        
        private string GetDescriptionBasedOnCommand(string fCommandText) {
			string lDesc = string.Empty;
			// For command "Save" the resource key is JCM_CUSTOM_SHORTCUT_SAVE; if no such resource
			// exists, the description stays an empty string.
			var lResponseText = LocalizationManager.ResourceManager.GetObject("JCM_CUSTOM_SHORTCUT_" + fCommandText.ToUpper());
			if(lResponseText != null)
			{
				lDesc = (string)lResponseText;				
			}
			return lDesc;
		}
		
		/// <summary>
		/// If an attribute is missing or a value does not parse, the loop stops, the error is
		/// logged, and the items added before it are still returned.
		/// </summary>
		public ObservableCollection<CustomShortcutKey> LoadShortCutKeys() {
			CreateDefaultFile();
			var lShortCutKeysCollection = new ObservableCollection<CustomShortcutKey>();
			try {
				var lApplicationDataFolder = XElement.Load(_ApplicationShortCutKeysPath + _ShortcutKeysFile);
				var lShortCutKeys = from lShortCuts in lApplicationDataFolder.Elements("ShortCutKey")
				                    select lShortCuts;
				foreach (var lShortCutKey in lShortCutKeys) {
					CustomShortcutKey lIndividualShortCutKey = new CustomShortcutKey();
					lIndividualShortCutKey.Command = lShortCutKey.Attribute("Command").Value;
					// Enum.Parse accepts comma-separated flag names, so a modifier value such as
					// "Control, Shift" becomes a combined ModifierKeys value.
					lIndividualShortCutKey.Key = (Key)Enum.Parse(typeof(Key), lShortCutKey.Attribute("Key").Value);
					lIndividualShortCutKey.Modifier = (ModifierKeys)Enum.Parse(typeof(ModifierKeys), lShortCutKey.Attribute("Modifier").Value);
					lIndividualShortCutKey.Description = GetDescriptionBasedOnCommand(lShortCutKey.Attribute("Command").Value);
					// With Control and key S the text is "Control + S"; with no modifier it is
					// just "S"; combined flags render as "Control, Shift + S".
					if (lIndividualShortCutKey.Modifier != ModifierKeys.None)
						lIndividualShortCutKey.Shortcut = lIndividualShortCutKey.Modifier.ToString() + " + " + lIndividualShortCutKey.Key.ToString();
					else
						lIndividualShortCutKey.Shortcut = lIndividualShortCutKey.Key.ToString();						lShortCutKeysCollection.Add(lIndividualShortCutKey);
				}
			} catch (Exception ex) {
				_LogMgr.LogMessage(LogLevel.FATAL, "In LoadShortCutKeys");
				_LogMgr.LogMessage(LogLevel.FATAL, ex.Message);
			}
			return lShortCutKeysCollection;
		}
				
		/// <summary>
		/// Runs before any read, so an existing non-empty file is left untouched and any other case
		/// gets a fresh copy of the defaults.
		/// </summary>
		private void CreateDefaultFile() {
			_ApplicationShortCutKeysPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Fenlario Call Manager\";
			DirectoryInfo lDirInfo = new DirectoryInfo(_ApplicationShortCutKeysPath);
			if (!lDirInfo.Exists) {
				lDirInfo.Create();
			}
			
			FileInfo lDefaultSportCutKeys = new FileInfo(_ApplicationShortCutKeysPath + _ShortcutKeysFile);
			// If file does not exist in application data folder or length of file is zero then create default file			
			if (!lDefaultSportCutKeys.Exists || lDefaultSportCutKeys.Length == 0) {
				string fileData = string.Empty;
				string[] s = Assembly.GetEntryAssembly().GetManifestResourceNames();
				
				// The embedded resource is read as text and written unchanged into the per-user
				// file.
				Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream("Fenlario.CallManager.MainApplication.ShortCutKeys.xml");
				StreamReader sd = new StreamReader(stream);
				fileData = sd.ReadToEnd();
				sd.Close();
				
				// The false argument overwrites, so a zero-length file is replaced rather than
				// appended to.
				StreamWriter writer = new StreamWriter(_ApplicationShortCutKeysPath + _ShortcutKeysFile, false);
				writer.WriteLine(fileData);
				writer.Close();

			}
		}
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Copies the handler to a local so an unsubscribe between the null check and the call
		/// cannot make it null.
		/// </summary>
		protected virtual void OnPropertyChanged(string fPropertyName) {
			PropertyChangedEventHandler lPropertyChanged = PropertyChanged;
			if (lPropertyChanged != null) {
				PropertyChangedEventArgs lPropertyChangedEventArgs = new PropertyChangedEventArgs(fPropertyName);
				lPropertyChanged(this, lPropertyChangedEventArgs);
			}
		}
				// File name to store Shortcut keys
		private string _ApplicationShortCutKeysPath = string.Empty;
		private string _ShortcutKeysFile = "ShortcutKeys.xml";
    }
}
