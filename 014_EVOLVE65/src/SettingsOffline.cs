/*
 * Settings object that claims to have settings but reports them as unsupported for the current
 * firmware and exposes no setting groups.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DeviceApi;
using Device;
using DevicePluginInterface;
using DevicePluginInterface.FeatureInterface.PermissionProvider;
using DevicePluginInterface.Utility;
using DebugLog;
using Fenlario.Common.UpdateTool;
using Fenlario.Common.StringHelper;
using Fenlario.Common.ResourceStringHelper;
using DevicePluginInterface.Settings;

namespace EVOLVE65
{
    class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Fixed at false, whatever firmware version is present.
        /// </summary>
        override public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        override public bool HasSettings
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Each read builds a new empty read-only list, so callers always see zero groups and
        /// cannot add any.
        /// </summary>
        override public ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return (new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>())); } }
    }
}
