/*
 * Connects the PelleNex device layer to the call manager's display controller. It opens a device
 * manager from an embedded parameters XML and picks one attached device as primary. It checks that
 * device's protocol version and setup mode, reads its state into the shared DeviceConfig store,
 * then copies each of its parameter-change events there before notifying the display. Requests
 * raised by the display become device commands or parameter writes, or are passed upward through
 * StartupCallManagerNotifyEvent. The dispatcher, log manager, configuration and primary device are
 * static and shared, and ConnectToFenlarioDeviceService must run on the UI thread, with
 * DisplayControllerObj set, before device events arrive.
 */
#region using directives

using Fenlario.CallManager.InfrastructureLayer;
using Fenlario.CallManager.PresentationLayer;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

#endregion using directives

namespace Fenlario.CallManager.BusinessLayer
{
    /// <summary>
    /// Refer to IApplicationManager
    /// </summary>
    public class ApplicationManager : IApplicationManager
    {
        /// <summary>
        /// Call managere version
        /// </summary>
        private const int CYVITEC_VERSION = 1;

        /// <summary>
        /// To get current dispatcher
        /// </summary>
        private static Dispatcher _CurrentDispatcher;

        /// <summary>
        /// Device manager object
        /// </summary>
        private PelleNex.DeviceManager deviceManager;

        /// <summary>
        /// Log manager object
        /// </summary>
        private static ILogManager _LogMgr;

        /// <summary>
        /// Event to notify Call Manager(display layer)
        /// </summary>
        public event EventHandler<NotifyEventArgs> StartupCallManagerNotifyEvent;

        /// <summary>
        /// Property to get/set device configuration obj
        /// </summary>
        public static IDeviceConfiguration DeviceConfig { get; set; }

        /// <summary>
        /// Property to get primary device attached
        /// </summary>
        public static PelleNex.Device PrimaryDeviceAttached { get; private set; }

        /// <summary>
        /// Property to get/set display controller object
        /// </summary>
        public DisplayController DisplayControllerObj { get; set; }

        /// <summary>
        /// Property to get/set selected language
        /// </summary>
        public string LanguageSelected { get; set; }
               

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public ApplicationManager()
        {
            // _LogMgr is static, so constructing any instance sets the single reference that every
            // instance and every static use in this class reads.
            _LogMgr = LogManager.LogManagerInstance;
            // While subscribed, the static SystemEvents event keeps this instance reachable
            // through the delegate; CleanUp removes it. Resume handling only acts once a primary
            // device has been registered.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(OnPowerModeChanged);
        }

        #region IApplicationManager Members
        /// <summary>
        /// Initialize device manager and connect to Device Service
        /// </summary>
        public void ConnectToFenlarioDeviceService()
        {
            // Obtain current Dispatcher
            _CurrentDispatcher = Dispatcher.CurrentDispatcher;

            // Create the device configuration instance
            DeviceConfig = DeviceConfiguration.DeviceConfigurationInstance;
            // The language is copied into the configuration only here; a later UpdateMenuSettings
            // changes LanguageSelected and the display controller but does not rewrite
            // DeviceConfig.CyviTecLanguageSelected.
            DeviceConfig.CyviTecLanguageSelected = LanguageSelected;

            // Failures here, including a missing DeviceParameters.xml resource, are only logged.
            // If construction fails, deviceManager stays null, which
            // DisconnectFromFenlarioDeviceService checks for.
            try
            {
                // DeviceParametersDoc is evaluated before the constructor runs, so a resource load
                // failure throws before any manager exists and deviceManager keeps its previous
                // value.
                deviceManager = new PelleNex.DeviceManager(DeviceParametersDoc(),false);
                // Attached devices are enumerated before the two handlers below are attached, so
                // any DeviceAttached raised during this call is not handled by this class.
                deviceManager.GetAttachedDevices();
                // OnDeviceAttached queues its work to _CurrentDispatcher, while OnDeviceDetached
                // runs on whatever thread the device manager raises it on and marshals only the
                // re-registration.
                deviceManager.DeviceAttached += OnDeviceAttached;
                deviceManager.DeviceDetached += OnDeviceDetached;
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged and the method returns normally, so the caller
                // receives no failure signal.
                _LogMgr.LogMessage(LogLevel.Error, "Unable to create DeviceManager instance. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Method that updates display based on attached device pid having GN protocol
        /// </summary>
        /// <param name="pid">Attached device pid having GN protocol</param>
        /// <returns>Boolean indicating pid and handle found</returns>
        public bool UpdateDisplayStatusForDevice(int pid)
        {
            // The result is true whenever the pid's handle was processed, including for
            // incompatible and setup-mode devices. It is false only when an ApplicationException
            // other than SETUP_MODE is caught; other exception types leave the method.
            bool isPidFound = false;
            // -1 is the no-device handle used throughout this class. It stays -1 when no attached
            // device has this pid, and the comparison below then moves the primary to -1 unless it
            // already is -1.
            int handle = -1;

            // Find device handle for pid
            PelleNex.Device device = DeviceConfig.GetAttachedDeviceWithPid(pid) as PelleNex.Device;
            // The 'as' cast yields null both for a pid with no attached device and for an object
            // that is not a PelleNex.Device, and either way the handle stays -1.
            if (device != null)
            {
                handle = device.DeviceHandle;
            }

            // Check if current device is same as the new one
            // Update user interface with new device state
            try
            {
                // When the pid maps to the current primary handle, nothing is read from the
                // device. Example: primary 7 and the pid's device at handle 7 return true with no
                // device traffic; with handle 9 instead, the primary becomes 9 before the
                // compatibility check runs.
                if (DeviceConfig.HandleForPrimaryDeviceAttached != handle)
                {
                    // Initialize handle
                    DeviceConfig.HandleForPrimaryDeviceAttached = handle;

                    // Assign primary handle to display controller
                    this.DisplayControllerObj.CurrentDevice = handle;

                    // Check compatibility
                    if(DeviceCompatibilityCheck(handle,null))
                    {
                        // With a non-null handle, InitDisplayController raises ConnectToNewDevice
                        // into DisplayControllerObj_AppManagerNotifyEvent. That handler
                        // unregisters button events on the old PrimaryDeviceAttached, then
                        // registers on the device at the new primary handle.
                        InitDisplayController(handle);
                        isPidFound = true;
                    }
                    else
                    {
                        // Make it invalid to receive events and prevent further commands
                        DisplayControllerObj.CurrentDevice = -1;
                        // HandleForPrimaryDeviceAttached keeps the incompatible handle; only the
                        // display controller's CurrentDevice is reset to -1.
                        _LogMgr.LogMessage(LogLevel.Info, "Fenlario Call Manager incompatible with connected device");

                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "INCOMPATIBLE_DEVICE", false);
                        isPidFound = true;
                    }
                }
                else
                {
                    // Same handle as the current primary: treated as found without any device
                    // access or display change.
                    isPidFound = true;
                }
            }            
            catch (System.ApplicationException e)
            {
                // DeviceCompatibilityCheck signals setup mode by throwing ApplicationException
                // with exactly this message, so the text must match in both places. Any other
                // ApplicationException is swallowed here and leaves the result false.
                if (e.Message == "SETUP_MODE")
                {
                    // The primary handle is assigned before DeviceCompatibilityCheck runs, so a
                    // SETUP_MODE thrown by that check finds the two equal and the setup screen is
                    // shown.
                    if (handle == DeviceConfig.HandleForPrimaryDeviceAttached)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_SETUP_MODE", false);
                    }
                    isPidFound = true;
                }
            }
            return isPidFound;
        }

        /// <summary>
        /// Method to initializes Display Controller
        /// </summary>
        /// <param name="fDeviceHandle">Handle for attached device</param>
        public void InitDisplayController(object fDeviceHandle)
        {
            // At startup
            if (fDeviceHandle == null)
            {
                // Startup path: it takes the controller from
                // DisplayController.DisplayControllerInstance, initialises it and subscribes to
                // its requests. It returns early so that no ConnectToNewDevice request is raised
                // before a device has been chosen.
                DisplayControllerObj = DisplayController.DisplayControllerInstance;
                DisplayControllerObj.InitDisplayController();
                // From here on, every request the display controller raises arrives in
                // DisplayControllerObj_AppManagerNotifyEvent, on the thread that raises it.
                DisplayControllerObj.AppManagerNotifyEvent += new EventHandler<NotifyEventArgs>(DisplayControllerObj_AppManagerNotifyEvent);
                return;
            }
            else
            {
                // Convert.ToInt32 throws for a value that cannot be converted, and it does so
                // before the connect request below is raised.
                int deviceHandle = Convert.ToInt32(fDeviceHandle);                
            }
            // Calls the request handler directly on the current thread, as if the display had
            // asked to connect to a new device. The handler's ConnectToNewDevice case does not
            // read the true payload.
            DisplayControllerObj_AppManagerNotifyEvent(this, new NotifyEventArgs(DeviceParameterID.ConnectToNewDevice, true));
        }        

        /// <summary>
        /// Method to update settings in Display(from menu) If user chooses color theme then 2 arguments are null
        /// </summary>
        /// <param name="fLanguage">Selected language</param>
        /// <param name="fShowWindowDuringCall">To decide whether to show window during call</param>
        /// <param name="fTopmost">Whether the call manager window should be on top of other windows</param>
        public void UpdateMenuSettings(string fLanguage, bool fShowWindowDuringCall, bool fTopmost)
        {
            // Both values are forwarded unchanged to the display controller, so
            // DisplayControllerObj must already be set or this throws NullReferenceException.
            LanguageSelected = fLanguage;
            DisplayControllerObj.UpdateMenuSettings(fLanguage, fShowWindowDuringCall, fTopmost);
        }
        /// <summary>
        /// Method to register for GN protocol events, get parameters from device
        /// </summary>
        private void RegisterForGNProtocolEvents()
        {
            // The device is found through HandleForPrimaryDeviceAttached, so callers must set that
            // handle first; OnDeviceAttached assigns it right before calling here.
            _LogMgr.LogMessage(LogLevel.Info, "RegisterForGNProtocolEvents called");
            try
            {
                // Get device configuration
                PrimaryDeviceAttached = DeviceConfig.GetAttachedDeviceWithHandle(DeviceConfig.HandleForPrimaryDeviceAttached) as PelleNex.Device;
                // PrimaryDeviceAttached is static and is overwritten even when the lookup fails. A
                // null result therefore also clears the previous primary for
                // DisconnectFromFenlarioDeviceService and for resume handling.
                if(PrimaryDeviceAttached == null)
                {
                    _LogMgr.LogMessage(LogLevel.Error,"RegisterForGNProtocolEvents: PrimaryDeviceAttached is null");
                    return;
                }

                // Connect to the event handler, which gets GN protocol events (once: the device may be chosen again)
                PrimaryDeviceAttached.ParameterChanged -= OnParameterChanged;
                PrimaryDeviceAttached.ParameterChanged += OnParameterChanged;

                // Update handle for display
                DisplayControllerObj.CurrentDevice = DeviceConfig.HandleForPrimaryDeviceAttached;

                // Start listening to button events from headset
                PrimaryDeviceAttached.SendCommand((int)DeviceParameterID.RegisterForButtonEvents, -1);

                // Get model setup
                byte[] modelSetup = PrimaryDeviceAttached.GetBinaryParameter((int)DeviceParameterID.ModelSetup,null);

                // ModelSetup byte 0 is stored as DeviceMode, and byte 1 decides wearing support.
                // Example: {0x03, 0x01, ...} stores DeviceMode 3, wearing-capable true and
                // SetIsWearing 1, while byte 1 of 0xff stores only wearing-capable false. A null
                // array leaves the values written by DeviceCompatibilityCheck.
                if (modelSetup != null)
                {
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode, modelSetup[0]);

                    // check if the device has control capability for wearing mode
                    if (Convert.ToInt32(modelSetup[1]) == 0xff)
                    {
                        // no wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, false);
                    }
                    else
                    {
                        // wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, true);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SetIsWearing, modelSetup[1]);
                    }
                }
                // Reads the rest of the device state and ends by initialising the display
                // controller. A timeout in any of those reads reaches the catches below, so the
                // display is then not initialised for this device.
                UpdateUserInterfaceWithDeviceState();
            }
            catch (PelleNex.DeviceTimeoutException ex)
            {
                // Timeouts also show an information screen to the user; every other exception type
                // is only logged.
                _LogMgr.LogMessage(LogLevel.Error, "Could not register for GN Protocol events");
                _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
            }
            catch(Exception ex)
            {
                _LogMgr.LogMessage(LogLevel.Error, "Could not register for GN Protocol events");
                _LogMgr.LogMessage(LogLevel.Error, ex.Message);                
            }
        }

        /// <summary>
        /// Method to close device manager on exit
        /// </summary>
        public void DisconnectFromFenlarioDeviceService()
        {
            // No manager was created, so there is nothing to release; a call before
            // ConnectToFenlarioDeviceService, or after it failed, returns without effect.
            if (deviceManager == null) { return; }

            if (PrimaryDeviceAttached != null)
            {
                // Unregistering is best effort: any exception is discarded so that the handlers
                // are still removed and ShutDown still runs.
                try
                {
                    // Stop listening to button events from headset
                    PrimaryDeviceAttached.SendCommand((int)DeviceParameterID.UnregisterForButtonEvents, -1);
                }
                catch (Exception) { }
            }

            // Perform clean up in device manager
            deviceManager.DeviceAttached -= OnDeviceAttached;
            deviceManager.DeviceDetached -= OnDeviceDetached;
            // The handlers are removed first, so neither of them is invoked by attach or detach
            // events that ShutDown may raise.
            deviceManager.ShutDown();            
        }

        /// <summary>
        /// Method to do clean up in PowerModeChanged event
        /// </summary>
        public void CleanUp()
        {
            // Removes only the handler added in the constructor; devices are released by
            // DisconnectFromFenlarioDeviceService, not here.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;            
        }        

        /// <summary>
        /// Method to get current fenlario call manager language
        /// </summary>
        public string GetCurrentLanguage()
        {
            // Taken from the display controller rather than from LanguageSelected, so
            // DisplayControllerObj must be set.
            return DisplayControllerObj.GetCurrentLanguage();
        }
        #endregion IApplicationManager Members

        /// <summary>
        /// Send device parameter event to Display controller
        /// </summary>
        /// <param name="fSender">Refers to the sender</param>
        /// <param name="fNotifyEventArgs">Refers to Event Arguments</param>
        private void SendDataToDisplayController(object fSender, NotifyEventArgs fNotifyEventArgs)
        {
            // Runs on the caller's thread; OnParameterChanged calls this without marshalling to
            // the dispatcher.
            DisplayControllerObj.ProcessApplicationData(fSender, fNotifyEventArgs);
        }

        /// <summary>
        /// Send details to CallManager(presentation layer)
        /// </summary>
        /// <param name="fParameterType">Refers to device parameter type</param>
        /// <param name="fEventData">Refers to Event data</param>
        private void SendDataToStartupCallManager(DeviceParameterID fParameterType, object fEventData)
        {
            // Without a subscriber the request is dropped silently, and the caller is not told.
            if (StartupCallManagerNotifyEvent != null)
            {
                StartupCallManagerNotifyEvent(this, new NotifyEventArgs(fParameterType, fEventData));
            }
        }
        #region Device manager events

        /// <summary>
        /// Event that is raised by the device manager when a device is attached 
        /// </summary>
        /// <param name="device">The device that is attached</param>
        private void OnDeviceAttached(PelleNex.Device device)
        {
            // Device manager callbacks may arrive on another thread, so all work is queued to the
            // dispatcher captured in ConnectToFenlarioDeviceService. That method must therefore
            // run first, on the UI thread.
            _CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try 
                {
                // The primary handle is captured before the compatibility check stores the device,
                // so the 'no primary yet' decision below uses the value from before that storing.
                int concurrentDevice = DeviceConfig.HandleForPrimaryDeviceAttached;

                // Besides answering, the check stores a device DeviceConfig did not yet hold and
                // throws SETUP_MODE for a device in setup mode. Devices that fail it are neither
                // counted nor made primary.
                if (DeviceCompatibilityCheck(device.DeviceHandle,device) == true)
                {
                    // Store information
                    DeviceConfig.SetDeviceConfigurationParameter(device.DeviceHandle, DeviceConfigurationType.ProductId, device.ProductId);
                    DeviceConfig.SetDeviceConfigurationParameter(device.DeviceHandle, DeviceConfigurationType.ProductName, device.ProductName);
                    DeviceConfig.SetDeviceConfigurationParameter(device.DeviceHandle, DeviceConfigurationType.FirmwareVersion, device.FirmwareVersion);

                    // Log BT device connected
                    string msg = "Device Attached - PNAME:\"" + device.ProductName + "\" PID:" + device.ProductId;
                    _LogMgr.LogMessage(LogLevel.Info, msg);

                    // Update counter
                    Dictionary<string, int> tempList = new Dictionary<string, int>();
                    // A one-entry dictionary keyed by product name; each device is sent in its own
                    // call, so two devices with the same name cannot clash on the key here.
                    tempList.Add(device.ProductName, device.DeviceHandle);
                    DisplayControllerObj.AddDevicesConnected(tempList);


                    // The preferred PID is kept as a number, but the device reports its product ID
                    // as text. So the number is formatted as PelleNex writes it, "DRANOZA" plus four
                    // uppercase hex digits: PID 418 becomes "DRANOZA01A2". A PID of -1 means no
                    // preferred device. A matching device becomes primary even when another device
                    // already is.
                    if ((DeviceConfig.PidForPrimaryDeviceAttached != -1) && (string.Format("DRANOZA{0:X04}", DeviceConfig.PidForPrimaryDeviceAttached) == device.ProductId))
                    {
                        DeviceConfig.HandleForPrimaryDeviceAttached = device.DeviceHandle;
                        RegisterForGNProtocolEvents();
                    }
                    else
                    {
                        // With no primary before this callback, the first compatible device
                        // becomes primary. Example: primary -1 and handle 4 attaches, so 4 becomes
                        // primary; a later handle 6 is only counted unless its PID matches the
                        // preferred one.
                        if (concurrentDevice == -1)
                        {
                            DeviceConfig.HandleForPrimaryDeviceAttached = device.DeviceHandle;

                            RegisterForGNProtocolEvents();
                        }
                    }
                }
                }
                catch (System.ApplicationException e)
                {
                    // Setup-mode devices are still counted in the device list, but
                    // RegisterForGNProtocolEvents is never called for them here.
                    if (e.Message == "SETUP_MODE")
                    {
                        // Update counter
                        Dictionary<string, int> tempList = new Dictionary<string, int>();
                        tempList.Add(device.ProductName, device.DeviceHandle);
                        DisplayControllerObj.AddDevicesConnected(tempList);

                        // Display warning message only for primary device
                        if (device.DeviceHandle == DeviceConfig.HandleForPrimaryDeviceAttached)
                        {
                            // The display is pointed at the device only to show the setup warning;
                            // the primary handle is not changed.
                            DisplayControllerObj.CurrentDevice = device.DeviceHandle;
                            DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_SETUP_MODE", false);
                        }
                    }
                }
            }));
        }

        /// <summary>
        ///  Event that is raised by the device manager when a device is detached 
        /// </summary>
        /// <param name="device">The device that is detached</param>
        private void OnDeviceDetached(PelleNex.Device device)
        {
            // Runs on the device manager's thread, not the dispatcher. Devices that DeviceConfig
            // does not hold are ignored entirely, so their detach touches neither the list nor the
            // primary.
            if(DeviceConfig.GetAttachedDeviceWithHandle(device.DeviceHandle) != null)
            {
                // Log device detached
                object pid = DeviceConfig.GetDeviceConfigurationParameter(device.DeviceHandle, DeviceConfigurationType.ProductId);
                object pname = DeviceConfig.GetDeviceConfigurationParameter(device.DeviceHandle, DeviceConfigurationType.ProductName);
                // Product ID and name are written on attach only after a successful compatibility
                // check. A device stored while in setup mode lacks them, and when either value is
                // null the log line is skipped.
                if (pid != null && pname != null)
                {
                    string msg = "Device Detached - PNAME:\"" + pname + "\" PID:" + pid;
                    _LogMgr.LogMessage(LogLevel.Info, msg);
                }

                // Saved before removal because RemoveDeviceFromTheList may move the primary
                // handle, and comparing against this saved value is how the method notices that
                // change.
                int concurrentHandle = DeviceConfig.HandleForPrimaryDeviceAttached;

                // Update ListBox
                DisplayControllerObj.RemoveDevicesConnected(device.DeviceHandle);

                // Remove the device from the list of connected devices                
                DeviceConfig.RemoveDeviceFromTheList(device.DeviceHandle);

                // If the primary device is removed then register on the next primary device
                if(DeviceConfig.HandleForPrimaryDeviceAttached != concurrentHandle)
                {
                    // The waiting screen is shown whenever the primary changed, even when another
                    // device is registered as primary right afterwards.
                    DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "WAITING_FOR_THE_DEVICE_TO_CONNECT", false);
                    if(DeviceConfig.HandleForPrimaryDeviceAttached != -1)
                    {                
                        // This callback is not marshalled, so registration, which calls into the
                        // display controller, is queued to the dispatcher unless it is already
                        // running on the dispatcher's thread.
                        if(Thread.CurrentThread != _CurrentDispatcher.Thread)
                        {
                            _CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                RegisterForGNProtocolEvents();
                            }));
                        }
                        else
                        {
                            RegisterForGNProtocolEvents();
                        }
                    }
                }                
            } 
        }
        #endregion Device manager events

        /// <summary>
        /// Method to check the compatibilty of device connected to Fenlario Call Manager.
        /// </summary>
        /// <param name="fDeviceHandle">Device Handle</param>
        /// <param name="device">Device object</param>
        /// <returns></returns>
        private bool DeviceCompatibilityCheck(int fDeviceHandle,PelleNex.Device device)
        {
            bool isCompatible = true;
            byte[] protocolInfo = null;
            PelleNex.Device currentDevice = null;
            // True means DeviceConfig already holds a device for the handle. False means the
            // passed-in device is used, and it is stored before any configuration value is written
            // under its handle.
            bool isPrimaryDeviceAttached = true;

            try
            {
                currentDevice = DeviceConfig.GetAttachedDeviceWithHandle(fDeviceHandle) as PelleNex.Device;
                if (currentDevice == null)
                {
                    if (device == null)
                    {
                        // With neither a stored nor a passed device there is nothing to query, so
                        // the result is incompatible and no message is shown.
                        // UpdateDisplayStatusForDevice can reach this with handle -1 when the pid
                        // is not attached and nothing is stored under -1.
                        return false;
                    }
                    isPrimaryDeviceAttached = false;
                    currentDevice = device;
                }
                // Byte 0 is the protocol version and byte 1 a capability mask decoded further
                // down; both are indexed without checking the array.
                protocolInfo = currentDevice.GetBinaryParameter((int)DeviceParameterID.ProtocolInfo,null);
                short protocolSupported = Convert.ToInt16(protocolInfo[0]);

                // Byte 0 of the protocol info is the protocol version. Only an exact match with
                // CYVITEC_VERSION (1) is accepted, so both older and newer versions
                // are refused.
                if (protocolSupported != CYVITEC_VERSION)
                {
                    _LogMgr.LogMessage(LogLevel.Info, "Fenlario Call Manager incompatible with connected device");
                    // An incompatible device that was not yet stored stays unstored, so a later
                    // detach of it is ignored and it never becomes primary.
                    DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "INCOMPATIBLE_DEVICE", false);
                    isCompatible = false;
                }
                else
                {
                    // device is compatible, carry on register for GN Protocol Events
                    // register to get modelsetup events
                    byte[] modelSetup = currentDevice.GetBinaryParameter((int)DeviceParameterID.ModelSetup,null);

                    // Four bytes with a non-zero byte 3 mean setup mode. Example: {0x01, 0xff,
                    // 0x00, 0x02} is setup mode, while {0x01, 0xff, 0x00, 0x00} or a three-byte
                    // array continues normally.
                    if (modelSetup != null && (modelSetup.Length == 4) && (modelSetup[3] != 0))
                    {
                        // call manager must be in setup mode, tell display controller and return false
                        if (!isPrimaryDeviceAttached)
                        {
                            // The device is stored before the throw, so a later detach still finds
                            // it and the caller's catch can count it under this handle.
                            DeviceConfig.StoreDeviceHandle(fDeviceHandle);
                            DeviceConfig.StoreAttachedDevice(fDeviceHandle, currentDevice);
                        }
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.DeviceSetUp, true);
                        // DeviceSetUp is set true first, so a later ConnectToNewDevice request
                        // shows the setup screen instead of registering. Both callers compare the
                        // message text literally.
                        throw new ApplicationException("SETUP_MODE");
                    }

                    if (!isPrimaryDeviceAttached)
                    {
                        DeviceConfig.StoreDeviceHandle(fDeviceHandle);
                        DeviceConfig.StoreAttachedDevice(fDeviceHandle, currentDevice);
                    }
                    // From here on, configuration values are written under fDeviceHandle even for
                    // a device that will not become primary.
                    DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.DeviceMode, modelSetup[0]);

                    // check if the device has control capability for wearing mode
                    if (Convert.ToInt32(modelSetup[1]) == 0xff)
                    {
                        // no wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.IsWearingCapable, false);
                    }
                    else
                    {
                        // wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.IsWearingCapable, true);
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.SetIsWearing, modelSetup[1]);
                    }

                    // Example: byte 1 = 0x05 sets InCallParameterSupported and
                    // CallingParameterSupported and leaves MuteParameterSupported untouched. Only
                    // true values are written, so a clear bit keeps whatever DeviceConfig already
                    // holds for this handle.
                    short protocolCapabilities = protocolInfo[1];
                    // bit 1 - in call
                    if ((0x01 & protocolCapabilities) == 0x01)
                    {
                        // in call events are supported
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.InCallParameterSupported, true);
                    }

                    // bit 2 - mute indication
                    if ((0x02 & protocolCapabilities) == 0x02)
                    {
                        // mute indication supported
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.MuteParameterSupported, true);
                    }

                    // bit 3 - calling device
                    if ((0x04 & protocolCapabilities) == 0x04)
                    {
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.CallingParameterSupported, true);
                    }

                    // bit 4 - host off hook
                    if ((0x08 & protocolCapabilities) == 0x00)
                    {
                        // Unlike the bits above, this flag is set when 0x08 is clear: byte 1 =
                        // 0x05 makes ButtonEventsSupported true, while 0x0D leaves it as it was.
                        DeviceConfig.SetDeviceConfigurationParameter(fDeviceHandle, DeviceConfigurationType.ButtonEventsSupported, true);
                    }
                }
            }
            catch (PelleNex.UnsupportedParameterException ex)
            {
                string msg = "UnsupportedParameter- " + ex.ParameterId.ToString();
                isCompatible = false;
                // An unsupported parameter makes any device incompatible, but its screen is shown
                // only when the device is already primary; the timeout case below shows its screen
                // for every device.
                if (DeviceConfig.HandleForPrimaryDeviceAttached == fDeviceHandle)
                {
                    DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "INCOMPATIBLE_DEVICE", false);
                }
                _LogMgr.LogMessage(LogLevel.Error, msg);
            }
            catch (PelleNex.DeviceTimeoutException ex)
            {
                isCompatible = false;
                DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                _LogMgr.LogMessage(LogLevel.Error, ex.Message);
            }

            // False after a version mismatch or a caught exception, true otherwise. SETUP_MODE and
            // uncaught exception types leave the method instead of returning.
            return isCompatible;
        }

        /// <summary>
        /// Method to update parameters in User Interface based on Device state when device is connected 
        /// </summary>
        private void UpdateUserInterfaceWithDeviceState()
        {
            // Mute, calling and in-call each fall back to false when the device reports the
            // parameter as unsupported. The later reads have no such fallback, so an unsupported
            // one ends this method in the caller's catch.
            bool parameterFromDevice = false;
            try
            {
                parameterFromDevice = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.Muted,-1);
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.MuteEnabledDisabled, parameterFromDevice);
            }
            catch (PelleNex.UnsupportedParameterException)
            {
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.MuteEnabledDisabled, false);
            }

            // Check if in an incoming call
            try
            {
                parameterFromDevice = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.Calling,-1);
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceCalling, parameterFromDevice);
            }
            catch (PelleNex.UnsupportedParameterException)
            {
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceCalling, false);
            }

            // Check if in call
            try
            {
                parameterFromDevice = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.InCall,-1);
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceInCall, parameterFromDevice);
                if (parameterFromDevice)
                {
                    // Save the current time when device is in call
                    int seconds = PrimaryDeviceAttached.GetIntegerParameter((int)DeviceParameterID.CallTimeSeconds, -1);
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.CallTimeSeconds, seconds);
                }
            }
            catch (PelleNex.UnsupportedParameterException)
            {
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceInCall, false);
            }

            // Update call status
            UpdateCallStatusWithDevice();

            // Get battery info
            byte[] info = PrimaryDeviceAttached.GetBinaryParameter((int)DeviceParameterID.Info,null);
            // Info byte 1 is stored as the battery value, and byte 0 holds the support flags
            // decoded next.
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.Battery, info[1]);

            // The flags are stored as masked ints, not booleans. Flags 0x03 store
            // BatteryLevelSupported 1 and SerialNumberSupported 2, and flags 0x00 store 0 for
            // both.
            short supportFalgs = Convert.ToInt16(info[0]);
            // bit 0 - battery level
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.BatteryLevelSupported, (0x01 & supportFalgs));
            // bit 1 - SN
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SerialNumberSupported, (0x02 & supportFalgs));
                                    
            // get listening mode configuration
            parameterFromDevice = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.SupportABCNoiseCancellation,-1);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ABCMode, parameterFromDevice);

            // Get gesture mode
            byte[] gestureModeInfo = PrimaryDeviceAttached.GetBinaryParameter((int)DeviceParameterID.GetWearingState,null);
            // Bytes 0 and 1 are stored as raw bytes here, while OnParameterChanged stores a bool
            // and an int under the same two keys.
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.GestureEnable, gestureModeInfo[0]);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.GestureMode, gestureModeInfo[1]);

            // check if Hear Through is supported
            bool remoteHearThrough = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.RemoteHearThroughSupported, -1);

            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached,
                DeviceConfigurationType.HearThroughMonitoringCapable, remoteHearThrough);

            // Get the headset monitor level when button events are supported
            bool isButtonEventsSupported = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ButtonEventsSupported);

            // The bool cast needs a value stored under ButtonEventsSupported for this handle, as
            // written by DeviceCompatibilityCheck; the monitor level is read only when that value
            // is true.
            if (isButtonEventsSupported)
            {
                int monitorLevel = PrimaryDeviceAttached.GetIntegerParameter((int)DeviceParameterID.HeadsetMonitorLevelRange, -1);
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetMonitorLevel, monitorLevel);
            }

            int callTime = PrimaryDeviceAttached.GetIntegerParameter((int)DeviceParameterID.CallTime, -1);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.CallTime, callTime);

            // Check whether the device has A2DP enabled
            bool isA2dpEnabled = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.CallingParameterSupported);

            // The A2DP mode is read only when CallingParameterSupported, set from capability bit
            // 0x04 in DeviceCompatibilityCheck, is true for this handle.
            if (isA2dpEnabled)
            {
                bool a2DP = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.GetA2DPMode, -1);
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsA2DP, a2DP);
            }

            int tTempIfMode = 0;
            // UCSoftphone is reset to 0 for the primary on every state refresh, including after
            // resume.
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.UCSoftphone, tTempIfMode);

            // Runs last, so the display controller is initialised only once every value above is
            // in DeviceConfig; an exception earlier skips it.
            DisplayControllerObj.InitializeDisplayController();              
        }

        /// <summary>
        /// Method to get call status
        /// </summary>
        private void UpdateCallStatusWithDevice()
        {
            // get the stored values for call status. (Mode, Handset, Headset, PC)
            byte[] callStatus = PrimaryDeviceAttached.GetBinaryParameter((int)DeviceParameterID.CallStatus,null);
            // Byte order is mode, handset, headset, PC: the first three are read as CallStatus and
            // byte 3 as a TargetType. The event handler's CallStatus case decodes the same layout.
            CallStatus mode = (CallStatus)Convert.ToInt32(callStatus[0]);
            CallStatus handset = (CallStatus)Convert.ToInt32(callStatus[1]);
            CallStatus headset = (CallStatus)Convert.ToInt32(callStatus[2]);
            TargetType pc = (TargetType)Convert.ToInt32(callStatus[3]);

            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ModeCallStatus, mode);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HandsetCallStatus, handset);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetCallStatus, headset);
            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.PCCallStatus, pc);
        }

        /// <summary>
        /// Callback for device parameter change events of the primary device
        /// </summary>
        /// <param name="fEventArgs">The event argument</param>
        private void OnParameterChanged(PelleNex.EventParameterChangedEventArgs fEventArgs)
        {
            // No marshalling happens in this handler, so every display call below runs on the
            // thread that raises the event.
            DeviceParameterID deviceParameterChange = (DeviceParameterID)fEventArgs.parameterId;

            // Only the current primary's events are handled; events from any other device return
            // before anything is logged.
            if (fEventArgs.device.DeviceHandle != DeviceConfig.HandleForPrimaryDeviceAttached)
            {
                return;
            }

            string logEventInfo = "EVENT- " + deviceParameterChange;

            switch (deviceParameterChange)
            {
                // Speed dial
                case DeviceParameterID.FenlarioDeviceButtonSpeedDial:
                    // newValue is unboxed as byte, so this parameter's value must arrive as a byte
                    // or the cast throws InvalidCastException. It is stored in the PCCallStatus
                    // slot as a TargetType.
                    byte target = (byte)fEventArgs.newValue;
                    TargetType deviceButtonValue = (TargetType)target;
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.PCCallStatus, deviceButtonValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + target;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Caller id
                case DeviceParameterID.CallerID:
                    byte[] incomingString = fEventArgs.newValue as byte[];
                    byte firstByte = incomingString[0];
                    // UTF-8 decoding runs first and Substring(1) drops the first character, which
                    // is the selector when that byte decodes to a single character. The NUL search
                    // starts at index 1, so a NUL as the first text character is kept. Example:
                    // selector 0x01, then A, B, NUL, C gives "AB" stored as HandsetCallerId.
                    string remainingEventArgsString = Encoding.UTF8.GetString(incomingString).Substring(1);
                    int indexOfNull = remainingEventArgsString.IndexOf("\0", 1);
                    if (indexOfNull != -1)
                    {
                        remainingEventArgsString = remainingEventArgsString.Substring(0, indexOfNull);
                    }

                    // Selector values other than 0, 1 and 2 store nothing but are still forwarded
                    // to the display, with the selector as event data.
                    switch (firstByte)
                    {
                        case 0x00:
                            {
                                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ModeCallerId, remainingEventArgsString);
                                break;
                            }
                        case 0x01:
                            {
                                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HandsetCallerId, remainingEventArgsString);
                                break;
                            }
                        case 0x02:
                            {
                                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetCallerId, remainingEventArgsString);
                                break;
                            }
                    }
                    logEventInfo = "EVENT- " + deviceParameterChange;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, firstByte));
                    break;

                // Set call time
                case DeviceParameterID.CallTime:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.CallTime, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Listening mode
                case DeviceParameterID.SupportABCNoiseCancellation:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ABCMode, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Headset worn
                case DeviceParameterID.HeadsetWorn:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, true);
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SetIsWearing, fEventArgs.newValue);

                    // Battery support is read again from the device on every worn event, and a
                    // timeout here leaves this handler uncaught.
                    bool isBatteryLevelSupported = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.BatteryLevelSupported, -1);
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.BatteryLevelSupported, isBatteryLevelSupported);

                    logEventInfo = "EVENT- " + deviceParameterChange;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Headset not worn
                case DeviceParameterID.HeadsetNotWorn:
                    // Not worn sets IsWearingCapable and BatteryLevelSupported to false but leaves
                    // the stored SetIsWearing value unchanged.
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, false);
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.BatteryLevelSupported, false);
                    logEventInfo = "EVENT- " + deviceParameterChange;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Gesture state
                case DeviceParameterID.GetWearingState:
                    byte[] gestureEvent = fEventArgs.newValue as byte[];
                    // Byte 1 is logged in every case but stored only while byte 0 is non-zero, so
                    // a disabled gesture keeps the previous GestureMode.
                    bool isActive = Convert.ToBoolean(gestureEvent[0]);
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.GestureEnable, isActive);
                    if (isActive)
                    {
                        int gestureMode = Convert.ToInt32(gestureEvent[1]);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.GestureMode, gestureMode);
                    }
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + gestureEvent[0] + " " + gestureEvent[1];
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Hear through capability
                case DeviceParameterID.RemoteHearThroughSupported:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HearThroughMonitoringCapable, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Call status (Mode, Handset, Headset, PC)
                case DeviceParameterID.CallStatus:
                    if (fEventArgs.newValue != null)
                    {
                        byte[] callStatus = fEventArgs.newValue as byte[];
                        CallStatus mode = (CallStatus)Convert.ToInt32(callStatus[0]);
                        CallStatus handset = (CallStatus)Convert.ToInt32(callStatus[1]);
                        CallStatus headset = (CallStatus)Convert.ToInt32(callStatus[2]);
                        TargetType pc = (TargetType)Convert.ToInt32(callStatus[3]);

                        // Must run before the four statuses below are stored, because it compares
                        // the new bytes against the values still stored from before.
                        ClearCallerIdBasedOnCurrentCallStatus(callStatus);

                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ModeCallStatus, mode);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HandsetCallStatus, handset);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetCallStatus, headset);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.PCCallStatus, pc);

                        logEventInfo = "EVENT- " + deviceParameterChange + " " + callStatus[0] + " " + callStatus[1] + " " + callStatus[2] + " " + callStatus[3];
                        SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    }
                    break;

                // Set a device mode bit
                case DeviceParameterID.SetDeviceModeBit:
                    // Values 0, 1 and 2 select bit 0x01, 0x02 or 0x04, and any other value writes
                    // the mode back unchanged. Example: DeviceMode 4 with value 0 becomes 4 | 0x01
                    // = 5.
                    short modeToSet = Convert.ToInt16(fEventArgs.newValue);
                    int deviceModeSet = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode);
                    if (modeToSet == 0)
                    {
                        deviceModeSet |= 0x01;
                    }
                    else if (modeToSet == 1)
                    {
                        deviceModeSet |= 0x02;
                    }
                    else if (modeToSet == 2)
                    {
                        deviceModeSet |= 0x04;
                    }
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode, deviceModeSet);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Clear a device mode bit
                case DeviceParameterID.ClearDeviceModeBit:
                    short modeToClear = Convert.ToInt16(fEventArgs.newValue);
                    int deviceModeClear = (int)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode);
                    // Each mask keeps the other two of the three low bits: 0x06 clears 0x01, 0x05
                    // clears 0x02 and 0x03 clears 0x04, and any higher bits are dropped as well.
                    // Example: mode 7 with value 1 gives 7 & 0x05 = 5.
                    if (modeToClear == 0)
                    {
                        deviceModeClear = (short)(deviceModeClear & 0x06);
                    }
                    else if (modeToClear == 1)
                    {
                        deviceModeClear = (short)(deviceModeClear & 0x05);
                    }
                    else if (modeToClear == 2)
                    {
                        deviceModeClear = (short)(deviceModeClear & 0x03);
                    }
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode, deviceModeClear);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Battery status
                case DeviceParameterID.BatteryStatusChanged:
                    // The display is notified under Info whether or not values were read again;
                    // when the flag is false, only the event name is logged.
                    bool isBatteryStatusAvailable = Convert.ToBoolean(fEventArgs.newValue);
                    if (isBatteryStatusAvailable)
                    {
                        bool batteryLevelSupported = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.BatteryLevelSupported, -1);
                        bool serialNumberSupported = PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.SerialNumberSupported, -1);
                        int batteryLevel = PrimaryDeviceAttached.GetIntegerParameter((int)DeviceParameterID.BatteryLevel, -1);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.BatteryLevelSupported, batteryLevelSupported);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SerialNumberSupported, serialNumberSupported);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.Battery, batteryLevel);
                        logEventInfo = "EVENT- " + deviceParameterChange + " " + batteryLevelSupported + " " + serialNumberSupported + " " + batteryLevel;
                    }
                    SendDataToDisplayController(null, new NotifyEventArgs(DeviceParameterID.Info, null));
                    break;

                // A2DP mode
                case DeviceParameterID.GetA2DPMode:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsA2DP, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    SendDataToDisplayController(null, new NotifyEventArgs(deviceParameterChange, null));
                    break;

                // Volume parameter supported
                case DeviceParameterID.VolumeRange:
                    // VolumeRange is stored but is the only stored value in this switch that is
                    // not forwarded to the display.
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.CallgainParameterSupported, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    break;

                // Headset monitor level
                case DeviceParameterID.MonitorLevel:
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetMonitorLevel, fEventArgs.newValue);
                    logEventInfo = "EVENT- " + deviceParameterChange + " " + fEventArgs.newValue;
                    // Forwarded under HeadsetMonitorLevelRange, the same ID the request handler
                    // below uses for monitor-level reads.
                    SendDataToDisplayController(null, new NotifyEventArgs(DeviceParameterID.HeadsetMonitorLevelRange, null));
                    break;

                // Model Setup
                case DeviceParameterID.ModelSetup:
                    if (fEventArgs.newValue != null)
                    {
                        byte[] modelSetup = fEventArgs.newValue as byte[];
                        // Only byte 3 is read. Entering setup mode is recorded and shown, while 0
                        // changes nothing, so leaving setup mode is not picked up here.
                        int setupMode = Convert.ToInt32(modelSetup[3]);
                        logEventInfo = "EVENT- " + deviceParameterChange + " " + setupMode;

                        if (setupMode != 0)
                        {
                            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceSetUp, true);
                            DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_SETUP_MODE", false);
                        }
                    }
                    break;
            }

            // Logged once for each event from the primary, including IDs with no case, which log
            // only the event name.
            _LogMgr.LogMessage(LogLevel.Info, logEventInfo);
        }

        /// <summary>
        /// Remove the call state supported
        /// </summary>
        /// <param name="fByteArray">State info</param>
        private void ClearCallerIdBasedOnCurrentCallStatus(byte[] fByteArray)
        {
            CallStatus newMode = (CallStatus)Convert.ToInt32(fByteArray[0]);
            CallStatus newHandset = (CallStatus)Convert.ToInt32(fByteArray[1]);
            CallStatus newHeadset = (CallStatus)Convert.ToInt32(fByteArray[2]);

            CallStatus oldMode = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ModeCallStatus);
            CallStatus oldHandset = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HandsetCallStatus);
            CallStatus oldHeadset = (CallStatus)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetCallStatus);

            // A caller ID is cleared only when the Ringing flag goes from set in the stored status
            // to clear in the new one. Example: stored handset Ringing and new handset without it
            // clears HandsetCallerId; ringing in both keeps it.
            if (((oldMode & CallStatus.Ringing) == CallStatus.Ringing) && ((newMode & CallStatus.Ringing) != CallStatus.Ringing))
            {
                // Clear caller id
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.ModeCallerId, string.Empty);
            }

            if (((oldHandset & CallStatus.Ringing) == CallStatus.Ringing) && ((newHandset & CallStatus.Ringing) != CallStatus.Ringing))
            {
                // Clear caller id
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HandsetCallerId, string.Empty);
            }

            if (((oldHeadset & CallStatus.Ringing) == CallStatus.Ringing) && ((newHeadset & CallStatus.Ringing) != CallStatus.Ringing))
            {
                // Clear caller id
                DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetCallerId, string.Empty);
            }
        }

        /// <summary>
        /// Callback for system power events.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event argument</param>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Only Resume is handled, and work is queued only when a primary device has already
            // been registered.
            if (e.Mode == PowerModes.Resume)
            {
                // Run async, as there may be USB comm at this point
                if(PrimaryDeviceAttached != null)
                {
                    _CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        ReregisterAfterResume();
                    }));
                }
            }
        }

        /// <summary>
        /// Method to re-register after resume.
        /// </summary>
        private void ReregisterAfterResume()
        {
            // Wait for a while
            System.Threading.Thread.Sleep(2000);
            // The queued call runs on the dispatcher thread, so the two-second sleep above holds
            // that thread before the device is touched. The primary is checked again after the
            // wait, because a detach may have cleared it.
            if(PrimaryDeviceAttached == null)
            {
                return;
            }
            _LogMgr.LogMessage(LogLevel.Info, "Registering for Call Manager events after resume");
            try
            {
                // Start listening for events
                PrimaryDeviceAttached.SendCommand((int)DeviceParameterID.RegisterForButtonEvents, -1);

                // Check if the device has gone into setup mode
                byte[] modelSetup = PrimaryDeviceAttached.GetBinaryParameter((int)DeviceParameterID.ModelSetup,null);
                // Only bytes 0 and 1 are used, decoded as in RegisterForGNProtocolEvents; byte 3
                // is not examined and the compatibility check is not run again.
                if (modelSetup != null)
                {
                    DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceMode, modelSetup[0]);

                    // check if the device has control capability for wearing mode
                    if (Convert.ToInt32(modelSetup[1]) == 0xff)
                    {
                        // no wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, false);
                    }
                    else
                    {
                        // wearing mode capability
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.IsWearingCapable, true);
                        DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.SetIsWearing, modelSetup[1]);
                    }
                }

                // Reads the full device state again and initialises the display, as after the
                // first registration.
                UpdateUserInterfaceWithDeviceState();
            }
            catch (PelleNex.DeviceTimeoutException ex)
            {
                _LogMgr.LogMessage(LogLevel.Error, "Could not register for GN Protocol events");
                _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
            }
            catch (Exception ex)
            {
                _LogMgr.LogMessage(LogLevel.Error, "Could not register for GN Protocol events");
                _LogMgr.LogMessage(LogLevel.Error, ex.Message);                
            }
        }
        /// <summary>
        /// Method to handle events from display controller
        /// </summary>
        /// <param name="fSender">Instance that triggered the event</param>
        /// <param name="fNotifyEventArgs">Notify event arguments containing event information</param>
        private void DisplayControllerObj_AppManagerNotifyEvent(object fSender, NotifyEventArgs fNotifyEventArgs)
        {
            if (fNotifyEventArgs == null)
            {
                // A null argument is ignored and nothing is logged.
                return;
            }

            DeviceParameterID deviceEventType = fNotifyEventArgs.ParameterType;
            object eventData = fNotifyEventArgs.EventData;
            // Cases may replace this with a text that includes the event data; the final log call
            // writes it whatever the outcome, even after a caught timeout.
            string logEventInfo = "DCEVENT- " + deviceEventType;

            switch (deviceEventType)
            {
                // To notify Call Manager(Presentation layer)
                case DeviceParameterID.DismissConnectingToAppDevDialog:
                // These display requests are not handled in this class, only passed upward with
                // their data through StartupCallManagerNotifyEvent.
                case DeviceParameterID.DismissConnectingToLyncDialog:
                case DeviceParameterID.DismissErrorDialog:
                case DeviceParameterID.DisplayConnectingToAppDevDialog:
                case DeviceParameterID.DisplayConnectingToLyncDialog:
                case DeviceParameterID.DisplayErrorDialog:
                case DeviceParameterID.JCM_MENUBODY_ABOUT:
                case DeviceParameterID.JCM_MENUBODY_EXIT_APPLICATION:
                case DeviceParameterID.JCM_CUSTOMIZE_HOTKEY:
                case DeviceParameterID.JCM_ALWAYS_ON_TOP:
                case DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL:
                case DeviceParameterID.JCM_SHRINK_AFTER_CALL:
                    logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData; 
                    SendDataToStartupCallManager(deviceEventType, eventData);
                    break;

                // Get attached device on device change
                case DeviceParameterID.ConnectToNewDevice:
                    // Button events are unregistered on the old primary before switching.
                    // Unsupported and detached errors are ignored and a timeout is reported, so in
                    // each case the switch continues.
                    if (PrimaryDeviceAttached != null)
                    {
                        try
                        {
                            //Stop the button click event
                            PrimaryDeviceAttached.SendCommand((int)DeviceParameterID.UnregisterForButtonEvents, -1);
                        }
                        catch (PelleNex.UnsupportedParameterException) { }
                        catch (PelleNex.DeviceDetachedException) { }
                        catch (PelleNex.DeviceTimeoutException ex) 
                        {
                            DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                            _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                        }
                    }

                    // DeviceCompatibilityCheck sets DeviceSetUp true for setup-mode devices. The
                    // bool cast needs a stored value under the current primary handle.
                    bool isInSetupMode = (bool)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.DeviceSetUp);
                    
                    if (!isInSetupMode)
                    {
                        // Register to device manager for device attached events
                        if (Thread.CurrentThread == _CurrentDispatcher.Thread)
                        {
                            RegisterForGNProtocolEvents();
                        }
                        else
                        {
                            _CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                RegisterForGNProtocolEvents();
                            }));
                        }
                    }
                    else
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_SETUP_MODE", false);
                    }
                    break;

                // CallGain Ringtone Volume
                case DeviceParameterID.Callgain:
                case DeviceParameterID.RingVolume:
                case DeviceParameterID.HeadsetMonitorLevel:                
                    try
                    {
                        logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData;
                        // Convert.ToInt32 throws for data it cannot convert, and only device
                        // timeouts are caught here.
                        PrimaryDeviceAttached.SetParameter((int)deviceEventType, Convert.ToInt32(eventData), -1);
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // Hear Through, A2DP, reset
                case DeviceParameterID.SetHearThrough:
                case DeviceParameterID.RemoteHearThroughLevel:
                case DeviceParameterID.SetA2DPMode:
                case DeviceParameterID.ExecuteDeviceReset:
                case DeviceParameterID.ExecuteFactoryReset:
                    logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData;
                    try
                    {
                        // Any failure here, not only a timeout, shows the timeout screen and logs
                        // its message.
                        PrimaryDeviceAttached.SetParameter((int)deviceEventType, Convert.ToInt32(eventData), -1);
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // ABC, GestureMode 
                case DeviceParameterID.SetABCNoiseCancellation:
                case DeviceParameterID.SetWearingState:
                case DeviceParameterID.SetGestureMode:
                case DeviceParameterID.SetListeningMode:
                    try
                    {
                        // The event data is not used. The value written is the stored
                        // PCCallStatus, and converting its name back through Enum.Parse gives the
                        // same integer.
                        TargetType mode = (TargetType)DeviceConfig.GetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.PCCallStatus);
                        int mode_value = (int)Enum.Parse(typeof(TargetType), mode.ToString());

                        logEventInfo = "DCEVENT- " + deviceEventType;
                        PrimaryDeviceAttached.SetParameter((int)deviceEventType, (int)mode_value,-1);
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // Device commands
                case DeviceParameterID.RegisterForButtonEvents:
                case DeviceParameterID.UnregisterForButtonEvents:
                case DeviceParameterID.UCSimulateMirroredButton:
                case DeviceParameterID.UCLaunchApp:
                    try
                    {
                        // Commands carry no value: the parameter ID itself is the command sent.
                        PrimaryDeviceAttached.SendCommand((int)deviceEventType, -1);
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // Mute, Hear Through
                case DeviceParameterID.Mute:
                case DeviceParameterID.GetHearThrough:
                    logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData;
                    try
                    {
                        // Convert.ToBoolean accepts a bool, a number (non-zero is true) or the
                        // strings "True" and "False".
                        PrimaryDeviceAttached.SetParameter((int)deviceEventType, Convert.ToBoolean(eventData), -1);
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // Get call state isActive true or false? send the event info
                case DeviceParameterID.Callers:
                    try
                    {
                        // Null data means read: the device value is stored under Callers and the
                        // display is notified. Non-null data is written to the device as a bool.
                        if (fNotifyEventArgs.EventData == null)
                        {
                            bool isActive = PrimaryDeviceAttached.GetBooleanParameter((int)deviceEventType, -1);
                            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.Callers, isActive);
                            SendDataToDisplayController(this, new NotifyEventArgs(deviceEventType, null));
                        }
                        else
                        {
                            logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData;
                            PrimaryDeviceAttached.SetParameter((int)deviceEventType, Convert.ToBoolean(eventData), -1);
                        }
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;

                // The monitor level
                case DeviceParameterID.HeadsetMonitorLevelRange:
                    try
                    {
                        // Same read-or-write split as Callers, with an int value; a read stores
                        // the level under HeadsetMonitorLevel.
                        if (fNotifyEventArgs.EventData == null)
                        {
                            int monitorLevel = PrimaryDeviceAttached.GetIntegerParameter((int)deviceEventType, -1);
                            DeviceConfig.SetDeviceConfigurationParameter(DeviceConfig.HandleForPrimaryDeviceAttached, DeviceConfigurationType.HeadsetMonitorLevel, monitorLevel);
                            SendDataToDisplayController(this, new NotifyEventArgs(deviceEventType, null));
                        }
                        else
                        {
                            logEventInfo = "DCEVENT- " + deviceEventType + " " + eventData;
                            PrimaryDeviceAttached.SetParameter((int)deviceEventType, Convert.ToInt32(fNotifyEventArgs.EventData), -1);
                        }
                    }
                    catch (PelleNex.DeviceTimeoutException ex)
                    {
                        DisplayControllerObj.ShowGeneralInfoViewScreen("INFORMATION", "DEVICE_TIMEOUT_EXCEPTION", false);
                        _LogMgr.LogMessage(LogLevel.Error, ex.Message);
                    }
                    break;            
            }
            _LogMgr.LogMessage(LogLevel.Info, logEventInfo);
        }

        /// <summary>
        /// Method to get device parameters document in xml format
        /// </summary>
        /// <returns>Device parameter document</returns>
        private static XDocument DeviceParametersDoc()
        {
            XDocument deviceParametersDoc;

            // Manifest resource names are matched exactly, so a renamed file, folder or namespace
            // makes GetManifestResourceStream return null at run time.
            const string deviceParametersResource = "Fenlario.CallManager.BusinessLayer.Resources.DeviceParameters.xml";

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(deviceParametersResource))
            {
                if (stream == null)
                {
                    // Thrown into ConnectToFenlarioDeviceService, which logs it and leaves
                    // deviceManager unset.
                    throw new System.IO.FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                // XDocument.Load reads the whole document before the reader and the stream are
                // disposed, so the returned document no longer depends on either.
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    deviceParametersDoc = XDocument.Load(xmlReader);                    
                }
            }
            return deviceParametersDoc;
        }
    }
}
