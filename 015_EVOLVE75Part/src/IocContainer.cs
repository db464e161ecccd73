/*
 * Holds one lazily built Autofac container that wires the plugin device to its protocol, HID,
 * persistence, work queue, logging and per-setting implementations. The first read of Container
 * builds and caches it, and later reads return the same container until the setter replaces it.
 * FamilyFactory resolves IDevicePlugin from here, and the other registrations supply what that
 * resolution and its dependencies ask for. Components registered without a lifetime give a new
 * instance per resolve, while the logger is shared across the whole container.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using SettingsPersister;
using DevicePluginInterface;
using EVOLVE75_Part.Settings;
using UsbHidDeviceInterface;
using GnProtocolOverUsbHid;
using EVOLVE75_Part.Settings.GnpSettings;
using EVOLVE75_Part.Settings.HidSettings;
using EVOLVE75_Part.Settings.SettingsProtection;
using EVOLVE75_Part.Helpers;

namespace EVOLVE75_Part
{

  #region Using Directives

  using UsbHidDevice;
  using GnProtocol;
  using DevicePluginInterface;
  using EVOLVE75_Part.Settings.AggregateSettings.PreferredSoftphone;
  using EVOLVE75_Part.Settings.GnpSettings.AudioName;
  using EVOLVE75_Part.Settings.GnpSettings.AudioProtection;
  using EVOLVE75_Part.Settings.GnpSettings.AutoRejectMobileCall;
  using EVOLVE75_Part.Settings.GnpSettings.BluetoothName;
  using EVOLVE75_Part.Settings.GnpSettings.BusyLight;
  using EVOLVE75_Part.Settings.GnpSettings.FirmwareVersion;
  using EVOLVE75_Part.Settings.GnpSettings.MuteReminderTone;
  using EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone;
  using EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone2;
  using EVOLVE75_Part.Settings.GnpSettings.SideTone;
  using EVOLVE75_Part.Settings.GnpSettings.SkuId;
  using EVOLVE75_Part.Settings.GnpSettings.SoftphoneIntegration;
  using EVOLVE75_Part.Settings.GnpSettings.ToneSetting;
  using EVOLVE75_Part.Settings.GnpSettings.UsbAudio;
  using EVOLVE75_Part.Settings.GnpSettings.VoiceGuidance;
  using EVOLVE75_Part.Settings.HidSettings.LyncCompliant;
  using EVOLVE75_Part.Settings.HidSettings.ProprietaryTelephony;
  using EVOLVE75_Part.Settings.GnpSettings.ButtonSounds;
  using EVOLVE75_Part.Settings.GnpSettings.EnableRingtoneInSoftphone;
  #endregion

  /// <summary>
  /// Marked so that code-coverage tools skip this wiring class.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public static class IocContainer
  {
    /// <summary>
    /// Backing field for Container; null means not yet built, and the getter builds it on demand.
    /// </summary>
    private static IContainer container;
    public static IContainer Container 
    { 
      get 
      {
        // Building happens only while the field is null, so the registrations below run once per
        // container. Assigning null through the setter makes the next read build a fresh one.
        if (container == null) 
        {
          var builder = new ContainerBuilder();
          // ExternallyOwned tells Autofac not to dispose these instances with the container or its
          // lifetime scopes, so whoever resolves them owns their disposal. The plugin, HID device
          // and protocol object are registered this way.
          builder.RegisterType<PluginDevice>().As<IDevicePlugin>().ExternallyOwned();
          //API devices needed in PluginDevice
          builder.RegisterType<SettingsEvolve75>().As<ISettingsEvolve75>();
          // No lifetime is given, so Autofac's default applies and each resolve creates a new
          // instance.
          builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
          builder.RegisterType<UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
          // The class shares its name with its namespace, so it is written fully qualified to name
          // the type.
          builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();
          builder.RegisterType<SettingsPersister.SettingsPersister>().As<ISettingsPersister>();
          builder.RegisterType<WorkQueue>().As<IWorkQueue>();
          //plugin devices needed in PluginDevice
          builder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();
          // Each setting is bound to its own interface with the default per-resolve lifetime. A
          // setting type missing here cannot be resolved when a consumer's constructor asks for
          // it.
          builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
          builder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();
          builder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();
          builder.RegisterType<ButtonSoundsSetting>().As<IButtonSoundsSetting>();
          builder.RegisterType<ToneSetting>().As<IToneSetting>();
          builder.RegisterType<AudioProtectionSetting>().As<IAudioProtectionSetting>();
          builder.RegisterType<MuteReminderToneSetting>().As<IMuteReminderToneSetting>();
          builder.RegisterType<BusyLightSetting>().As<IBusyLightSetting>();
          builder.RegisterType<AutoRejectMobileCallSetting>().As<IAutoRejectMobileCallSetting>();
          builder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();
          builder.RegisterType<SoftphoneIntegrationSetting>().As<ISoftphoneIntegrationSetting>();
          builder.RegisterType<PairedMobilePhoneSetting>().As<IPairedMobilePhoneSetting>();
          builder.RegisterType<PairedMobilePhone2Setting>().As<IPairedMobilePhone2Setting>();
          builder.RegisterType<UsbAudioSetting>().As<IUsbAudioSetting>();
          builder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();
          builder.RegisterType<PreferredSoftphoneSetting>().As<IPreferredSoftphoneSetting>();
          // SingleInstance makes every resolve from this container share one LoggerWrapper, unlike
          // the per-resolve settings around it.
          builder.RegisterType<LoggerWrapper>().As<ILogger>().SingleInstance();
          builder.RegisterType<BluetoothNameSetting>().As<IBluetoothNameSetting>();
          builder.RegisterType<SideToneSetting>().As<ISideToneSetting>();
          builder.RegisterType<EnableRingtoneInSoftphoneSetting>().As<IEnableRingtoneInSoftphoneSetting>();
          // Fully qualified to name the SettingsProtectionHelper type from the SettingsProtection
          // namespace.
          builder.RegisterType<EVOLVE75_Part.Settings.SettingsProtection.SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

          // Build fixes the registrations; the cached container is then returned by this read and
          // every later one.
          container = builder.Build();
        }
        return container; 
      }
      // Replaces the cached container, so a prebuilt container can be used instead. The getter
      // then skips building for as long as the value is not null.
      set { container = value; }
    }
  }

}
