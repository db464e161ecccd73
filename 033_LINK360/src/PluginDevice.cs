/*
 * Wraps one connected adapter behind the host's device-plugin and communication-link interfaces.
 * The only constructor loads the embedded parameter description, opens the unit's HID path through
 * an ObdeRexFactory, and reads firmware, serial and audio name. It then creates the Settings
 * object, to which every settings member delegates. Device reports arrive in
 * OnParameterValueChanged, which updates the busy, range and link flags on a started task and
 * recomputes CanSetCommunicationLink from them. Dispose unhooks the handler and releases the
 * device and factory, holding lockObject only for the device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CommunicationLinkFeatureInterface;
using DeviceApi;
using static DeviceApi.Constants;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ObdeRex;

namespace LINK360
{
    /// <summary>
    /// The LINK 360 Bluetooth adapter, as its siblings GO 6470 and MOTION OFFICE: a USB HID path
    /// opened through ObdeRex, and the communication link the dashboard control opens.
    /// Settings uses the device under lockObject.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, ICommunicationLinkFeature
    {
        /// <summary>
        /// Pack URIs into this assembly's resources; each image getter builds a new Uri from them.
        /// </summary>
        private const string LINK360_THUMBNAIL = "pack://application:,,,/LINK360_Part;component/Resources/LINK_360_80x80.png";
        private const string LINK360_IMAGE = "pack://application:,,,/LINK360_Part;component/Resources/LINK_360_380x380.png";
        private const string LINK360_PRODUCT_NAME = "Fenlario LINK 360";
        /// <summary>
        /// Number of leading characters of the reported serial that GetRealSerialNumber keeps.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        // The communication link parameters (GO 6470's names).
        private const int LED_PSEUDO_OFF_HOOK = 5103;
        /// <summary>
        /// Read only as incoming reports in OnParameterValueChanged; LED_PSEUDO_OFF_HOOK above is
        /// only written, by the CommunicationLink setter.
        /// </summary>
        private const int PSEUDO_OFF_HOOK = 5101;
        private const int EXTERNAL_BUSY = 5102;
        private const int OUT_OF_RANGE = 5104;

        /// <summary>
        /// Not readonly because Dispose sets it to null.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Always a Settings instance, created in the constructor after device is known to be
        /// non-null.
        /// </summary>
        private readonly SettingsBase settings;

        /// <summary>
        /// Dispose holds it while releasing device; being internal, it can be taken by other types
        /// in this assembly that use device.
        /// </summary>
        internal object lockObject = new object();

        /// <summary>
        /// Never null after construction succeeds; null again after Dispose.
        /// </summary>
        internal IDevice device;

        /// <summary>
        /// Written by OnParameterValueChanged and combined by UpdateCanSetCommunicationLink;
        /// communicationLink also backs the CommunicationLink getter.
        /// </summary>
        private bool isLineBusy;
        private bool isOutOfRange;
        private bool communicationLink;
        private bool showCommunicationLinkControl;
        private bool canSetCommunicationLink;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Any failure loading the parameter resource or creating the device throws out of the
        /// constructor, so the factory never receives a partly built instance.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            SoftphoneInFocus = Guid.Empty;
            ProductName = LINK360_PRODUCT_NAME;

            // Throws FileNotFoundException before any factory is created if the embedded resource
            // is missing.
            XDocument deviceParameterDoc = DeviceParametersDoc();
            // A fixed file name under the roaming application data folder, handed to Initialize.
            string deviceSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\LINK360_DeviceSettings.xml");

            Logger.Write("LINK 360: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(deviceParameterDoc, deviceSettingsFile, false);

            Logger.Write(string.Format("LINK 360: Creating device instance for {0}", id.DevicePath));
            // A null result is turned into an exception below, so later code uses device without a
            // null check.
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            SupportsFirmwareVersion = true;
            FirmwareVersion = device.FirmwareVersion;

            // Example: a 14-character report keeps its first 12 characters. Anything shorter than
            // 12, or a prefix of one repeated character, gives empty, leaving SupportsSerialNumber
            // false and SerialNumber null.
            string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            // HasAudioName is set to true whatever string comes back, including an empty one.
            AudioName = device.GetStringParameter(4);
            HasAudioName = true;

            settings = new Settings(device, this);

            // All flags are still false here, so the first computation gives true.
            UpdateCanSetCommunicationLink();
            // The id comes from the statically imported DeviceApi.Constants enum, cast to the int
            // the device expects.
            ShowCommunicationLinkControl = device.GetBooleanParameter((int)GnCustomParameterIds.ID_Show_Communication_Link_Control);
            // Subscribed last, so no report is handled before settings and the initial link state
            // exist.
            device.ParameterValueChanged += OnParameterValueChanged;
        }

        public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public Uri ThumbnailImageUri { get { return new Uri(LINK360_THUMBNAIL); } }

        public Uri FullSizeImageUri { get { return new Uri(LINK360_IMAGE); } }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public bool SupportsUsbConnection { get { return true; } }

        public bool IsUsbConnected { get { return true; } }

        public bool SupportsBluetoothConnection { get { return false; } }

        public bool IsBluetoothConnected { get { return false; } }

        /// <summary>
        /// The setter is internal and notifies on every set, changed or not.
        /// </summary>
        public bool ShowCommunicationLinkControl
        {
            get { return showCommunicationLinkControl; }
            internal set
            {
                showCommunicationLinkControl = value;
                NotifyPropertyChanged("ShowCommunicationLinkControl");
            }
        }

        /// <summary>
        /// Assigned only by UpdateCanSetCommunicationLink; each assignment raises PropertyChanged.
        /// </summary>
        public bool CanSetCommunicationLink
        {
            get { return canSetCommunicationLink; }
            private set
            {
                canSetCommunicationLink = value;
                NotifyPropertyChanged("CanSetCommunicationLink");
            }
        }

        /// <summary>
        /// Setting it writes the link indicator; the value follows the device's PSEUDO_OFF_HOOK
        /// report. Device errors are logged.
        /// </summary>
        public bool CommunicationLink
        {
            // The field follows PSEUDO_OFF_HOOK reports only, so right after a set the getter
            // still returns the previous value.
            get { return communicationLink; }
            set
            {
                try
                {
                    device.SetParameter(LED_PSEUDO_OFF_HOOK, value);
                }
                catch (Exception e)
                {
                    Logger.Write("LINK 360: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
                }
            }
        }

        public bool IsBusy { get; private set; }

        public IDevicePluginSettings Settings { get { return settings; } }

        /// <summary>
        /// Raises a Settings notification after the delegate returns, as SetSetting and Invoke do;
        /// ApplySettings and ResetSettingsToDefaultValues raise none.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            settings.ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only here; the list is stored straight on the settings object.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        public void ResetDevicePassword()
        {
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, which for device reports is the
        /// thread running the started task.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The device is released under lockObject; both fields are nulled, so a second call
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("LINK 360: device dispose");
            // Under the lock, code that also takes lockObject finds device either whole or null.
            lock (lockObject)
            {
                try
                {
                    if (device != null)
                    {
                        // Unhooked before Dispose, so the device routes no further reports here.
                        device.ParameterValueChanged -= OnParameterValueChanged;
                        device.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Nulled even when Dispose threw, so a second call skips the device.
                    device = null;
                }
            }

            // The factory is released after its device and outside the lock, with any error
            // discarded.
            try
            {
                if (obdeRexFactory != null)
                {
                    obdeRexFactory.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                obdeRexFactory = null;
            }
        }

        /// <summary>
        /// Keeps the first realSerialNumberLength characters unless the report is null, empty or
        /// too short, or that prefix is one repeated character. With length 12, "ABC123456789XY"
        /// gives "ABC123456789", while "777777777777" gives empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length < realSerialNumberLength)
            {
                return string.Empty;
            }
            string candidate = serialNumber.Substring(0, realSerialNumberLength);
            return candidate.Distinct().Count() != 1 ? candidate : string.Empty;
        }

        /// <summary>
        /// The document is fully loaded before the using blocks dispose the reader and stream.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LINK360.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    return XDocument.Load(reader);
                }
            }
        }

        /// <summary>
        /// Each change is handled on a task of its own; errors are reported as non-critical worker
        /// exceptions.
        /// </summary>
        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            // StartNew returns at once, so the notifying thread is not blocked. Each report runs
            // on its own task, so two reports may complete in either order.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    switch (parameterId)
                    {
                        case EXTERNAL_BUSY:
                            // A value that is not a boxed bool makes the cast throw; the catch
                            // below logs it and raises it as a worker exception.
                            isLineBusy = (bool)value;
                            UpdateCanSetCommunicationLink();
                            break;

                        case OUT_OF_RANGE:
                            isOutOfRange = (bool)value;
                            // A range change raises a Settings notification before
                            // CanSetCommunicationLink is recomputed.
                            NotifyPropertyChanged("Settings");
                            UpdateCanSetCommunicationLink();
                            break;

                        case PSEUDO_OFF_HOOK:
                            bool newCommunicationLink = (bool)value;
                            // Only a real change updates the field and recomputes; the
                            // CommunicationLink notification is raised on every report.
                            if (communicationLink != newCommunicationLink)
                            {
                                communicationLink = newCommunicationLink;
                                UpdateCanSetCommunicationLink();
                            }

                            NotifyPropertyChanged("CommunicationLink");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("LINK 360: OnParameterValueChanged exception: " + e.Message);
                    if (ExceptionFromWorkerThread != null)
                    {
                        // With no subscriber, the exception is only logged.
                        ExceptionFromWorkerThread(this, e, false);
                    }
                }
            });
        }

        /// <summary>
        /// The link can be set unless the headset is out of range, or the line is busy while the
        /// link is closed.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            // Example: busy with the link closed gives false; busy with the link open gives true;
            // out of range gives false regardless of the other flags.
            CanSetCommunicationLink = !((isLineBusy && !communicationLink) || isOutOfRange);
        }
    }
}
