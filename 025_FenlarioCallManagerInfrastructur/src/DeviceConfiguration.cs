using System;
using System.Collections.Generic;
using System.Linq;
using PelleNex;
using System.Diagnostics;

namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// This class implements the IDeviceConfiguration interface and defines 
    /// repository of the attached devices.
    /// DeviceConfiguration is a singleton class. 
    /// </summary>
    public sealed class DeviceConfiguration : IDeviceConfiguration
    {
        /// <summary>
        /// object to sychronize the creation of the singleton instance
        /// </summary>
        private static object _SyncRoot = new Object();

        /// <summary>
        /// static variable to hold singleton instance
        /// </summary>
        private static volatile DeviceConfiguration _DeviceConfigurationInstance;

        /// <summary>
        /// Repository of the attached devices, keyed by the device handle
        /// </summary>
        private Dictionary<int, DeviceConfigurationData> _ListOfDevicesAttached;

        /// <summary>
        /// Private Constructor
        /// </summary>
        private DeviceConfiguration()
        {
            // Minus one marks that no primary device is chosen yet.
            _ListOfDevicesAttached = new Dictionary<int, DeviceConfigurationData>();
            HandleForPrimaryDeviceAttached = -1;
        }

        /// <summary>
        /// Singleton access
        /// </summary>
        /// DeviceConfigurationInstance
        public static DeviceConfiguration DeviceConfigurationInstance
        {
            get
            {
                // For purposes of early checking to reduce
                // locking time. Volatile guarantees 
                // same value as inner lock check.
                if (_DeviceConfigurationInstance == null)
                {
                    // Monitor provides a loadable lock
                    // mechanism
                    lock (_SyncRoot)
                    {
                        // Check ensures lazy creation of
                        // DeviceConfigurationInstance.
                        // Ensures sure only one instance is created
                        if (_DeviceConfigurationInstance == null)
                        {
                            _DeviceConfigurationInstance = new DeviceConfiguration();
                        }
                    }
                }
                return _DeviceConfigurationInstance;
            }
        }

        /// <summary>
        /// Property to get/set a handle for primary device attached
        /// </summary>
        public int HandleForPrimaryDeviceAttached
        {
            // Holds minus one whenever no device is attached; RemoveDeviceFromTheList resets it
            // when the last one goes.
            get;
            set;
        }

        /// <summary>
        /// Property to get/set a Process ID for primary device attached
        /// </summary>
        public int PidForPrimaryDeviceAttached
        {
            get;
            set;
        }

        /// <summary>
        /// Property to get/set Selected Language by the user
        /// </summary>
        public string CyviTecLanguageSelected
        {
            get;
            set;
        }

        /// <summary>
        /// Property to get/set Setting for showing Fenlario Call Manager during Call by the user
        /// </summary>
        public bool FenlarioShowCallManagerDuringCall
        {
            get;
            set;
        }

        /// <summary>
        /// Property to get/set Top Most Form position
        /// </summary>
        public bool TopMost
        {
            get;
            set;
        }

        /// <summary>
        /// Property to get/set Help process instance 
        /// </summary>
        public Process OnlineHelpProcess
        {
            get;
            set;
        }

        /// <summary>
        /// SetDeviceConfigurationParameter routine is used to store device configuration parameters
        /// for the useful reference of Fenlario Call Manager.
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fDeviceConfigurationType - Type  of configuration that can be set
        /// fConfigurationData - Actual value to set the configuration type
        public void SetDeviceConfigurationParameter(int fDeviceHandle,
                                        DeviceConfigurationType fDeviceConfigurationType,
                                                            object fConfigurationData)
        {
            //Get the device instance from _ListOfDevicesAttached dictionary based on the handle
            DeviceConfigurationData DeviceParameters = new DeviceConfigurationData();
            // The new object above is discarded: TryGetValue sets the variable to null when the
            // handle is unknown, so unknown handles are ignored without error.
            _ListOfDevicesAttached.TryGetValue(fDeviceHandle, out DeviceParameters);

            // Switch based on the device configuration type, store the device configuration data
            if (DeviceParameters != null)
            {
                switch (fDeviceConfigurationType)
                {
                    case DeviceConfigurationType.ProductId:
                        // ToString throws on a null value; string settings cannot be cleared to
                        // null through this method.
                        DeviceParameters.ProductId = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.ProductName:
                        DeviceParameters.ProductName = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.FirmwareVersion:
                        DeviceParameters.FirmwareVersion = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.SPCallStatus:
                        // A direct unboxing cast requires the value boxed as CallStatus or its
                        // exact underlying int; other numeric types throw InvalidCastException.
                        DeviceParameters.SPCallStatus = (CallStatus)fConfigurationData;
                        break;

                    case DeviceConfigurationType.HPCallStatus:
                        DeviceParameters.HPCallStatus = (CallStatus)fConfigurationData;
                        break;

                    case DeviceConfigurationType.MPCallStatus:
                        DeviceParameters.MPCallStatus = (CallStatus)fConfigurationData;
                        break;

                    case DeviceConfigurationType.TargetForeground:
                        DeviceParameters.TargetForeground = (TargetType)fConfigurationData;
                        break;

                    case DeviceConfigurationType.IsSoftphoneAvailable:
                        // Convert accepts strings such as "true" as well as numbers, where any
                        // non-zero number becomes true.
                        DeviceParameters.IsSoftphoneAvailable = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsHardPhoneAvailable:
                        DeviceParameters.IsHardPhoneAvailable = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsMobilePhoneAvailable:
                        DeviceParameters.IsMobilePhoneAvailable = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.VolumeStatus:
                        // Convert.ToInt32 rounds doubles to the nearest even integer and throws on
                        // values outside the int range.
                        DeviceParameters.VolumeStatus = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.AudioStatus:
                        DeviceParameters.AudioStatus = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.BatteryStatus:
                        DeviceParameters.BatteryStatus = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.ConferenceStatus:
                        DeviceParameters.ConferenceStatus = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsMPConnected:
                        DeviceParameters.IsMPConnected = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsBridgingSupported:
                        DeviceParameters.IsBridgingSupported = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsDocked:
                        DeviceParameters.IsDocked = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsMute:
                        DeviceParameters.IsMute = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsParkingSupported:
                        DeviceParameters.IsParkingSupported = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsPCPseudoCallSupported:
                        DeviceParameters.IsPCPseudoCallSupported = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsRecordingSupported:
                        DeviceParameters.IsRecordingSupported = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsSoundModeSupported:
                        DeviceParameters.IsSoundModeSupported = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.SupportedLanguageCode:
                        DeviceParameters.SupportedLanguageCode = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.SystemState:
                        DeviceParameters.SystemState = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.SoftPhoneCallerID:
                        DeviceParameters.SoftPhoneCallerID = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.HardPhoneCallerID:
                        DeviceParameters.HardPhoneCallerID = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.MobilePhoneCallerID:
                        DeviceParameters.MobilePhoneCallerID = fConfigurationData.ToString();
                        break;

                    case DeviceConfigurationType.IsCharging:
                        DeviceParameters.IsCharging = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.DockedType:
                        DeviceParameters.DockedType = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.TargetPlugStatus:
                        DeviceParameters.TargetPlugStatus = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.SoundMode:
                        DeviceParameters.SoundMode = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.EHookType:
                        DeviceParameters.EHookType = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.CurrentLanguageCode:
                        DeviceParameters.CurrentLanguageCode = Convert.ToInt32(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsAudioOpen:
                        DeviceParameters.IsAudioOpen = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsRecording:
                        DeviceParameters.IsRecording = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsBatteryLow:
                        DeviceParameters.IsBatteryLow = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsSPConnected:
                        DeviceParameters.IsSPConnected = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsHPConnected:
                        DeviceParameters.IsHPConnected = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsRecordingEnabled:
                        DeviceParameters.IsRecordingEnabled = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsPseudoCall:
                        DeviceParameters.IsPseudoCall = Convert.ToBoolean(fConfigurationData);
                        break;

                    case DeviceConfigurationType.IsSetupMode:
                        DeviceParameters.IsSetupMode = Convert.ToBoolean(fConfigurationData);
                        break;

                    default:
                        // The other layers' keys: converted to the type they are read as.
                        object defaultValue;
                        if (DeviceConfigurationData.Defaults.TryGetValue(fDeviceConfigurationType, out defaultValue))
                        {
                            DeviceParameters.Values[fDeviceConfigurationType] = (defaultValue == null) ? fConfigurationData
                                : Convert.ChangeType(fConfigurationData, defaultValue.GetType());
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// GetDeviceConfigurationParameter routine is used to get the device configuration parameter
        /// from the device repository based on the device handle
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fDeviceConfigurationType - Type  of configuration that can be set
        /// Returns device configuration data of type object 
        public object GetDeviceConfigurationParameter(int fDeviceHandle, DeviceConfigurationType fDeviceConfigurationType)
        {
            // Get the configuration data based on the name
            object TempChannel = new object();

            //Get existing channel data
            DeviceConfigurationData DeviceParameters;
            // Reads no lock here or in the setter, so the shared dictionary is not guarded against
            // concurrent changes.
            _ListOfDevicesAttached.TryGetValue(fDeviceHandle, out DeviceParameters);

            if (DeviceParameters != null)
            {
                switch (fDeviceConfigurationType)
                {
                    case DeviceConfigurationType.ProductId:
                        TempChannel = DeviceParameters.ProductId;
                        break;

                    case DeviceConfigurationType.ProductName:
                        TempChannel = DeviceParameters.ProductName;
                        break;

                    case DeviceConfigurationType.FirmwareVersion:
                        TempChannel = DeviceParameters.FirmwareVersion;
                        break;

                    case DeviceConfigurationType.SPCallStatus:
                        TempChannel = DeviceParameters.SPCallStatus;
                        break;

                    case DeviceConfigurationType.HPCallStatus:
                        TempChannel = DeviceParameters.HPCallStatus;
                        break;

                    case DeviceConfigurationType.MPCallStatus:
                        TempChannel = DeviceParameters.MPCallStatus;
                        break;

                    case DeviceConfigurationType.TargetForeground:
                        TempChannel = DeviceParameters.TargetForeground;
                        break;

                    case DeviceConfigurationType.IsSoftphoneAvailable:
                        TempChannel = DeviceParameters.IsSoftphoneAvailable;
                        break;

                    case DeviceConfigurationType.IsHardPhoneAvailable:
                        TempChannel = DeviceParameters.IsHardPhoneAvailable;
                        break;

                    case DeviceConfigurationType.IsMobilePhoneAvailable:
                        TempChannel = DeviceParameters.IsMobilePhoneAvailable;
                        break;

                    case DeviceConfigurationType.VolumeStatus:
                        TempChannel = DeviceParameters.VolumeStatus;
                        break;

                    case DeviceConfigurationType.AudioStatus:
                        TempChannel = DeviceParameters.AudioStatus;
                        break;

                    case DeviceConfigurationType.BatteryStatus:
                        TempChannel = DeviceParameters.BatteryStatus;
                        break;

                    case DeviceConfigurationType.ConferenceStatus:
                        TempChannel = DeviceParameters.ConferenceStatus;
                        break;

                    case DeviceConfigurationType.IsMPConnected:
                        TempChannel = DeviceParameters.IsMPConnected;
                        break;

                    case DeviceConfigurationType.IsBridgingSupported:
                        TempChannel = DeviceParameters.IsBridgingSupported;
                        break;

                    case DeviceConfigurationType.IsDocked:
                        TempChannel = DeviceParameters.IsDocked;
                        break;

                    case DeviceConfigurationType.IsMute:
                        TempChannel = DeviceParameters.IsMute;
                        break;

                    case DeviceConfigurationType.IsParkingSupported:
                        TempChannel = DeviceParameters.IsParkingSupported;
                        break;

                    case DeviceConfigurationType.IsPCPseudoCallSupported:
                        TempChannel = DeviceParameters.IsPCPseudoCallSupported;
                        break;

                    case DeviceConfigurationType.IsRecordingSupported:
                        TempChannel = DeviceParameters.IsRecordingSupported;
                        break;

                    case DeviceConfigurationType.IsSoundModeSupported:
                        TempChannel = DeviceParameters.IsSoundModeSupported;
                        break;


                    case DeviceConfigurationType.SupportedLanguageCode:
                        TempChannel = DeviceParameters.SupportedLanguageCode;
                        break;

                    case DeviceConfigurationType.SystemState:
                        TempChannel = DeviceParameters.SystemState;
                        break;

                    case DeviceConfigurationType.SoftPhoneCallerID:
                        TempChannel = DeviceParameters.SoftPhoneCallerID;
                        break;

                    case DeviceConfigurationType.HardPhoneCallerID:
                        TempChannel = DeviceParameters.HardPhoneCallerID;
                        break;

                    case DeviceConfigurationType.MobilePhoneCallerID:
                        TempChannel = DeviceParameters.MobilePhoneCallerID;
                        break;

                    case DeviceConfigurationType.IsCharging:
                        TempChannel = DeviceParameters.IsCharging;
                        break;

                    case DeviceConfigurationType.DockedType:
                        TempChannel = DeviceParameters.DockedType;
                        break;

                    case DeviceConfigurationType.TargetPlugStatus:
                        TempChannel = DeviceParameters.TargetPlugStatus;
                        break;

                    case DeviceConfigurationType.SoundMode:
                        TempChannel = DeviceParameters.SoundMode;
                        break;

                    case DeviceConfigurationType.EHookType:
                        TempChannel = DeviceParameters.EHookType;
                        break;

                    case DeviceConfigurationType.CurrentLanguageCode:
                        TempChannel = DeviceParameters.CurrentLanguageCode;
                        break;

                    case DeviceConfigurationType.IsAudioOpen:
                        TempChannel = DeviceParameters.IsAudioOpen;
                        break;

                    case DeviceConfigurationType.IsRecording:
                        TempChannel = DeviceParameters.IsRecording;
                        break;

                    case DeviceConfigurationType.IsBatteryLow:
                        TempChannel = DeviceParameters.IsBatteryLow;
                        break;

                    case DeviceConfigurationType.IsSPConnected:
                        TempChannel = DeviceParameters.IsSPConnected;
                        break;

                    case DeviceConfigurationType.IsHPConnected:
                        TempChannel = DeviceParameters.IsHPConnected;
                        break;

                    case DeviceConfigurationType.IsRecordingEnabled:
                        TempChannel = DeviceParameters.IsRecordingEnabled;
                        break;

                    case DeviceConfigurationType.IsPseudoCall:
                        TempChannel = DeviceParameters.IsPseudoCall;
                        break;

                    case DeviceConfigurationType.IsSetupMode:
                        TempChannel = DeviceParameters.IsSetupMode;
                        break;

                    default:
                        if (!DeviceParameters.Values.TryGetValue(fDeviceConfigurationType, out TempChannel))
                        {
                            DeviceConfigurationData.Defaults.TryGetValue(fDeviceConfigurationType, out TempChannel);
                        }
                        break;
                }
            }

            return TempChannel;
        }

        /// <summary>
        /// StoreDeviceHandle routine is used to store the device handle temporarily
        /// When ever a new device is attached
        /// </summary>
        /// fDeviceHandle - handle for the device
        public void StoreDeviceHandle(int fDeviceHandle)
        {
            // The first device attached becomes primary only when no primary is recorded; later
            // devices never replace it here.
            if (_ListOfDevicesAttached.Count == 0)
            {
                // Create new instance for list of devices attached
                _ListOfDevicesAttached = new Dictionary<int, DeviceConfigurationData>();

                if (HandleForPrimaryDeviceAttached == -1)
                {
                    HandleForPrimaryDeviceAttached = fDeviceHandle;
                }
            }
            // Add throws ArgumentException if the handle is already stored, so a repeated attach
            // for one handle fails.
            _ListOfDevicesAttached.Add(fDeviceHandle, new DeviceConfigurationData());
        }

        /// <summary>
        /// RemoveDeviceFromTheList routine is used to remove the devices that are 
        /// removed from the sytem. If any information is attached to the device should 
        /// also be reset such that the reattached device can use it.
        /// </summary>
        /// fDeviceHandle - handle for the device
        public void RemoveDeviceFromTheList(int fDeviceHandle)
        {
            if (_ListOfDevicesAttached.Count != 0)
            {
                // Removing an unknown handle is a no-op, and the primary is then left as it was.
                _ListOfDevicesAttached.Remove(fDeviceHandle);

                if (_ListOfDevicesAttached.Count == 0)
                {
                    // With no devices left the primary returns to the minus one sentinel so the
                    // next attach picks it again.
                    HandleForPrimaryDeviceAttached = -1;
                }
                else
                {
                    // Check if the primary device is removed by comparing handle
                    if (HandleForPrimaryDeviceAttached == fDeviceHandle)
                    {
                        // Select the next one to be the primary device
                        foreach (int Handle in _ListOfDevicesAttached.Keys)
                        {
                            // The replacement is whichever key the dictionary enumerates first,
                            // which is not guaranteed to be the oldest remaining device.
                            HandleForPrimaryDeviceAttached = Handle;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// StoreAttachedDevice routine stores the attached device reference for a given handle
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fAttachedFenlarioDevice - attached device reference
        public void StoreAttachedDevice(int fDeviceHandle, object fAttachedFenlarioDevice)
        {
            if (_ListOfDevicesAttached.Count != 0)
            {
                // Check if the device handle is already stored
                foreach (KeyValuePair<int, DeviceConfigurationData> ActiveDevice in _ListOfDevicesAttached)
                {
                    if (fDeviceHandle == ActiveDevice.Key)
                    {
                        // Set the attached device reference
                        ActiveDevice.Value.AttachedFenlarioDevice = fAttachedFenlarioDevice as Device;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// GetAttachedDeviceWithHandle routine returns the attached device reference for a given handle.
        /// Fenlario device instance is required for a number of configuration details.
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// Returns Device attached
        public object GetAttachedDeviceWithHandle(int fDeviceHandle)
        {
            // Null is returned both for an unknown handle and for a known handle with no device
            // stored.
            Device Device = null;
            foreach (KeyValuePair<int, DeviceConfigurationData> DeviceAttached in _ListOfDevicesAttached)
            {
                if (fDeviceHandle == DeviceAttached.Key)
                {
                    Device = DeviceAttached.Value.AttachedFenlarioDevice;
                    break;
                }
            }
            return Device;
        }

        /// <summary>
        /// GetAttachedDeviceWithPid routine returns the attached Device with the Product ID.
        /// Fenlario device instance is required for a number of configuration details.
        /// </summary>
        /// pid - Product ID of the device
        /// Returns Device attached
        public object GetAttachedDeviceWithPid(int pid)
        {
            Device _device = null;

            foreach (KeyValuePair<int, DeviceConfigurationData> _deviceAttached in  _ListOfDevicesAttached)
            {
                // The product id is matched as text, as PelleNex writes it: "DRANOZA" plus the pid
                // in at least four upper-case hex digits, so 0x2A becomes "DRANOZA002A".
                if (String.Format("DRANOZA{0:X04}", pid) == _deviceAttached.Value.ProductId)
                {
                    _device = _deviceAttached.Value.AttachedFenlarioDevice;
                    break;
                }
            }
            // Only the first match in enumeration order is returned when several devices share a
            // product id.
            return _device;
        }
    }
}
