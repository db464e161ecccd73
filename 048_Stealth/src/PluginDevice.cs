/*
 * Represents one recorded or connected device behind the plugin interfaces, with one constructor
 * for each identifier kind. Offline and update-mode identifiers open nothing and use
 * SettingsOffline. HID and child identifiers open a device through an ObdeRexFactory loaded with
 * the embedded parameter document, then read the firmware version and serial number, build
 * Settings, read the battery once, start a polling timer and subscribe to parameter changes.
 * Battery reads run on timer and task threads and share deviceAccessLock with Dispose, which also
 * takes batteryPollTimerLock to stop the timer. PropertyChanged announces each new battery
 * reading.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BatteryStatusFeatureInterface;
using DeviceApi;
using DevicePluginInterface;
using FirmwareUpdateFeatureInterface;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Stealth
{
  public partial class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IBatteryStatusFeature, IFirmwareUpdateFeature
  {
    #region Consts
    private const string STEALTH_THUMBNAIL = @"pack://application:,,,/STEALTH_Part;component/Resources/STEALTH_80x80.png";
    private const string STEALTH_IMAGE = @"pack://application:,,,/STEALTH_Part;component/Resources/STEALTH_380x380.png";
    private const string STEALTH_PRODUCT_NAME = "Fenlario STEALTH";
    /// <summary>
    /// Number of leading characters kept as the serial number; see GetRealSerialNumber.
    /// </summary>
    private const int SERIAL_NUMBER_LENGTH = 12;
    #endregion

    #region Vars
    /// <summary>
    /// Created only by the HID and child constructors; Dispose releases it last, after the device
    /// it produced.
    /// </summary>
    private ObdeRexFactory obdeRexFactory;
    /// <summary>
    /// Set by the dongle's ChildDeviceAttached callback; the child constructor fails unless this is
    /// set within its wait.
    /// </summary>
    private IChildDevice childDevice;
    /// <summary>
    /// Null after Dispose; outside the constructors every access takes batteryPollTimerLock, so
    /// Dispose and a parameter event never touch it at the same time.
    /// </summary>
    private Timer batteryPollTimer;
    private readonly object batteryPollTimerLock = new object();
    /// <summary>
    /// Created only by the child constructor and stays null for every other identifier kind; the
    /// attach callback and Dispose both check for null.
    /// </summary>
    private readonly AutoResetEvent childDeviceAttachedEvent;
    /// <summary>
    /// Becomes true once parameter 5003 is reported and is never cleared; from then on the USB
    /// branch reads three single parameters instead of the byte array.
    /// </summary>
    private bool batteryStatusEventReceived;
    private readonly SettingsBase settings;

    /// <summary>
    /// Battery reads in UpdateBatteryStatus and teardown in Dispose use this under
    /// deviceAccessLock; Dispose sets it to null.
    /// </summary>
    internal IDevice device;
    internal object deviceAccessLock = new object();
    #endregion

    #region Constructors
    public PluginDevice(OfflineDeviceIdentifier id)
    {
      Id = id;
      ProductName = STEALTH_PRODUCT_NAME;

      Logger.Write("STEALTH : Creating offline device instance");

      // If the serial is rejected, SupportsSerialNumber stays false and SerialNumber stays null.
      string realSerialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
      if (!string.IsNullOrEmpty(realSerialNumber))
      {
        SerialNumber = realSerialNumber;
        SupportsSerialNumber = true;
      }

      FirmwareVersion = id.FirmwareVersion;
      SupportsFirmwareVersion = true;
      // No device is opened here, so there is no battery status and no timer.
      settings = new SettingsOffline();
    }

    public PluginDevice(ChildDeviceIdentifier id)
    {
      Logger.Write("STEALTH : Creating child device instance connected via " + id.ParentDeviceName);
      Id = id;
      ProductName = STEALTH_PRODUCT_NAME;
      SupportsFirmwareVersion = true;
      // Dispose checks this flag to decide whether it must unsubscribe from ChildDeviceAttached.
      IsBluetoothConnected = true;

      string realSerialNumber = GetRealSerialNumber(id.ChildDeviceSerialNumber, SERIAL_NUMBER_LENGTH);
      if (!string.IsNullOrEmpty(realSerialNumber))
      {
        SerialNumber = realSerialNumber;
        SupportsSerialNumber = true;
      }

      // Created before the dongle is opened, because the attach callback signals it.
      childDeviceAttachedEvent = new AutoResetEvent(false);
      BatteryStatus = new BatteryStatus();

      //Create Fenlario HID device factory
      Logger.Write("STEALTH : Creating HID device factory");
      XDocument dpdoc = DeviceParametersDoc();

      //Configure GNAAAA to stealth
      XElement Root = dpdoc.Root;
      // The placeholder entry's productId becomes "DRANOZA" plus the dongle's product ID as four
      // uppercase hex digits (the spelling the device layer matches). For example, 2403 becomes
      // "DRANOZA0963". The rewrite happens before the factory is initialised with the document.
      if (Root != null)
      {
        XElement Element = Root.XPathSelectElement("./devices/device[@productId='GNAAAA']");
        if (Element != null)
        {
          XAttribute Atribute = Element.Attribute("productId");
          Atribute.SetValue(string.Format("DRANOZA{0:X04}", id.ParentDeviceProductId));
        }
      }

      // Create and initialize device factory
      obdeRexFactory = new ObdeRexFactory();
      // Initialised only after the productId rewrite, so the factory reads the edited document.
      obdeRexFactory.Initialize(dpdoc, null, false);

      // Open device
      Logger.Write(string.Format("STEALTH : Creating dongle device instance for {0}", id.ParentDeviceName));
      // The child is reached through its parent dongle, so the dongle's USB path is opened.
      device = obdeRexFactory.CreateInstance(id.ParentDeviceUsbDevicePath);

      if (device == null)
      {
        // Dispose releases the factory and the wait handle; the exception then tells the caller
        // that no instance exists.
        Dispose();
        throw new Exception("STEALTH : CreateInstance could not create a dongle instance");
      }

      // Each attach notification stores the child and releases the wait below.
      device.ChildDeviceAttached += OnChildDeviceAttached;

      // Waits at most 10 seconds; the return value is ignored, and the null check below decides
      // whether the constructor succeeds.
      childDeviceAttachedEvent.WaitOne(10000);

      if (childDevice == null)
      {
        Dispose();
        throw new Exception("STEALTH : Child device not detected");
      }

      // stealth serial number in dongle is not correct.. 
      if (string.IsNullOrEmpty(SerialNumber))
      {
        try
        {
          // Runs only when the identifier supplied no usable serial and applies the same
          // 12-character rule to child parameter 3501. Any failure becomes a generic exception
          // that does not carry the original one.
          realSerialNumber = GetRealSerialNumber(childDevice.GetStringParameter(3501, -1), SERIAL_NUMBER_LENGTH);
          if (!string.IsNullOrEmpty(realSerialNumber))
          {
            SerialNumber = realSerialNumber;
            SupportsSerialNumber = true;
          }
        }
        catch (Exception)
        {
          throw new Exception("STEALTH : Cannot read serial number.");
        }
      }

      // The version comes from the child, not from the dongle opened above.
      FirmwareVersion = childDevice.FirmwareVersion;

      // Instantiate settings implementation
      settings = new Settings(childDevice, this);

      // Get battery status
      UpdateBatteryStatus();

      // Start timer to poll battery status at regular intervals in case the device does not provide status update info
      batteryPollTimer = new Timer(OnTimer);
      // The first poll runs after 3 seconds and then every 30 seconds, until a 5003 event disables
      // the timer or Dispose removes it.
      batteryPollTimer.Change(3000, 30000);

      // Subscribed last, so the handler's battery update always works on an instance whose
      // settings and BatteryStatus already exist.
      device.ParameterValueChanged += OnParameterValueChanged;
    }

    /// <summary>
    /// Update-mode instance: nothing is opened, only the flags that allow a firmware update are
    /// set, and settings come from SettingsOffline.
    /// </summary>
    public PluginDevice(UsbDeviceIdentifier id)
    {
      Id = id;
      ProductName = STEALTH_PRODUCT_NAME;

      Logger.Write("STEALTH : Creating device instance in update mode");

      IsUsbConnected = true;
      IsInFirmwareUpdateMode = true;
      CanStartFirmwareUpdate = true;

      settings = new SettingsOffline();
    }

    public PluginDevice(UsbHidDeviceIdentifier id)
    {
      Id = id;
      ProductName = STEALTH_PRODUCT_NAME;
      CanStartFirmwareUpdate = true;
      IsUsbConnected = true;
      BatteryStatus = new BatteryStatus();

      // Create Fenlario HID device factory
      Logger.Write("STEALTH : Creating HID device factory");
      XDocument dpdoc = DeviceParametersDoc();

      obdeRexFactory = new ObdeRexFactory();
      obdeRexFactory.Initialize(dpdoc, null, false);

      // open device
      Logger.Write("STEALTH : Creating USB connected device instance. DevicePath: " + id.DevicePath);
      // The HID identifier's own path is opened directly, with no productId rewrite of the
      // parameter document.
      device = obdeRexFactory.CreateInstance(id.DevicePath);

      if (device == null)
        throw new Exception("STEALTH : CreateInstance could not create an instance");

      SupportsFirmwareVersion = true;
      // The firmware version and serial number come straight from the opened device.
      FirmwareVersion = device.FirmwareVersion;

      string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
      if (!string.IsNullOrEmpty(realSerialNumber))
      {
        SupportsSerialNumber = true;
        SerialNumber = realSerialNumber;
      }

      // Instantiate settings implementation
      settings = new Settings(device, this);

      // Get battery status
      UpdateBatteryStatus();
      
      // Start timer to poll battery status at regular intervals in case the device does not provide status update info
      batteryPollTimer = new Timer(OnTimer);
      // Same schedule as the child path: first poll after 3 seconds, then every 30 seconds.
      batteryPollTimer.Change(3000, 30000);

      device.ParameterValueChanged += OnParameterValueChanged;
    }
    #endregion

    #region Event handlers
    /// <summary>
    /// Runs on whatever thread the dongle raises its events on; childDevice is stored before Set,
    /// so the waiting constructor sees it once it is released.
    /// </summary>
    private void OnChildDeviceAttached(IDevice parent, IChildDevice device)
    {
      Logger.Write(String.Format("STEALTH : OnChildDeviceAttached: {0}", device.Name));
      this.childDevice = device;

      // Null outside the child constructor path.
      if (childDeviceAttachedEvent != null)
        childDeviceAttachedEvent.Set();
    }
    #endregion

    #region IDisposable
    // Dispose is accessed from another thread, so we lock the dispose operation
    public void Dispose()
    {
      Logger.Write("STEALTH : device dispose");

      // The timer is stopped first, under its own lock, so no new polls are scheduled while the
      // device is torn down.
      lock (batteryPollTimerLock)
      {
        if (batteryPollTimer != null)
        {
          batteryPollTimer.Dispose();
          batteryPollTimer = null;
        }
      }

      // Taking this lock makes Dispose wait for any battery read in progress to finish before the
      // device is disposed.
      lock (deviceAccessLock)
      {
        try
        {
          if (childDevice != null)
            childDevice.ParameterValueChanged -= OnParameterValueChanged;

          if (device != null)
          {
            if (IsBluetoothConnected)
              device.ChildDeviceAttached -= OnChildDeviceAttached;

            device.ParameterValueChanged -= OnParameterValueChanged;
            device.Dispose();
          }
        }
        catch (Exception) { }
        finally
        {
          // Nulled even if unsubscribing or disposing threw, and those exceptions are discarded;
          // later battery reads then log and return.
          device = null;
        }
      }

      try
      {
        // Disposed after the device it created; errors are discarded and the field is nulled
        // either way.
        if (obdeRexFactory != null)
          obdeRexFactory.Dispose();
      }
      catch (Exception) { }
      finally
      {
        obdeRexFactory = null;
      }

      // Also reached from the failure paths of the child constructor.
      if (childDeviceAttachedEvent != null)
        childDeviceAttachedEvent.Dispose();
    }
    #endregion

    #region Static methods
    /// <summary>
    /// Returns the first realSerialNumberLength characters, or an empty string when the input is
    /// null, empty, shorter than that, or those characters are all the same one. For example
    /// "ABC123456789-01" gives "ABC123456789", and "000000000000" gives an empty string.
    /// </summary>
    private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
    {
      string realSerialNumber = string.Empty;

      if (!string.IsNullOrEmpty(serialNumber) && (serialNumber.Length >= realSerialNumberLength))
      {
        string tempSerialNumber = serialNumber.Substring(0, realSerialNumberLength);

        // A distinct count of 1 means every kept character is identical, and the code treats that
        // as no serial.
        if (tempSerialNumber.Distinct().Count() != 1)
          realSerialNumber = tempSerialNumber;
      }

      return realSerialNumber;
    }

    // Load DeviceParameters.xml from assembly
    private static XDocument DeviceParametersDoc()
    {
      const string RESOURCE_NAME = "Stealth.Resources.DeviceParameters.xml";
      XDocument dpdoc;

      // The document is loaded fresh on each call, so each constructor edits its own copy.
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RESOURCE_NAME))
      {
        // A missing embedded resource gives a null stream, which is turned into this exception.
        if (stream == null)
          throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
        using (XmlReader reader = XmlReader.Create(stream))
        {
          dpdoc = XDocument.Load(reader);
        }
      }
      return dpdoc;
    }
    #endregion
    
    #region Member methods
    /// <summary>
    /// Passes errors caught on timer and task threads to ExceptionFromWorkerThread subscribers,
    /// since no caller could catch them there; always returns true.
    /// </summary>
    internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
    {
      if (ExceptionFromWorkerThread != null)
        ExceptionFromWorkerThread(this, exception, critical);

      return true;
    }
    #endregion

    #region Timer methods
    private void OnTimer(Object state)
    {
      // Timer callbacks run on thread-pool threads, so this read can overlap with parameter events
      // and Dispose and depends on the locks in UpdateBatteryStatus and Dispose.
      UpdateBatteryStatus();
    }

    private void UpdateBatteryStatus()
    {
      // Readings go into a fresh object and are copied into BatteryStatus only after every read
      // returns, so a read that throws leaves the previous values in place.
      BatteryStatus newBatteryStatus = new BatteryStatus();

      try
      {
        // Checked before the lock is taken; after Dispose the method returns early here.
        if (device == null)
        {
          Logger.Write("STEALTH : UpdateBatteryStatus - Device disposed");
          return;
        }

        lock (deviceAccessLock)
        {
          // Child instances read from childDevice and USB identifiers from device; any other
          // identifier only logs, and the unfilled new status is still copied below.
          if (Id is ChildDeviceIdentifier)
          {
            Logger.Write("STEALTH : UpdateBatteryStatus - ChildDevice - Array values");

            //Read array values on child device.
            //Index 0 - Bit 1 true if battery charging
            //Index 0 - Bit 2 true if battery low
            //Index 1 - Battery percent charges 0 -> 100
            var batteryStringValue = childDevice.GetByteArrayParameter(4999, -1);
            // Only a 4-entry array is decoded; any other length leaves newBatteryStatus as it was
            // constructed, and those values are still published.
            if (batteryStringValue != null && batteryStringValue.Count() == 4)
            {
              newBatteryStatus.PercentageLevel = batteryStringValue[1];
              // Mask 0x01 gives Charging and 0x02 gives BatteryLow, so a first entry of 3 sets
              // both; the second entry is the percentage as it stands.
              newBatteryStatus.Charging = ((batteryStringValue[0] & 0x01) != 0);
              newBatteryStatus.BatteryLow = ((batteryStringValue[0] & 0x02) != 0);
            }
          }
          else if (Id is UsbDeviceIdentifier)
          {
            // The read mode depends on whether a 5003 event has arrived since construction.
            if (batteryStatusEventReceived)
            {
              Logger.Write("STEALTH : UpdateBatteryStatus - UsbDevice - Single values");

              //Read single values on base device
              newBatteryStatus.PercentageLevel = device.GetIntegerParameter(5000, -1);
              newBatteryStatus.Charging = device.GetBooleanParameter(5002, -1);
              newBatteryStatus.BatteryLow = device.GetBooleanParameter(5001, -1);
            }
            else
            {
              Logger.Write("STEALTH : UpdateBatteryStatus - UsbDevice - Array values");

              //Read array values on base device.
              //Index 0 - Bit 1 true if battery charging
              //Index 0 - Bit 2 true if battery low
              //Index 1 - Battery percent charges 0 -> 100
              var batteryStringValue = device.GetByteArrayParameter(4999, -1);
              if (batteryStringValue != null && batteryStringValue.Count() == 4)
              {
                newBatteryStatus.PercentageLevel = batteryStringValue[1];
                newBatteryStatus.Charging = ((batteryStringValue[0] & 0x01) != 0);
                newBatteryStatus.BatteryLow = ((batteryStringValue[0] & 0x02) != 0);
              }
            }
          }
          else
          {
            Logger.Write("STEALTH : UpdateBatteryStatus - Unable to read battery status - no device");
          }
        }

        // Fields are copied into the existing object, so listeners keep the same BatteryStatus
        // reference and reread it when PropertyChanged fires.
        BatteryStatus.PercentageLevel = newBatteryStatus.PercentageLevel;
        BatteryStatus.BatteryLow = newBatteryStatus.BatteryLow;
        BatteryStatus.Charging = newBatteryStatus.Charging;

        Logger.Write(string.Format("STEALTH : UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}", BatteryStatus.PercentageLevel, BatteryStatus.Charging, BatteryStatus.BatteryLow));

        NotifyPropertyChanged("BatteryStatus");
      }
      catch (DeviceRemovedException)
      {
        // Removal and access-denied errors are only logged; any other exception is reported as
        // non-critical.
        Logger.Write(string.Format("STEALTH : UpdateBatteryStatus got DeviceRemovedException exception. Don't report exception."));
      }
      catch (DeviceAccessDeniedException)
      {
        Logger.Write(string.Format("STEALTH : UpdateBatteryStatus got DeviceAccessDeniedException exception. Don't report exception."));
      }
      catch (Exception exception)
      {
        Logger.Write("STEALTH : UpdateBatteryStatus exception: " + exception.Message);
        ReportExceptionFromWorkerThread(exception, false);
      }
    }

    private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
    {
      // Only parameter 5003 is acted on; every other parameter ID is ignored.
      Task.Factory.StartNew(() =>
      {
        // Handle parameter changes in separate thread to ensure restart of GUI on 
        // parameters causing complete change of GUI (e.g. FW update).
        // Also used to prevent acquiring lock if we are receiving events while disposing.
        // Dispose will not dispose until we release the lock.
        try
        {
          // Parameter 5003 switches to event-driven reading: the flag changes the USB read mode,
          // polling stops, and the status is read right away.
          if (parameterId == 5003)
          {
            batteryStatusEventReceived = true;

            lock (batteryPollTimerLock)
            {
              if (batteryPollTimer != null)
                batteryPollTimer.Change(-1, -1);
            }

            UpdateBatteryStatus();
          }
        }
        catch (Exception exception)
        {
          Logger.Write("STEALTH : OnParameterValueChanged exception: " + exception.Message);
          ReportExceptionFromWorkerThread(exception, false);
        }
      });
    }
    #endregion

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    internal void NotifyPropertyChanged(string propertyName)
    {
      // Handlers run on the caller's thread, which for battery updates is a timer or task thread.
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
  }
}
