using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Configuration;
using System.IO;
using System;
using Fenlario.CallManager.BusinessLayer;
using Fenlario.CallManager.InfrastructureLayer;
using System.Threading;
using System.Windows.Controls.Primitives;


namespace Fenlario.CallManager.MainApplication
{
    /// <summary>
    /// Interaction logic for StartupCallManager.xaml
    /// </summary>
    public partial class StartupCallManager : Window
    {
        #region Const Variables

        /// <summary>
        /// Windows sends this to a window when the user finishes moving or resizing it.
        /// </summary>
        public const int WM_EXITSIZEMOVE = 0x232;

        //The height of the window menu in off-default dpi.
        private const int MENU_HEIGHT = 20;

        //The height of the toolbar in off-default dpi.
        private const int TOOLBAR_HEIGHT = 35;

        private const int DEFAULT_WINDOW_HEIGHT = 320;

        private const int DEFAULT_WINDOW_WIDTH = 280;

        /// <summary>
        /// Sent with HT_CAPTION, this makes Windows treat the click as one on the title bar.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;

        private const int HT_CAPTION = 0x2;
        #endregion

        #region private members
        /// <summary>
        /// This is captured in InitCyviTec, which must run on the UI thread. The business-layer
        /// notification handler compares against it and posts to it, so it has to be set before
        /// that handler is subscribed.
        /// </summary>
        private static System.Windows.Threading.Dispatcher currentDispatcher = null;
        private bool deviceServiceShutDown = false;
        private static ILogManager logMgr = null;
        private readonly int nonClientAreaHeight;
        #endregion

        #region Public Members

        /// <summary>
        /// Gets and sets the Original Size of the Window
        /// </summary>
        public System.Windows.Size OriginalSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Instance of the Business Layer
        /// </summary>
        public BusinessLayer.IApplicationManager CallManagerBusinessLayer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Instance for the Infrastructure layer
        /// </summary>
        public IDeviceConfiguration DeviceConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the Device Command line
        /// </summary>
        public static int DevicePidFromCommandLine
        {
            get;
            set;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Default Constructor to initialize the StartupCallManager object.
        /// </summary>
        public StartupCallManager()
        {

            //Verify settings are not corrupt
            VerifyUserSettings();

            //Get Log Level from config file
            LogLevel lLogLevel = (LogLevel)Properties.Settings.Default.LogLevel;

            //Instantiate the Log Manager Instance 
            logMgr = LogManager.LogManagerInstance;

            //Set Application level to log level stored in config file
            logMgr.ApplicationLogLevel = lLogLevel;

            // This starts true so that Close, minimizing and the Minimize button all hide the
            // window instead of ending the application.
            this.deviceServiceShutDown = true;
            // This is the window height outside the 3:4 content area. It is subtracted before
            // every aspect calculation and added back when the stored height is loaded, so the
            // minimum height is 288 + 80 = 368.
            nonClientAreaHeight = 80;

            //The height of the window non-client area (in off-default dpi);

            //Set the minimum size of the Call Manager 
            this.MinHeight = 288 + this.nonClientAreaHeight;
            this.MinWidth = 252;

            // Both being zero means no size has been stored yet, so the window starts at 280 by
            // 400 (320 plus 80). If only one is zero, the stored values are used as they are.
            if ((Properties.Settings.Default.Height == 0) && (Properties.Settings.Default.Width == 0))
            {
                //Initialize to default size of window
                Properties.Settings.Default.Height = DEFAULT_WINDOW_HEIGHT + this.nonClientAreaHeight;
                Properties.Settings.Default.Width = DEFAULT_WINDOW_WIDTH;
            }
            else
            {
                //The stored height is the client height, so the non-client area height is added
                Properties.Settings.Default.Height = Properties.Settings.Default.Height + this.nonClientAreaHeight;
                Properties.Settings.Default.Width = Properties.Settings.Default.Width;

            }

            // This runs after the settings are adjusted, because the window's size, position and
            // Topmost are two-way bound to them. AdjustScreenSize must follow it so OriginalSize
            // captures the bound size.
            InitializeComponent();
            AdjustScreenSize();
        }
        #endregion

        #region Initializing Call Manager

        /// <summary>
        /// Initializes the Call manager.
        /// </summary>
        public void InitCyviTec()
        {
            //Update the Logger settings if modified
            logMgr.UpdateLogSettings(Properties.Settings.Default.MaximumLogFilesToKeep, Properties.Settings.Default.MaximumSizeOfTheLog);

            //Get the current dispatcher
            currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;


            //Reload the last position of the main window if modified by the user
            System.Windows.Rect workingRectangle = SystemParameters.WorkArea;
            // The saved rectangle must lie wholly inside the work area; otherwise the window is
            // centred. For example, a 280 by 400 window in a 1920 by 1040 work area gets Left 820
            // and Top 320.
            System.Windows.Rect windowRectangle = new System.Windows.Rect(Properties.Settings.Default.Left, Properties.Settings.Default.Top, Properties.Settings.Default.Width, Properties.Settings.Default.Height);

            bool containsWindow = workingRectangle.Contains(windowRectangle);

            if (containsWindow == false)
            {
                //Center the window on the screen
                Properties.Settings.Default.Left = (workingRectangle.Width / 2) - (Properties.Settings.Default.Width / 2);
                Properties.Settings.Default.Top = (workingRectangle.Height / 2) - (Properties.Settings.Default.Height / 2);
            }

            // Instantiates the Device Configuration.
            DeviceConfig = DeviceConfiguration.DeviceConfigurationInstance;

            // Get the Language from the settings.
            DeviceConfig.CyviTecLanguageSelected = Properties.Settings.Default.LanguageSelected;

            // When cyvitec is started for the first time, use the default english language.
            if (string.IsNullOrEmpty(DeviceConfig.CyviTecLanguageSelected))
            {
                // With no saved language, en-US is used and written back to the settings so that
                // it is saved on exit.
                DeviceConfig.CyviTecLanguageSelected = "en-US";
                Properties.Settings.Default.LanguageSelected = DeviceConfig.CyviTecLanguageSelected;
            }
            
            DeviceConfig.FenlarioShowCallManagerDuringCall = Properties.Settings.Default.ShowWindowDuringCall;

            //Set the TopMost property
            DeviceConfig.TopMost = this.Topmost;

            //Instantiate the Buinsess Application Layer
            CallManagerBusinessLayer = new BusinessLayer.ApplicationManager();

            //Subscribe to the event for manipulating the Call manager from the Business layer
            CallManagerBusinessLayer.StartupCallManagerNotifyEvent += new EventHandler<NotifyEventArgs>(CallManagerBusinessLayer_StartUpCallManagerNotifyEvent);

            //Initialzed the new Display controller object
            CallManagerBusinessLayer.InitDisplayController(null);

            //Update the menu settings
            CallManagerBusinessLayer.UpdateMenuSettings(Properties.Settings.Default.LanguageSelected, Properties.Settings.Default.ShowWindowDuringCall, Properties.Settings.Default.Topmost);

            // Feed in PID from commandline to DeviceConfig
            DeviceConfig.PidForPrimaryDeviceAttached = StartupCallManager.DevicePidFromCommandLine;

            //Start Up the Call Manager and connect to the fenlario service.
            //NOTE - Even in the event of exception we need to make sure that call manager shows up.
            try
            {
                // DeviceConfig already holds the command-line PID at this point. The window is
                // already shown, so a failed connection is only logged and the window stays up.
                CallManagerBusinessLayer.ConnectToFenlarioDeviceService();
            }
            catch (Exception ex)
            {
                logMgr.LogMessage(LogLevel.Error, "Exception:" + ex.Message);
            }
        }
        #endregion

        #region Overriden methods
        protected override void OnClosing(System.ComponentModel.CancelEventArgs fEventArgs)
        {
            // While deviceServiceShutDown is true, closing is cancelled and the window is only
            // hidden. It becomes false only on an "Exit" or "ShutDown" notification, and then the
            // settings are saved and the service connection is torn down below.
            fEventArgs.Cancel = this.deviceServiceShutDown;

            //Hide the window
            this.Hide();
            if (this.deviceServiceShutDown == false)
            {
                // To update only the required settings here. This is to skip the unnecessary updation when the MainWindow is hidden/minimized/maximized.
                // Save the modified settings of Call Manager
                Properties.Settings.Default ["LanguageSelected"] = CallManagerBusinessLayer.GetCurrentLanguage();
                Properties.Settings.Default.MaximumLogFilesToKeep = logMgr.MaximumLogFilesToKeep;
                Properties.Settings.Default.MaximumSizeOfTheLog = logMgr.MaximumSizeOfTheLog;
                Properties.Settings.Default.ShowWindowDuringCall = DeviceConfig.FenlarioShowCallManagerDuringCall;
                // The stored height excludes the non-client area, which the constructor adds back
                // on the next start. For example, a 480-high window is saved as 400.
                Properties.Settings.Default.Height = this.Height - this.nonClientAreaHeight;
                Properties.Settings.Default.Width = this.Width;
                Properties.Settings.Default.Save();
                
                CallManagerBusinessLayer.DisconnectFromFenlarioDeviceService();
                CallManagerBusinessLayer.CleanUp();
                // The log manager is closed last so the steps above can still log.
                logMgr.Close();
            }
            // The help process is asked to close on every close, including a plain hide.
            if (DeviceConfig.OnlineHelpProcess != null)
            {
                DeviceConfig.OnlineHelpProcess.CloseMainWindow();

            }
            base.OnClosing(fEventArgs);



        }

        protected override void OnSourceInitialized(System.EventArgs fEventArgs)
        {
            base.OnSourceInitialized(fEventArgs);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                // The window handle exists only from this point on, so the hook that sees
                // WM_EXITSIZEMOVE is added here.
                source.AddHook(new HwndSourceHook(WinProc));
            }
        }

        protected override void OnStateChanged(System.EventArgs fEventArgs)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // The maximum size is recomputed from the current work area.
                AdjustScreenSize();
            }
            else if (this.WindowState == WindowState.Minimized)
            {
                // Close is cancelled while deviceServiceShutDown is true, so minimizing hides the
                // window.
                CleanUpOnExit();
            }
            else if (this.WindowState == WindowState.Normal)
            {
                this.Show();
            }
            base.OnStateChanged(fEventArgs);
        }

        #endregion        

        #region Public Methods

        /// <summary>
        /// The SendMessage function sends the specified message to a window or windows. It calls the window procedure for the specified window and does not return until the window procedure has processed the message. 
        /// </summary>
        /// <param name="hWnd">Handle to the window whose window procedure is to receive the message. If this parameter is HWND_BROADCAST, the message is sent to all top-level windows in the system, including disabled or invisible unowned windows, overlapped windows, and pop-up windows; but the message is not sent to child windows. Windows sends the message directly to the window procedure of the recipient window, bypassing the calling thread's message queue and without yielding control to the system.</param>
        /// <param name="Msg">Specifies the message to be sent.</param>
        /// <param name="wParam">Specifies additional message-specific information. The contents of this parameter depend on the value of the Msg parameter.</param>
        /// <param name="lParam">Specifies additional message-specific information. The contents of this parameter depend on the value of the Msg parameter.</param>
        /// <returns></returns>
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);


        /// <summary>
        /// The ReleaseCapture function releases the mouse capture from a window in the current thread and restores normal mouse input processing. 
        /// A window that has captured the mouse receives all mouse input, regardless of the position of the cursor, except when a mouse button is clicked while the cursor hot spot is in the window of another thread.
        /// </summary>
        /// <returns>If the function succeeds, the return value is nonzero.
        /// If the function fails, the return value is zero. To get extended error information, call GetLastError.</returns>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        #endregion

        #region Window Procedure method

        /// <summary>
        /// WindowProc that can handle the mouse messages.
        /// </summary>
        /// <param name="hwnd">Handle to the window. A window handle identifies the window to receive the message.</param>
        /// <param name="msg">Specifies the message.</param>
        /// <param name="wParam">Specifies additional message-specific information.</param>
        /// <param name="lParam">Specifies additional message-specific information.</param>
        /// <param name="handled">whether the message was handled or not.</param>
        /// <returns></returns>
        private IntPtr WinProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            IntPtr ret = IntPtr.Zero;
            double width;
            double height;

            switch (msg)
            {
                // WM_EXITSIZEMOVE arrives once a move or resize drag ends. The content area
                // (window height minus nonClientAreaHeight) is then brought back to a 3:4
                // width-to-height ratio, driven by whichever edge changed. handled stays false, so
                // default processing still runs.
                case WM_EXITSIZEMOVE:
                    width = this.Width;
                    height = this.Height;

                    // A pure move leaves the size equal to OriginalSize, so nothing is adjusted.
                    if (OriginalSize.Width != this.Width || OriginalSize.Height != this.Height)
                    {
                        // Only the height changed, so the width follows it. For example, height
                        // 480 gives width (480 - 80) * 0.75 = 300, capped at MaxWidth.
                        if (OriginalSize.Width == this.Width)
                        {
                            width = (this.Height - nonClientAreaHeight) * 0.75;
                            height = this.Width * (4.0 / 3);
                            if (width >= MaxWidth)
                            {
                                width = MaxWidth;
                                height = width * (4.0 / 3);
                            }
                            this.Width = width;
                        }
                        else if (OriginalSize.Height == this.Height)
                        {
                            // Only the width changed, so the height follows it. For example, width
                            // 300 gives height 300 * 4/3 + 80 = 480, capped at MaxHeight.
                            width = (this.Height - nonClientAreaHeight) * 0.75;
                            height = this.Width * (4.0 / 3);
                            if (height >= MaxHeight)
                            {
                                height = MaxHeight;
                                width = height * 0.75;
                            }
                            this.Height = height + nonClientAreaHeight;
                        }
                        else
                        {
                            // Both edges changed. At or past the maximum, the window snaps to
                            // MaxWidth by MaxHeight; otherwise the width is recomputed from the
                            // new height.
                            if (width >= MaxWidth)
                            {
                                this.Width = MaxWidth;
                                this.Height = MaxHeight;
                            }
                            else if (height >= MaxHeight)
                            {
                                this.Width = MaxWidth;
                                this.Height = MaxHeight;
                            }
                            else
                            {
                                this.Width = 0.75 * (height - nonClientAreaHeight);
                            }
                        }
                    }
                    // This becomes the baseline that the next drag is compared against.
                    OriginalSize = new System.Windows.Size(this.Width, this.Height);
                    break;
            }

            return ret;
        }
        #endregion

        #region UI Events

        #region Button events

        /// <summary>
        ///  Exit application.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fRoutedEventArgs"></param>
        private void Exit_Clicked(Object fSender, RoutedEventArgs fRoutedEventArgs)
        {
            this.Close();
        }

        /// <summary>
        /// Close the main window.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fRoutedEventArgs"></param>
        private void Minimize_Clicked(Object fSender, RoutedEventArgs fRoutedEventArgs)
        {
            //To hide the window.
            this.Close();            
        }
       
        /// <summary>
        /// Maximize the window.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fRoutedEventArgs"></param>
        private void Maximize_Clicked(Object fSender, RoutedEventArgs fRoutedEventArgs)
        {

            if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }

        }
        #endregion

        #region Move window
        /// <summary>
        /// Drag or maximize the window.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fMouseButtonEventArgs"></param>
        protected void MoveWindow(object fSender, MouseButtonEventArgs fMouseButtonEventArgs)
        {
            if (fMouseButtonEventArgs.LeftButton == MouseButtonState.Pressed)
            {
                // A double click toggles between maximized and normal, as on a standard title bar.
                if (fMouseButtonEventArgs.ClickCount == 2)
                {
                    if (this.WindowState == WindowState.Normal)
                    {
                        this.WindowState = WindowState.Maximized;
                    }
                    else
                    {
                        this.WindowState = WindowState.Normal;
                    }
                }
                else
                {
                    // The window has no system caption (WindowStyle None). The mouse capture is
                    // released and a caption click is sent, so Windows runs its own drag loop.
                    // That loop ends with WM_EXITSIZEMOVE, and the new Left and Top reach the
                    // settings through the bindings.
                    ReleaseCapture();
                    SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                }
            }
        }
        #endregion

        #region Toolbar events

        /// <summary>
        /// Event that occurs when the Toolbar is loaded.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fRoutedEventArgs"></param>
        private void ToolBar_Loaded(object fSender, RoutedEventArgs fRoutedEventArgs)
        {
            ToolBar lToolbar = fSender as ToolBar;
            // This collapses the overflow part of the toolbar's template. If the template has no
            // element named OverflowGrid, nothing changes.
            FrameworkElement lToolbarParentAsFrameworkElement = lToolbar.Template.FindName("OverflowGrid", lToolbar) as FrameworkElement;
            if (lToolbarParentAsFrameworkElement != null)
            {
                lToolbarParentAsFrameworkElement.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #endregion

        #region private member functions

        /// <summary>
        /// Clean Up method to close the call manager application.
        /// </summary>
        private void CleanUpOnExit()
        {
            this.Close();
        }

        /// <summary>
        /// To set the screen size for resizing.
        /// </summary>
        private void AdjustScreenSize()
        {
            double width, height;
            // MaxHeight is the work-area height, and MaxWidth is the width that keeps the content
            // area at 3:4. For example, a 1040-high work area gives MaxWidth 0.75 * (1040 - 80) =
            // 720.
            System.Windows.Rect workingArea = System.Windows.SystemParameters.WorkArea;
            //Set the MaxWidth and MaxHeight to the screen size.
            width = workingArea.Width;
            height = workingArea.Height;
            //Check to see whether it needs more calculation for MaxWidth and MaxHeight.
            if (((width) / (height - this.nonClientAreaHeight)) == 0.75) // 0.75=3/4
            {
                this.MaxHeight = height;
                this.MaxWidth = width;
            }
            else
            {
                width = 0.75 * (height - this.nonClientAreaHeight);
                this.MaxHeight = height;
                this.MaxWidth = width;
            }
            // This resets the baseline WinProc uses to tell which edge a drag changed.
            OriginalSize = new System.Windows.Size(this.Width, this.Height);
        }

        /// <summary>
        /// Ensure that settings are not corrupt due to crash .
        /// In case of settings file in invalid state = Delete the invalid settings file and use the default values from config file.
        /// </summary>
        private static void VerifyUserSettings()
        {
            // Opening the per-user configuration throws ConfigurationErrorsException when
            // user.config cannot be parsed. Deleting that file lets the settings fall back to
            // their defaults. This has to run before the first read of
            // Properties.Settings.Default, which the constructor does right after.
            try
            {
                //Attempt to opening the configuration manager(user settings file for the Application) to check if the file is valid
                System.Configuration.Configuration lConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException lConfigurationException)
            {
                //When application is launched for the very first time the user setting file will not be available. 
                //When application is closed properly user settings file will be stored in user specific local settings folder and 
                //when in invlaid state it will be stored in the temporary folder;therefore the file can be taken form "Temp" folder to create a bak file.
                File.Delete(lConfigurationException.Filename);
            }                  
        }
        /// <summary>
        /// This is the same 3:4 adjustment as the WM_EXITSIZEMOVE case in WinProc, and it also
        /// refreshes OriginalSize.
        /// </summary>
        public void ResizeWindow()
        {
            double width = this.Width;
            double height = this.Height;
            if (OriginalSize.Width != this.Width || OriginalSize.Height != this.Height)
            {
                if (OriginalSize.Width == this.Width)
                {
                    width = (this.Height - nonClientAreaHeight) * 0.75;
                    height = this.Width * (4.0 / 3);
                    if (width >= MaxWidth)
                    {
                        width = MaxWidth;
                        height = width * (4.0 / 3);
                    }
                    this.Width = width;
                }
                else if (OriginalSize.Height == this.Height)
                {
                    width = (this.Height - nonClientAreaHeight) * 0.75;
                    height = this.Width * (4.0 / 3);
                    if (height >= MaxHeight)
                    {
                        height = MaxHeight;
                        width = height * 0.75;
                    }
                    this.Height = height + nonClientAreaHeight;
                }
                else
                {
                    if (width >= MaxWidth)
                    {
                        this.Width = MaxWidth;
                        this.Height = MaxHeight;
                    }
                    else if (height >= MaxHeight)
                    {
                        this.Width = MaxWidth;
                        this.Height = MaxHeight;
                    }
                    else
                    {
                        this.Width = 0.75 * (height - nonClientAreaHeight);
                    }
                }
            }
            OriginalSize = new System.Windows.Size(this.Width, this.Height);
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Event triggered by the Business Layer to execute methods that manipulate the Call Manager
        /// </summary>
        /// <param name="fEventArgs">Arguments passed by the Event - Value - Type - Data</param>
        private void CallManagerBusinessLayer_StartUpCallManagerNotifyEvent(Object fSender, NotifyEventArgs fNotifyEventArgs)
        {
            if (fNotifyEventArgs.ParameterType == EventParameterType.SystemTray)
            {
                if ((bool)fNotifyEventArgs.EventData == true)
                {
                    // Business-layer events may arrive on another thread. On the UI thread the
                    // window is updated directly; otherwise the work is posted at ApplicationIdle
                    // priority, which returns at once and runs after pending UI work.
                    if (Thread.CurrentThread == currentDispatcher.Thread)
                    {
                        this.Show();
                        this.Activate();
                    }
                    else
                    {
                        currentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new System.Action(
                            delegate()
                        {
                            this.Show();
                            this.Activate();
                        }
                            )
                            );
                    }
                }
                else
                {
                    if (Thread.CurrentThread == currentDispatcher.Thread)
                    {
                        this.Hide();
                    }
                    else
                    {
                        currentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new System.Action(
                            delegate()
                            {
                                this.Hide();
                            }
                            ));
                    }
                }
            }
            else if (fNotifyEventArgs.ParameterType == EventParameterType.AlwaysOnTop)
            {
                // Only true is acted on, restoring a minimized window; false changes nothing here.
                if ((bool)fNotifyEventArgs.EventData == true)
                {
                    if (Thread.CurrentThread == currentDispatcher.Thread)
                    {
                        if (this.WindowState == WindowState.Minimized)
                        {
                            this.WindowState = WindowState.Normal;
                        }
                    }
                    else
                    {
                        currentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new System.Action(
                            delegate()
                            {
                                if (this.WindowState == WindowState.Minimized)
                                {
                                    this.WindowState = WindowState.Normal;
                                }
                            }));
                    }
                }

            }
            else
            {
                // For any other parameter type, EventData carries a command name.
                if (fNotifyEventArgs.EventData.ToString() == "AlwaysOnTop")
                {
                    // This toggles the window's Topmost, which is two-way bound to the Topmost
                    // setting.
                    this.Topmost = !this.Topmost;
                }
                else if (fNotifyEventArgs.EventData.ToString() == "Exit")
                {
                    // Clearing the flag lets the following Close go through, so OnClosing saves
                    // the settings and disconnects.
                    this.deviceServiceShutDown = false;
                    this.CleanUpOnExit();
                }
                else if (fNotifyEventArgs.EventData.ToString() == "About")
                {
                    Fenlario.CallManager.PresentationLayer.About aboutWindow = new Fenlario.CallManager.PresentationLayer.About()
                    {
                        Owner = this,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    };

                    // ShowDialog blocks here until the dialog is closed.
                    aboutWindow.ShowDialog();
                }
                else if (fNotifyEventArgs.EventData.ToString() == "CustomizeShortcut")
                {
                    Fenlario.CallManager.PresentationLayer.ViewModel.CustomizeShortcutViewModel gCustomizeShortcutViewModel = new PresentationLayer.ViewModel.CustomizeShortcutViewModel();
                    PresentationLayer.View.CustomizeShortcut gCustomizeShortcutView = new PresentationLayer.View.CustomizeShortcut();
                    gCustomizeShortcutView.DataContext = gCustomizeShortcutViewModel;                   
                    gCustomizeShortcutView.Owner = this;
                    // The dialog raises "ReassignShortcut" after the shortcuts change, which
                    // rebuilds the key bindings.
                    gCustomizeShortcutView.StartupCallManagerNotifyEvent += new EventHandler<Fenlario.CallManager.PresentationLayer.AppDataEventArgs>(CustomizeShortcut_StartupCallManagerNotifyEvent);
                    gCustomizeShortcutView.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                    gCustomizeShortcutView.ShowDialog();
                }
                else if (fNotifyEventArgs.EventData.ToString() == "ShutDown")
                {
                    if (Thread.CurrentThread == currentDispatcher.Thread)
                    {
                        this.deviceServiceShutDown = false;
                        this.CleanUpOnExit();
                    }
                    else
                    {
                        currentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new System.Action(
                            delegate()
                            {
                                this.deviceServiceShutDown = false;
                                this.CleanUpOnExit();
                            }));
                    }
                }

            }
        }

        /// <summary>
        /// Reloads the shortcut key bindings after the shortcuts were reassigned.
        /// </summary>
        /// <param name="fSender"></param>
        /// <param name="fAppDataEventArgs"></param>
        private void CustomizeShortcut_StartupCallManagerNotifyEvent(Object fSender, PresentationLayer.AppDataEventArgs fAppDataEventArgs)
        {
            if (fAppDataEventArgs.EventType.ToString() == "ReassignShortcut")
            {
                PresentationLayer.DisplayController gDisplayController = PresentationLayer.DisplayController.DisplayControllerInstance;
                CustomShortCutKey lCustomShortcutKeyInstance = new CustomShortCutKey();
                List<CustomShortCutKey> lShortcutKeyList = lCustomShortcutKeyInstance.LoadShortCutKeys();
                // Clear also removes the F1 binding, so it is added again before the custom
                // shortcuts.
                this.InputBindings.Clear();

                KeyBinding lOnlineHelp = new KeyBinding(gDisplayController.CallStateActiveControlCommand, Key.F1, ModifierKeys.None);
                lOnlineHelp.CommandParameter = "OnlineHelp";
                this.InputBindings.Add(lOnlineHelp);
                foreach (CustomShortCutKey fCustomShortcutKey in lShortcutKeyList)
                {
                    // A combination that KeyBinding cannot represent throws NotSupportedException.
                    // That entry is logged and skipped so the rest still bind.
                    try
                    {
                        KeyBinding lInputBinding = new KeyBinding(gDisplayController.CallStateActiveControlCommand, fCustomShortcutKey.Key, fCustomShortcutKey.Modifier);
                        lInputBinding.CommandParameter = fCustomShortcutKey.Command;
                        this.InputBindings.Add(lInputBinding);
                    }
                    catch (NotSupportedException)
                    {
                        logMgr.LogMessage(LogLevel.Error, "Invalid Shortcut Key : Modifier - " + fCustomShortcutKey.Modifier.ToString() + "  Key-  " + fCustomShortcutKey.Key.ToString());
                    }
                }
            }
        }

        #endregion
    }

}
