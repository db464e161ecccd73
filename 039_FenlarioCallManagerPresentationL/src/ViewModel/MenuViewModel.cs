using System;
using System.Collections.Generic;
using System.Windows;
using Fenlario.CallManager.PresentationLayer.Properties;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Practices.Composite.Presentation.Commands;


namespace Fenlario.CallManager.PresentationLayer.ViewModel
{
    /// <summary>
    /// MenuViewModel class is used for binding menu items to view.
    /// </summary>
    public class MenuViewModel : WorkspaceViewModel
    {

        #region Private Properties

        private bool _AlwaysOnTop;
        private bool _ShowWindowDuringCall;
        private bool _EnableCallOptions;
        private bool _IsRecordingSupported;
        private string _EnableRecording;
        private int _SpeakerVolume;
        private string _Language;
        private int _ToneSetting;
        private bool _ToneSettingVisible;

        private int _CurrentDevice;
        private ThreadSafeObservableCollection<MenuItemViewModel> _DevicesConnected;


        private DelegateCommand<object> _ChangeCommand;
        private DelegateCommand<object> _DeviceCommand;
        private DelegateCommand<object> _ToneSettingsCommand;
        private DelegateCommand<object> _LanguageChangeCommand;
        #endregion
        #region Constructors
        public MenuViewModel()
        {
             
            // The commands are created before any device is added, because AddDevicesConnected
            // copies DeviceCommand into each item.
            DevicesConnected = new ThreadSafeObservableCollection<MenuItemViewModel>();
            ChangeCommand = new DelegateCommand<object>(ChangeExecute, CanChangeExecute);
            ToneSettingsCommand = new DelegateCommand<object>(ToneSettingsExecute, CanToneSettingsExecute);
            DeviceCommand = new DelegateCommand<object>(DeviceExecute, CanDeviceExecute);
            LanguageChangeCommand = new DelegateCommand<object>(LanguageChangeExecute, CanLanguageChangeExecute);
            AlwaysOnTop = false;
            ShowWindowDuringCall = false;
            EnableCallOptions = false;
            IsRecordingSupported = false;
            EnableRecording = "Enable Recording";
            // Setting this property raises a SpeakerVolume event to the parent during construction
            // rather than a property change.
            SpeakerVolume = 7;
            ToneSetting = 0;
            ToneSettingVisible = true;
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// AlwaysOnTop property is used for binding.
        /// </summary>
        public bool AlwaysOnTop
        {
            get
            {
                return _AlwaysOnTop;
            }
            set
            {
                _AlwaysOnTop = value;
                OnPropertyChanged("AlwaysOnTop");
            }
        }
        /// <summary>
        /// ShowWindowDuringCall property is used for binding.
        /// </summary>
        public bool ShowWindowDuringCall
        {
            get
            {
                return _ShowWindowDuringCall;
            }
            set
            {
                _ShowWindowDuringCall = value;
                OnPropertyChanged("ShowWindowDuringCall");
            }
        }
        /// <summary>
        /// EnableCallOptions property is used for binding.
        /// </summary>
        public bool EnableCallOptions
        {
            get
            {
                return _EnableCallOptions;
            }
            set
            {
                _EnableCallOptions = value;
                OnPropertyChanged("EnableCallOptions");
            }
        }
        /// <summary>
        /// IsRecordingSupported property is used for binding.
        /// </summary>
        public bool IsRecordingSupported
        {
            get
            {
                return _IsRecordingSupported;
            }
            set
            {
                _IsRecordingSupported = value;
                OnPropertyChanged("IsRecordingSupported");
            }
        }
        /// <summary>
        /// EnableRecording property is used for binding.
        /// </summary>
        public string EnableRecording
        {
            get
            {
                return _EnableRecording;
            }
            set
            {
                _EnableRecording = value;
                OnPropertyChanged("EnableRecording");
            }
        }
        /// <summary>
        /// SpeakerVolume property is used for binding.
        /// </summary>
        public int SpeakerVolume
        {
            get
            {
                return _SpeakerVolume;
            }
            // A user change is reported to the parent as an event and raises no property change.
            // Updates coming from the device should use SpeakerVolumeUpdate, which notifies the
            // view without telling the parent again.
            set
            {
                _SpeakerVolume = value;
                ParentViewModelRaiseEvent("SpeakerVolume",value.ToString());
            }
        }
        public int SpeakerVolumeUpdate
        {
            get
            {
                return _SpeakerVolume;
            }
            // Writes the same field as SpeakerVolume but raises a change notification for
            // "SpeakerVolume" without reporting to the parent, so a volume from the device does
            // not loop back.
            set
            {
                _SpeakerVolume = value;
                OnPropertyChanged("SpeakerVolume");
            }
        }

        /// <summary>
        /// Language property is used for binding.
        /// </summary>
        public string Language
        {
            get
            {
                return _Language;
            }
            set
            {
                _Language = value;
                OnPropertyChanged("Language");
            }

        }

        /// <summary>
        /// ToneSetting property is used for binding.
        /// </summary>
        public int ToneSetting
        {
            get
            {
                return _ToneSetting;
            }
            set
            {
                _ToneSetting = value;
                OnPropertyChanged("ToneSetting");
            }
        }
       /// <summary>
       /// ToneSettingVisible property is used for binding.
        /// </summary>
        public bool ToneSettingVisible
        {
            get
            {
                return _ToneSettingVisible;
            }
            set
            {
                _ToneSettingVisible = value;
                OnPropertyChanged("ToneSettingVisible");
            }
        }

        /// <summary>
        /// CurrentDevice property is used for binding.
        /// </summary>
        public int CurrentDevice
        {
            get
            {
                return _CurrentDevice;
            }
            // The check marks are updated before the notification, so exactly the items with a
            // matching ID are checked when the view refreshes.
            set
            {
                _CurrentDevice = value;
                UpdateCurrentDevice(value);
                OnPropertyChanged("CurrentDevice");
            }
        }
        /// <summary>
        /// DevicesConnected property is used for binding.
        /// </summary>
        public ThreadSafeObservableCollection<MenuItemViewModel> DevicesConnected
        {
            get { return _DevicesConnected; }
            set
            {
                _DevicesConnected = value;
                OnPropertyChanged("DevicesConnected");
            }
        }


        /// <summary>
        /// ChangeCommand  property is used for binding.
        /// </summary>
        public DelegateCommand<object> ChangeCommand
        {
            get { return _ChangeCommand; }
            set { _ChangeCommand = value; }
        }
        /// <summary>
        /// DeviceCommand  property is used for binding.
        /// </summary>
        public DelegateCommand<object> DeviceCommand
        {
            get { return _DeviceCommand; }
            set { _DeviceCommand = value; }
        }
        /// <summary>
        /// ToneSettingsCommand  property is used for binding.
        /// </summary>
        public DelegateCommand<object> ToneSettingsCommand
        {
            get { return _ToneSettingsCommand; }
            set { _ToneSettingsCommand = value; }
        }
        /// <summary>
        /// LanguageChangeCommand  property is used for binding.
        /// </summary>
        public DelegateCommand<object> LanguageChangeCommand
        {
            get { return _LanguageChangeCommand; }
            set { _LanguageChangeCommand = value; }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// This method is used to add devices.
        /// </summary>
        /// <param name="fDevice">Device list</param>
        public void AddDevicesConnected(Dictionary<string, int> fDevice)
        {
            foreach (var device in fDevice)
            {
                DevicesConnected.Add(new MenuItemViewModel { HeaderText = device.Key, Value = device.Value , IsChecked = false ,IsEnabled=true ,Command=DeviceCommand});
            }
        }

        /// <summary>
        /// This method is used to remove devices.
        /// </summary>
        /// <param name="fDeviceID">device ID</param>
        public void RemoveDevicesConnected(int fDeviceID)
        {
            foreach (var device in DevicesConnected)
            {
                // Only the first item with a matching ID is removed. The break stops the loop at
                // once, because changing the collection during foreach would throw otherwise.
                if (Convert.ToInt32(device.Value) == fDeviceID)
                {
                    DevicesConnected.Remove(device);
                    break;
                }
            }
        }

        /// <summary>
        /// Enabling or disabling an item also unchecks it, and only the first item with a matching
        /// ID is affected.
        /// </summary>
        public void EnableDisableDeviceConnected(int fDeviceID, bool IsEnabled)
        {
            foreach (var device in DevicesConnected)
            {
                if (Convert.ToInt32(device.Value) == fDeviceID)
                {
                    device.IsChecked = false;
                    device.IsEnabled = IsEnabled;
                    break;
                }
            }
        }

        #endregion
        #region private methods

        /// <summary>
        /// Every item is visited so that only the items with this ID stay checked. An ID with no
        /// match leaves every item unchecked.
        /// </summary>
        private void UpdateCurrentDevice(int fDeviceID)
        {
           
            foreach (MenuItemViewModel device in DevicesConnected)
            {
                if (Convert.ToInt32(device.Value) == fDeviceID)
                {
                    device.IsChecked = true;
                }
                else
                {
                    device.IsChecked = false;
                }
            }
        }
        #endregion
        #region Controller command
        #region ChangeCommand methods
        /// <summary>
        /// This method is used for changing execute command.
        /// </summary>
        /// <param name="fParam"></param>
        public void ChangeExecute(object fParam)
        {
            ParentViewModelRaiseEvent("Generic",Convert.ToString(fParam));
        }
        /// <summary>
        /// This method is used to determine that changeing command is executed or not.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Return Bool value</returns>
        public bool CanChangeExecute(object fParam)
        {
            return true;
        } 
        #endregion
        #region ToneSettigCommand methods
        /// <summary>
        /// This method is used to active tone setting commands.
        /// </summary>
        /// <param name="fParam"></param>
        public void ToneSettingsExecute(object fParam)
        {
            // A parameter that cannot be converted to an integer throws here, before the parent is
            // told.
            ToneSetting = Convert.ToInt32(fParam);
            ParentViewModelRaiseEvent("ToneSettings", Convert.ToString(fParam));
        }
        /// <summary>
        /// This method is used to determine that tone setting command is executed or not.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Return bool value</returns>
        public bool CanToneSettingsExecute(object fParam)
        {
            return true;
        }
        #endregion
        #region DeviceComand methods
        /// <summary>
        /// This method is used to active device connect command.
        /// </summary>
        /// <param name="fParam"></param>
        public void DeviceExecute(object fParam)
        {
            // The selection is applied locally first, so the check marks are already updated when
            // the parent handles the "Device" event.
            CurrentDevice = Convert.ToInt32(fParam);
            ParentViewModelRaiseEvent("Device", Convert.ToString(fParam));
        }
        /// <summary>
        /// This method is used to determine the device connect command executed or not.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Return bool value</returns>
        public bool CanDeviceExecute(object fParam)
        {
            return true;
        }
        #endregion

        #region LngCommand methods
        /// <summary>
        /// This method is active the language command.
        /// </summary>
        /// <param name="fParam"></param>
        public void LanguageChangeExecute(object fParam)
        {
            // Convert.ToString turns a null parameter into an empty string rather than throwing.
            Language = Convert.ToString(fParam);
            ParentViewModelRaiseEvent("Language", Convert.ToString(fParam));
        }
        /// <summary>
        /// This method is used to determine that language command is executed or not.
        /// </summary>
        /// <param name="fParam"></param>
        /// <returns>Return bool value</returns>
        public bool CanLanguageChangeExecute(object fParam)
        {
            return true;
        }
        #endregion
        #endregion
    }
}
