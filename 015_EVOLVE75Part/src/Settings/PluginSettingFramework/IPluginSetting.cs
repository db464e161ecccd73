/*
 * Contract for one plug-in setting: its device-plugin Setting record, flags telling what it
 * allows, and calls to read, stage, write, invoke or reset its value, with an event raised when
 * the value changes.
 */
using System;
using DevicePluginInterface.Settings;

namespace EVOLVE75_Part.Settings.PluginSettingFramework
{
    public interface IPluginSetting
    {
        event SettingValueHandler SettingValueChanged;

        Guid Id { get; }
        Setting DevicePluginSetting { get; }
        int ParameterId { get; }
        bool CanInvoke { get; }
        bool IsReadOnly { get; }
        bool HasUnwrittenValue { get; }
        bool SupportsResetSetting { get; }
        bool RequiresConfigMode { get; }

        void SetProtected(bool isProtected);
        void SetEnabled(bool isEnabled);
        void ResetToDefaultValue();
        IBaseSettingValue Read();
        void SetValue(IBaseSettingValue newValue);
        void Write();
        void Invoke();
    }

    /// <summary>
    /// Handler shape for SettingValueChanged: the sender and the new value.
    /// </summary>
    public delegate void SettingValueHandler(object sender, IBaseSettingValue newValue);
}
