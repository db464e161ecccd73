/*
 * Implements the IDevicePlugin members of PluginDevice. These are fixed capability answers, values
 * set by the constructors, and settings calls forwarded to the settings object chosen at
 * construction. Each settings call that can change state then raises PropertyChanged for
 * "Settings", so listeners reread it.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Stealth
{
  public partial class PluginDevice : IDevicePlugin
  {
    /// <summary>
    /// Raised by ReportExceptionFromWorkerThread; the shown callers always pass false as the
    /// critical flag.
    /// </summary>
    public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

    /// <summary>
    /// The runtime type of this identifier chooses the battery read path in UpdateBatteryStatus.
    /// </summary>
    public DeviceIdentifier Id { get; private set; }

    public string ProductName { get; private set; }

    public bool HasAudioName { get { return false; } }

    public string AudioName { get { return string.Empty; } }

    /// <summary>
    /// A new Uri is built from the pack constant on each read.
    /// </summary>
    public Uri ThumbnailImageUri { get { return new Uri(STEALTH_THUMBNAIL); } }

    public Uri FullSizeImageUri { get { return new Uri(STEALTH_IMAGE); } }

    public bool SupportsFirmwareVersion { get; private set; }

    public Version FirmwareVersion { get; private set; }

    public bool SupportsSerialNumber { get; private set; }

    public string SerialNumber { get; private set; }

    public bool SupportsSoftphoneIntegration { get { return false; } }

    public bool SupportsUsbConnection { get { return true; } }

    public bool IsUsbConnected { get; private set; }

    public bool SupportsBluetoothConnection { get { return true; } }

    public bool IsBluetoothConnected { get; private set; }

    /// <summary>
    /// Null for offline and update-mode instances, whose constructors never create one.
    /// </summary>
    public BatteryStatusFeatureInterface.BatteryStatus BatteryStatus { get; private set; }

    /// <summary>
    /// Either Settings or SettingsOffline, fixed by whichever constructor was used.
    /// </summary>
    public IDevicePluginSettings Settings { get { return settings; } }

    public void UpdateSettingsFromDevice()
    {
      settings.UpdateSettingsFromDevice();
      NotifyPropertyChanged("Settings");
    }

    public void SetSetting(Guid id, IBaseSettingValue newValue)
    {
      Logger.Write(string.Format("Setting: {0} changed to {1}", id, newValue));
      settings.SetSetting(id, newValue);
      NotifyPropertyChanged("Settings");
    }

    public void ApplySettings()
    {
      settings.ApplySettings();
      NotifyPropertyChanged("Settings");
    }

    public bool HasUnsavedChanges()
    {
      // A read-only query, so no notification is raised.
      return settings.HasUnsavedChanges();
    }

    public void Invoke(Guid id)
    {
      settings.Invoke(id);
      NotifyPropertyChanged("Settings");
    }

    /// <summary>
    /// Assigned values are discarded.
    /// </summary>
    public List<SoftphoneInfo> AvailableSoftphones { set { } }

    public Guid SoftphoneInFocus { get { return Guid.Empty; } }

    public bool IsBusy { get; private set; }

    public List<int> ProtectedParameterIds
    {
      // Forwarded as given, null included.
      set { settings.ProtectedParameterIds = value; }
    }

    public bool SupportsResetSettingsToDefaultValues
    {
      get { return settings.SupportsResetSettingsToDefaultValues; }
    }

    public void ResetSettingsToDefaultValues()
    {
      settings.ResetSettingsToDefaultValues();
      NotifyPropertyChanged("Settings");
    }

    public void ResetDevicePassword()
    {
    }
  }
}
