/*
 * Starts the application through a single-instance wrapper. Main hands the arguments to
 * SingleInstanceManager, which creates App on the first launch and routes any later launch to
 * OnStartupNextInstance in the running process. App.OnStartup reads an optional device PID
 * argument and stores it statically on StartupCallManager. It then shows the main window, sets the
 * display controller as its data context, initializes it, and binds F1 and the user's shortcut
 * keys to the controller's command. On a later launch, the window is brought forward only when no
 * argument was given or the business layer accepts the given PID.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.MainApplication;
using Fenlario.CallManager.PresentationLayer;

namespace CyviTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        #region Private members
        /// <summary>
        /// Defines the Infrastructure layer Log instance
        /// </summary>
        private static ILogManager _LogMgr;
        #endregion

        #region Public Members

        /// <summary>
        /// Handed to DisplayController.Languages during startup.
        /// </summary>
        private static System.ComponentModel.ICollectionView Languages
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Startup Instance of the CyviTec Application
        /// </summary>
        public StartupCallManager StartUpCallManagerInstance
        {
            get;
            set;
        }

        #endregion
        #region Main Application Entry Point

        /// <summary>
        /// Main entry point of the CyviTec application
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // IsSingleInstance is set in the constructor, so Run calls OnStartup only in the first
            // process; a second process passes its arguments to the first one's
            // OnStartupNextInstance.
            SingleInstanceManager fApplicationManager = new SingleInstanceManager();
            fApplicationManager.Run(args);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor to initialize the CyviTec's Application object
        /// </summary>
        public App()
        {
            // Stored in a static field so OnStartup can log.
            _LogMgr = LogManager.LogManagerInstance;
        }

        #endregion

        #region overriden methods

        /// <summary>
        /// Creates the CyviTec Instance
        /// </summary>
        /// <param name="fCommandArguments"></param>
        protected override void OnStartup(StartupEventArgs fCommandArguments)
        {
            int lLengthOfArguments = fCommandArguments.Args.Length;
            // Zero or one argument is accepted; more only logs an error and creates no window,
            // though base.OnStartup still runs.
            switch (lLengthOfArguments)
            {
                case 0:
                case 1:// Command line argument could be 1 or there may not be any argument.
                    int lCommandLinePID = -1;

                    if (fCommandArguments.Args.Length != 0)
                    {
                        // The text is read as decimal and logged in hex, e.g. "1234" logs
                        // "0x04D2"; with no argument, -1 logs "0xFFFFFFFF".
                        lCommandLinePID = Convert.ToInt32(fCommandArguments.Args[0]);
                    }

                    _LogMgr.LogMessage(LogLevel.Info, string.Format("Command line PID: 0x{0:X04}", lCommandLinePID));
                    // Must be set before InitCyviTec, which copies it into
                    // DeviceConfig.PidForPrimaryDeviceAttached.
                    StartupCallManager.DevicePidFromCommandLine = lCommandLinePID;

                    //Show the Call Manager Main Window
                    StartUpCallManagerInstance = new StartupCallManager();
                    // The window is shown before InitCyviTec so it is visible even when
                    // connecting to the device service fails.
                    StartUpCallManagerInstance.Show();

                    //Activate the Main Display View and the data from the XML 
                    DisplayController fDisplayController = DisplayController.DisplayControllerInstance;
                    // Languages is handed to the controller before the controller becomes the
                    // window's DataContext.
                    DisplayController.Languages = Languages;
                    StartUpCallManagerInstance.DataContext = fDisplayController;
                    //Initialize Call Manager 
                    StartUpCallManagerInstance.InitCyviTec();

                    // F1 is bound ahead of the custom keys;
                    // CustomizeShortcut_StartupCallManagerNotifyEvent clears InputBindings and
                    // rebuilds the same set after shortcuts are reassigned.
                    KeyBinding lOnlineHelp = new KeyBinding(fDisplayController.CallStateActiveControlCommand, Key.F1 , ModifierKeys.None);                                                    
                    lOnlineHelp.CommandParameter = "OnlineHelp";
                    StartUpCallManagerInstance.InputBindings.Add(lOnlineHelp);

                    CustomShortCutKey lCustomShortcutKeyInstance = new CustomShortCutKey();
                    List<CustomShortCutKey> lShortcutKeyList = lCustomShortcutKeyInstance.LoadShortCutKeys();
                   
                    foreach (CustomShortCutKey fCustomShortcutKey in lShortcutKeyList)
                    {
                        try
                        {
                            // WPF rejects some key and modifier combinations with
                            // NotSupportedException; only that key is skipped and logged, and the
                            // rest are still bound.
                            KeyBinding lInputBinding = new KeyBinding(fDisplayController.CallStateActiveControlCommand, fCustomShortcutKey.Key, fCustomShortcutKey.Modifier);
                            lInputBinding.CommandParameter = fCustomShortcutKey.Command;
                            StartUpCallManagerInstance.InputBindings.Add(lInputBinding);
                        }
                        catch (NotSupportedException)
                        {
                            _LogMgr.LogMessage(LogLevel.Error, "Invalid Shortcut Key : Modifier - " + fCustomShortcutKey.Modifier.ToString() + "  Key-  " + fCustomShortcutKey.Key.ToString());
                        }
                    }
                    break;
                default:  // Unexpected command line argument.
                    _LogMgr.LogMessage(LogLevel.Error, "Invalid commandline argument");
                    break;
            }
            // Runs in every case, so the Startup event is raised even after an invalid argument.
            base.OnStartup(fCommandArguments);
        }

        #endregion         
    }

    public class SingleInstanceManager : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        /// <summary>
        /// Set in OnStartup and read by OnStartupNextInstance to reach the running window's
        /// business layer.
        /// </summary>
        private App lApplicationInstance;
 
        public SingleInstanceManager()
        {
            this.IsSingleInstance = true;
        }
 
        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs fStartupEventArgs)
        {
            lApplicationInstance = new App();      
            lApplicationInstance.InitializeComponent();
            lApplicationInstance.Run();
            // Run blocks until the WPF application shuts down; returning false then tells the base
            // class not to start its own main form.
            return false;
        }

        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs fEventArgs)
        {
            bool lShowMainWindow = true;
            base.OnStartupNextInstance(fEventArgs);

            int lCommandLinePidInt = -1;

            // CommandLine holds the second launch's arguments, not this process's.
            if (fEventArgs.CommandLine.Count != 0)
            {
                lShowMainWindow = false;
                // The business layer is created in InitCyviTec and is checked for null below
                // before use.
                Fenlario.CallManager.BusinessLayer.IApplicationManager lCallManagerBusinessLayer = lApplicationInstance.StartUpCallManagerInstance.CallManagerBusinessLayer;
                

                // The argument is parsed as a decimal integer; text that is not a number leaves
                // the window as it is.
                if (int.TryParse(fEventArgs.CommandLine[0], out lCommandLinePidInt) && lCallManagerBusinessLayer != null)
                {
                    // Only a true result re-shows the window; a false result or non-numeric text
                    // leaves it hidden.
                    if (lCallManagerBusinessLayer.UpdateDisplayStatusForDevice(lCommandLinePidInt))
                    {
                        lShowMainWindow = true;
                    }
                }
            }

            if (lShowMainWindow)
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Activate();
                // Show and Activate do not restore a minimized window, so its state is reset to
                // Normal.
                if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                {
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                }
            }
        }
    }
}
