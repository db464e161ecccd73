/*
 * Common base for plug-in settings: it holds the device-plugin Setting record and the
 * IPluginSetting flags, leaves Read to subclasses, and gives empty Write, Invoke and reset
 * defaults. Setting records are not changed in place; SetProtected, SetEnabled and SetValue each
 * build a new Setting from the current one with one field swapped and replace DevicePluginSetting.
 * Subclasses raise SettingValueChanged through OnSettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;

namespace EVOLVE75_Part.Settings.PluginSettingFramework
{
    public abstract class PluginSetting : IPluginSetting
    {
        public abstract IBaseSettingValue Read();

        public event SettingValueHandler SettingValueChanged;

        /// <summary>
        /// Id is taken from DevicePluginSetting, so reading it throws NullReferenceException until
        /// a subclass has set that record.
        /// </summary>
        public Guid Id
        {
            get { return DevicePluginSetting.Id; }
        }

        public Setting DevicePluginSetting { get; protected set; }

        public int ParameterId { get; protected set; }

        public bool CanInvoke { get; protected set; }

        public bool IsReadOnly { get; protected set; }

        public bool HasUnwrittenValue { get; protected set; }

        public bool SupportsResetSetting { get; protected set; }

        public bool RequiresConfigMode { get; protected set; }

        public virtual void SetProtected(bool isProtected)
        {
            // Read-only settings keep their protection state as it is; the call returns without
            // touching the record.
            if (IsReadOnly)
            {
                return;
            }

            var newSettings = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name,
                DevicePluginSetting.HelpText, DevicePluginSetting.Enabled, isProtected, DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile, DevicePluginSetting.Value);

            DevicePluginSetting = newSettings;
        }

        public virtual void SetEnabled(bool isEnabled)
        {
            if (IsReadOnly)
            {
                return;
            }

            var newSettings = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name,
                DevicePluginSetting.HelpText, isEnabled, DevicePluginSetting.IsProtected, DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile, DevicePluginSetting.Value);

            DevicePluginSetting = newSettings;
        }

        /// <summary>
        /// Unlike SetProtected and SetEnabled there is no read-only check here, and
        /// HasUnwrittenValue is not set; overriding subclasses decide that.
        /// </summary>
        public virtual void SetValue(IBaseSettingValue value)
        {
            var newSettings = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name,
                DevicePluginSetting.HelpText, DevicePluginSetting.Enabled, DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke, DevicePluginSetting.IncludeInConfigurationFile, value);

            DevicePluginSetting = newSettings;
        }

        public virtual void ResetToDefaultValue() { }

        public virtual void Write() { }

        public virtual void Invoke() { }

        protected void OnSettingValueChanged(object sender, IBaseSettingValue newValue)
        {
            // Checks for no subscribers, since raising a null event would throw.
            if (SettingValueChanged != null)
            {
                SettingValueChanged(sender, newValue);
            }
        }
    }
}
