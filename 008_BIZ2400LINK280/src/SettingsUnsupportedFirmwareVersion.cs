/*
 * Presents a reduced set of device settings: three read-only product facts and one editable
 * preferred-softphone choice. The constructor puts every setting into deviceSettings, keyed by
 * GUID, and UpdateSettingsGroups turns that dictionary into the two groups that SettingsGroups
 * hands out. SetSetting only stages a new value and records its id. ApplySettings later writes the
 * staged softphone choice to the device, while UpdateSettingsFromDevice drops staged ids and
 * reloads the choice from the device. The AvailableSoftphones setter rebuilds the softphone list,
 * picks a default when the stored choice is not in it, and writes that default back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Collections.ObjectModel;
using DeviceApi;

namespace BIZ2400_LINK280
{
    class SettingsUnsupportedFirmwareVersion : SettingsBase
    {
        #region Constants
        /// <summary>
        /// Display names and help texts; the softphone names double as the list entries the user
        /// picks from, and ApplySettings maps a picked name back to its id by string equality.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";        
        #endregion

        #region Fields
        /// <summary>
        /// Fixed ids: standardSoftphoneGuid is the id written to the device for the standard
        /// softphone entry, and the rest key deviceSettings and the two groups.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("D4C7BBAB-D159-4DF5-B808-6E22A1F69156");
        private readonly Guid productInfoGroupGuid = new Guid("D2389654-E2A8-4AA1-A43F-D05BE3C7D064");
        private readonly Guid audioNameGuid = new Guid("A538EAA8-1FB0-4AFF-ABC7-761B346218AE");
        private readonly Guid fwVersionGuid = new Guid("CF7F0918-538F-46DC-B6E9-BAB4FEB98191");
        private readonly Guid lyncCompliantGuid = new Guid("25D69221-256D-4A93-9617-26E1D6222AAE");
        private readonly Guid softphoneGroupGuid = new Guid("BB31FE70-364A-4BBA-8837-EBD238518C93");
        private readonly Guid preferredSoftphoneGuid = new Guid("90624363-858E-4ACB-960E-145EE5A050E3");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Current Setting per id; an entry is replaced, never edited, when its value changes, and
        /// all four ids must be present before UpdateSettingsGroups runs.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids changed through SetSetting but not yet written; each id is held at most once.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Softphones offered in the preferred list; index 0 is always the standard softphone,
        /// which the fallbacks below rely on.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;
        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;
        /// <summary>
        /// False until UpdateSettingsFromDevice reads the device, so a softphone setting built
        /// before that shows as disabled.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;
        #endregion

        #region Constructors
        public SettingsUnsupportedFirmwareVersion(IDevice device, PluginDevice pluginDevice)
        {
            var audioFWVersion = string.Empty;
            this.device = device;
            this.pluginDevice = pluginDevice;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            // Empty: no parameter id is marked protected.
            ProtectedParameterIds = new List<int>();

            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                new SoftphoneInfo
                {
                    Id = standardSoftphoneGuid,
                    Name = standardSoftphoneName
                }
            };

            // A failed read is logged and leaves the value as an empty string rather than aborting
            // construction.
            try
            {
                audioFWVersion = device.GetStringParameter((int)Biz2400_LINK280Constants.BIZ2400_AUDIOSOC_FWVERSION_PID, -1);
            }
            catch (Exception e)
            {
                Logger.Write("BIZ2400_LINK280: SettingsUnsupportedFirmwareVersion constructor exception: " + e);
            }

            // The read-only entries are enabled, not protected, not invokable and kept out of the
            // configuration file, going by the argument order SetSetting copies.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false,
                false, false, new StaticTextSettingValue(audioFWVersion));
            // ToString(3) keeps three version components, e.g. 2.1.7 from 2.1.7.4.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false,
                false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            // Shows Yes only for the two MS product ids and No for any other device.
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp,
                true, false, false, false, new StaticTextSettingValue((
                    (device.ProductId == (int)ProductId.BIZ2400_MONO_MS_PID ||
                     device.ProductId == (int)ProductId.BIZ2400_DUO_MS_PID)
                        ? "Yes"
                        : "No")));

            var preferredSoftphoneSettingGuidValues =
                availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue =>
                    preferredSoftphoneSettingGuidValue.Name).ToList();
            // Starts disabled with the standard softphone, the only entry so far, selected; it is
            // the one setting included in the configuration file.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValues),
                    preferredSoftphoneSettingGuidValues[0]));
            // Groups must be built here because SettingsGroups reads them and they are null until
            // then.
            UpdateSettingsGroups();
        }
        #endregion

        #region SetSetting
        /// <summary>
        /// Stages a change without touching the device: unknown ids are logged and dropped, the id
        /// is recorded once for ApplySettings, and the entry is replaced by a copy with the same
        /// metadata and the new value before the groups are rebuilt.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("BIZ2400_LINK280: Change setting {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("BIZ2400_LINK280: Setting '{0}' does not exist in the plugin", id));
                return;
            }
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }
            var item = deviceSettings[id];
            deviceSettings[id] = new Setting(item.Id, item.Name, item.HelpText, item.Enabled, item.IsProtected, item.CanInvoke,
                item.IncludeInConfigurationFile, newValue);
            UpdateSettingsGroups();
        }
        #endregion

        #region SupportsSettingsForCurrentFirmwareVersion

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }
        #endregion

        #region SettingsGroups
        /// <summary>
        /// Wraps the groups last built by UpdateSettingsGroups in a fresh read-only list each call,
        /// softphone group first.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup> {softphoneGroup, productInfoGroup });
            }
        }
        #endregion

        #region UpdateSettingsFromDevice
        /// <summary>
        /// Staged changes are dropped first, so a reload wins over any unsaved edit, even when no
        /// device turns out to be present.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("BIZ2400_LINK280: UpdateSettingsFromDevice");
            unwrittenSettingIds.Clear();
            
            // Device access is serialized on the plugin device's lock; with no device the method
            // returns without rebuilding the groups.
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                    return;

                try
                {
                    // A stored value that is not a valid GUID is logged and leaves Guid.Empty,
                    // which shows the standard softphone below.
                    string strSP = device.GetStringParameter(
                            (int) Biz2400_LINK280Constants.BIZ2400_TARGET_SOFTPHONE_GUID_PID, -1);
                    Guid targetSoftphoneValue = Guid.Empty;
                    try
                    {
                        targetSoftphoneValue = new Guid(strSP);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("BIZ2400_LINK280: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // From here on every rebuild of the softphone setting, including the one in
                    // the AvailableSoftphones setter, shows it enabled.
                    preferredSoftphoneSettingEnabled = true;

                    var preferredSoftphoneSettingGuidValues =
                        availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue =>
                            preferredSoftphoneSettingGuidValue.Name).ToList();
                    // A stored GUID that matches no listed softphone falls back to index 0, the
                    // standard softphone, just as an unparsable one does.
                    var item = availableSoftphoneInfos.Where(softphoneInfo => targetSoftphoneValue.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var preferredSoftphoneSettingValue = item != null ? item.Name : availableSoftphoneInfos[0].Name;
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                        preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled,
                        false, false, true,
                        new ListSettingValue(preferredSoftphoneSettingGuidValues,
                            preferredSoftphoneSettingValue));

                    // SoftphoneInFocus receives the raw stored GUID, even one that is not in the
                    // list, and listeners are notified only when it changes.
                    if (pluginDevice.SoftphoneInFocus != targetSoftphoneValue)
                    {
                        pluginDevice.SoftphoneInFocus = targetSoftphoneValue;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and rethrown, so the groups are not rebuilt and the caller
                    // sees the failure.
                    Logger.Write(string.Format("BIZ2400_LINK280: UpdateSettingsFromDevice exception: {0}", e));
                    throw;
                }

                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// Rebuilds both groups from deviceSettings; a missing id would throw KeyNotFoundException,
        /// which the constructor avoids by adding all four entries first.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            var softphoneGroupSettings = new List<Setting>
            {
                deviceSettings[preferredSoftphoneGuid]
            };
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null,
                true, softphoneGroupSettings);

            var productInfoGroupSettings = new List<Setting>
            {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid]
            };
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false,
                productInfoGroupSettings);
        }
        #endregion

        #region HasUnsavedChanges

        /// <summary>
        /// True while any id staged by SetSetting remains; ApplySettings removes only the softphone
        /// id, and UpdateSettingsFromDevice clears them all.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }
        #endregion

        #region ApplySettings
        /// <summary>
        /// Writes staged changes to the device; only the preferred softphone is handled, so any
        /// other staged id stays in unwrittenSettingIds.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("BIZ2400_LINK280: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges()) return;

            lock (pluginDevice.deviceAccessLock)
            {
                // With no device the changes stay staged for a later call.
                if (pluginDevice.device == null)
                    return;
                try
                {
                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        Logger.Write("BIZ2400_LINK280: Entering configuration update mode");

                        var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                        // Maps the chosen name back to an id: with duplicate names the first
                        // listed softphone wins, and a name not in the list falls back to the
                        // standard softphone GUID.
                        var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        var targetSoftphoneValue = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                        // The telephony-control flag is written before the target GUID; the id is
                        // removed only after both writes and the focus update, so a failed write
                        // keeps the change staged and is logged and rethrown.
                        device.SetParameter((int)Biz2400_LINK280Constants.BIZ2400_LYNC_PC_MODE_PID, ConvertSoftphoneGuidToProprietaryTelephonyControl(targetSoftphoneValue), -1);
                        device.SetParameter((int)Biz2400_LINK280Constants.BIZ2400_TARGET_SOFTPHONE_GUID_PID, targetSoftphoneValue.ToString(), -1);

                        // Focus is set and announced even when it has not changed.
                        pluginDevice.SoftphoneInFocus = targetSoftphoneValue;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("BIZ2400_LINK280: ApplySettings exception: {0}", e));
                    throw;
                }
            }
        }
        #endregion

        #region AvailableSoftphones
        /// <summary>
        /// Rebuilds the list as the standard softphone followed by the given softphones in order,
        /// then reconciles the device's stored target with it; read or write failures are logged
        /// and swallowed here, while the other device methods rethrow.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var softphones = value;
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (var item in softphones)
                {
                    availableSoftphoneInfos.Add(item);
                }
                // Without a device the new list is kept, but the setting still offers the old
                // names until it is rebuilt.
                if (device == null)
                    return;

                try
                {           
                    string strSP = device.GetStringParameter((int)Biz2400_LINK280Constants.BIZ2400_TARGET_SOFTPHONE_GUID_PID, -1);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(strSP);
                    }
                    catch (Exception e)
                    {
                        Logger.Write ("BIZ2400_LINK280: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }
                    // A stored GUID found in the list, the standard one included, is kept and not
                    // rewritten; otherwise a default is chosen and written.
                    Boolean bFound = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    if (!bFound)
                    {
                        var softphoneLync = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        // For the two MS products the first Lync softphone wins, and without one
                        // the standard softphone.
                        if ((device.ProductId == (int)ProductId.BIZ2400_MONO_MS_PID ||
                           device.ProductId == (int)ProductId.BIZ2400_DUO_MS_PID))
                        {
                            if (softphoneLync != null)
                            {
                                spGuid = softphoneLync.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Other products choose in this order: the first SDK softphone, a Lync
                            // softphone when it is the only one supplied, the first supplied
                            // non-Lync softphone, otherwise the Lync one, and the standard
                            // softphone when none were supplied. Example: supplied [Lync L, plain
                            // X], no SDK entry and a count of 2, so the loop picks X.
                            var softphoneSDK = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (softphoneSDK != null)
                            {
                                spGuid = softphoneSDK.Id;
                            }
                            else if ((softphoneLync != null) && (softphones.Count == 1))
                            {
                                spGuid = softphoneLync.Id;
                            }
                            else if (softphones.Count > 0)
                            {
                                spGuid = Guid.Empty;
                                foreach (var item in softphones)
                                {
                                    if (!item.IsLyncSoftphone)
                                    {
                                        spGuid = item.Id;
                                        break;
                                    }
                                }
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    spGuid = softphoneLync.Id;
                                }
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        // Update device with new focus.
                        device.SetParameter((int)Biz2400_LINK280Constants.BIZ2400_TARGET_SOFTPHONE_GUID_PID,
                            spGuid.ToString(), -1);
                    }

                    var preferredSoftphoneSettingGuidValues =
                        availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue =>
                            preferredSoftphoneSettingGuidValue.Name).ToList();
                    var item1 = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var preferredSoftphoneSettingValue = item1 != null ? item1.Name : availableSoftphoneInfos[0].Name;
                    // The setting keeps preferredSoftphoneSettingEnabled, so it stays disabled
                    // until UpdateSettingsFromDevice has run.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                        preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled,
                        false, false, true,
                        new ListSettingValue(preferredSoftphoneSettingGuidValues,
                            preferredSoftphoneSettingValue));
                    UpdateSettingsGroups();

                    // Tell headset whether or not to rely upon use of proprietary telephony control.
                    device.SetParameter(
                        (int)Biz2400_LINK280Constants.BIZ2400_LYNC_PC_MODE_PID,
                        ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid), -1);
                }
                catch (Exception e)
                {
                    Logger.Write("BIZ2400_LINK280: Exception during initialization of HID interface: " + e);
                }
            }
        }
        #endregion

        #region ConvertSoftphoneGuidToProprietaryTelephonyControl
        /// <summary>
        /// Returns false for the standard softphone and for the first Lync softphone in the list,
        /// and true for any other id, e.g. an SDK softphone or Guid.Empty.
        /// </summary>
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var softphoneLync = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            if (spGuid.Equals(standardSoftphoneGuid) || (softphoneLync != null && spGuid.Equals(softphoneLync.Id)))
            {
                return false;
            }
            else
                return true;
        }
        #endregion
    }
}
