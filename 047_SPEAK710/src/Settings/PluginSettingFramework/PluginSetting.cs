using DevicePluginInterface.Settings;
using System;

namespace SPEAK710.Settings.PluginSettingFramework
{
    /// <summary>
    /// Contains the basic properties/methods for a plugin setting.
    /// </summary>
    public abstract class PluginSetting : IPluginSetting
    {
        #region Public events

        /// <summary>
        /// Subclasses raise this from Write, and some of them from Read. SetValue never raises it.
        /// </summary>
        public event SettingValueHandler SettingValueChanged;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the Id of this setting.
        /// </summary>
        public Guid Id
        {
            // This throws until DevicePluginSetting is assigned, which each subclass here does in
            // its constructor.
            get { return DevicePluginSetting.Id; }
        }

        /// <summary>
        /// Gets or sets the device plugin setting.
        /// </summary>
        public Setting DevicePluginSetting { get; protected set; }

        /// <summary>
        /// Gets the GNP parameter ID.
        /// </summary>
        public int ParameterId { get; protected set; }

        /// <summary>
        /// Gets whether this setting can be invoked. Only <see cref="DevicePluginInterface.Settings.ActionSettingValue"/>'s can be invoked.
        /// </summary>
        public bool CanInvoke { get; protected set; }

        /// <summary>
        /// Gets whether this setting is read only.
        /// </summary>
        public bool IsReadOnly { get; protected set; }

        /// <summary>
        /// Gets whether this setting has a value is not written to the device yet.
        /// </summary>
        public bool HasUnwrittenValue { get; protected set; }

        /// <summary>
        /// Gets whether this setting support reset setting.
        /// </summary>
        public bool SupportsResetSetting { get; protected set; }

        /// <summary>
        /// Gets whether the device needs to be in ConfigMode
        /// </summary>
        public bool RequiresConfigMode { get; protected set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Set whether this setting is password protected.
        /// </summary>
        /// <param name="isProtected">true if protected, false if not.</param>
        public virtual void SetProtected(bool isProtected)
        {
            // Setting is rebuilt rather than changed in place, so SetProtected, SetEnabled and
            // SetValue each copy every other field unchanged. A field added to Setting must be
            // copied in all three.
            Setting updatedSetting = new Setting(
                DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                isProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);
            DevicePluginSetting = updatedSetting;
        }

        /// <summary>
        /// Enable or disable this setting.
        /// </summary>
        /// <param name="isEnabled">If this setting should be enabled it can changed.</param>
        public virtual void SetEnabled(bool isEnabled)
        {
            // Only Enabled changes; protection, value and the other fields carry over.
            Setting updatedSetting = new Setting(
                DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                isEnabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);
            DevicePluginSetting = updatedSetting;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The new value.</param>
        public virtual void SetValue(IBaseSettingValue value)
        {
            // Only the value changes. Subclass overrides update HasUnwrittenValue before calling
            // this.
            Setting updatedSetting = new Setting(
                DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                value);
            DevicePluginSetting = updatedSetting;
        }

        /// <summary>
        /// Resets setting to default value.
        /// </summary>
        public virtual void ResetToDefaultValue()
        { }

        /// <summary>
        /// Writes current value to device.
        /// </summary>
        public virtual void Write()
        { }

        /// <summary>
        /// Invokes action settings.
        /// </summary>
        public virtual void Invoke() { }

        /// <summary>
        /// Read value from device.
        /// </summary>
        public abstract IBaseSettingValue Read();

        /// <summary>
        /// Raises the <see cref="SettingValueChanged"/> event.
        /// </summary>
        protected void OnSettingValueChanged(object sender, IBaseSettingValue newValue)
        {
            // The null check is needed because raising an event with no subscribers would throw.
            if (SettingValueChanged != null)
            {
                SettingValueChanged(sender, newValue);
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PluginSetting"/> class.
        /// </summary>
        protected PluginSetting()
        {
        }

        #endregion
    }
}
