/*
 * Reads keyboard shortcut bindings from an XML file in the user's application data folder, and
 * copies a default file from an embedded resource the first time. LoadShortCutKeys creates the
 * folder if needed and calls CreateDefaultFile when the file is missing. It then turns each
 * ShortCutKey element into a new instance holding Command, Key and Modifier. Parse errors are
 * logged, and the caller gets the list as far as it got.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Xml.Linq;
using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.MainApplication
{
    public class CustomShortCutKey
    {
        /// <summary>
        /// Static, so every instance shares one logger; each constructor call assigns it again.
        /// </summary>
        private static ILogManager _LogMgr = null;
        private string _ApplicationShortCutKeysPath = string.Empty;
        private string _ShortcutKeysFile = "ShortcutKeys.xml";
        public CustomShortCutKey()
        {
            _LogMgr = LogManager.LogManagerInstance;
        }

        public string Command { get; set; }
        public Key Key { get; set; }
        public ModifierKeys Modifier { get; set; }
        public List<CustomShortCutKey> LoadShortCutKeys()
        {
            // The path ends with a backslash, so adding the file name to it gives the full file
            // path.
            _ApplicationShortCutKeysPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Fenlario Call Manager\";
            DirectoryInfo directory = new DirectoryInfo(_ApplicationShortCutKeysPath);
            if (!directory.Exists)
                directory.Create();
            List<CustomShortCutKey> shortCutKeyList = new List<CustomShortCutKey>();
            FileInfo configFile = new FileInfo(_ApplicationShortCutKeysPath + _ShortcutKeysFile);
            if (!configFile.Exists)
                CreateDefaultFile();
            try
            {
                XElement rootNode = XElement.Load(_ApplicationShortCutKeysPath + _ShortcutKeysFile);
                var shortCutKeyNodes = from lShortCuts in rootNode.Elements("ShortCutKey")
                                       select lShortCuts;
            
                foreach (XElement shortCutskey in shortCutKeyNodes)
                {
                    CustomShortCutKey shortCut = new CustomShortCutKey();
                    shortCut.Command = shortCutskey.Attribute("Command").Value;
                    // Enum.Parse matches enum member names, and for the flags Modifier it also
                    // accepts combined values such as "Control, Shift". A missing attribute throws
                    // a NullReferenceException, which the catch below handles.
                    shortCut.Key = (Key)Enum.Parse(typeof(Key), shortCutskey.Attribute("Key").Value);
                    shortCut.Modifier = (ModifierKeys)Enum.Parse(typeof(ModifierKeys), shortCutskey.Attribute("Modifier").Value);
                    shortCutKeyList.Add(shortCut);
                }
            }
            catch (System.Exception lEx)
            {
                // The first bad element ends the loop, and any entries added before it stay in the
                // returned list.
                _LogMgr.LogMessage(LogLevel.Error, "In LoadShortCutKeys");
                _LogMgr.LogMessage(LogLevel.Error, lEx.Message);
            }
            return shortCutKeyList;
        }

        private void CreateDefaultFile()
        {
            _ApplicationShortCutKeysPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Fenlario Call Manager\";
            FileInfo configFile = new FileInfo(_ApplicationShortCutKeysPath + _ShortcutKeysFile);
            // This also replaces an empty file, but LoadShortCutKeys only calls this method when
            // the file does not exist.
            if (!configFile.Exists || configFile.Length == 0)
            {
                string fileContent = string.Empty;
                // This call is outside LoadShortCutKeys' try block, so any exception from reading
                // the resource or writing the file reaches its caller.
                Stream XmlStream = Assembly.GetExecutingAssembly().
                GetManifestResourceStream("Fenlario.CallManager.MainApplication.ShortCutKeys.xml");
                StreamReader readXMLContent = new StreamReader(XmlStream);
                fileContent = readXMLContent.ReadToEnd();
                readXMLContent.Close();
                // false overwrites any existing file, and WriteLine adds a trailing newline.
                StreamWriter writesettingsfile = new StreamWriter(_ApplicationShortCutKeysPath + _ShortcutKeysFile, false);
                writesettingsfile.WriteLine(fileContent);
                writesettingsfile.Close();
            }
        }
    }
}
