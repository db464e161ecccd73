/*
 * Lazily builds an Autofac container that maps the plugin's device, protocol, persistence,
 * logging, queue and setting interfaces to their concrete classes, and hands back that same
 * container on every later read of Container. The setter lets callers swap in their own container;
 * a non-null value set there is returned as is and never rebuilt, while setting null makes the
 * next read build a fresh default container.
 */
namespace LINK370
{
    using System.Diagnostics.CodeAnalysis;

    using Autofac;

    using LINK370.Helpers;
    using LINK370.Settings;
    using LINK370.Settings.GnpSettings.AudioName;
    using LINK370.Settings.GnpSettings.FirmwareVersion;
    using LINK370.Settings.GnpSettings.PcAudio;
    using LINK370.Settings.GnpSettings.RingtoneInHeadset;
    using LINK370.Settings.GnpSettings.SoftphoneIntegration;
    using LINK370.Settings.GnpSettings.WirelessRange;
    using LINK370.Settings.HidSettings.LyncCompliant;
    using LINK370.Settings.HidSettings.ProprietaryTelephony;
    using LINK370.Settings.PcSettings;
    using LINK370.Settings.SettingsProtection;

    /// <summary>
    /// IoC container holding references to the implementations of the various interfaces held by the plugin.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        #region Static Fields

        /// <summary>
        /// Backing field for Container; stays null until the first read builds it or the setter
        /// assigns it.
        /// </summary>
        private static IContainer container;
        
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Explicit static constructor with no body; under C# rules its presence keeps the type
        /// from being marked beforefieldinit.
        /// </summary>
        static IocContainer()
        {
        }

		#endregion
        #region Public Properties

        /// <summary>
        /// Gets the container.
        /// </summary>
        public static IContainer Container
        {
            get
            {
                // This null check is the only trigger for building, so assigning null through the
                // setter forces a rebuild on the next read.
                if (container == null)
                {
                    var builder = new ContainerBuilder();
                    // ExternallyOwned tells Autofac not to dispose these instances when the
                    // container or a lifetime scope is disposed, so whoever resolves them owns
                    // their disposal.
                    builder.RegisterType<PluginDevice>().As<DevicePluginInterface.IDevicePlugin>().ExternallyOwned();
                    // Registrations without a lifetime modifier use Autofac's default of a new
                    // instance per resolve, with disposable instances tracked by the container.
                    builder.RegisterType<SettingsLink370>().As<ISettingsLink370>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<UsbHidDeviceInterface.IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<GnProtocol.IGnProtocol>().ExternallyOwned();
                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<SettingsPersister.ISettingsPersister>();
                    builder.RegisterType<BluetoothDeviceScanner>().As<BluetoothLowEnergyDongleFeatureInterface.IBluetoothDeviceScannerFeature>();
                    builder.RegisterType<LoggerWrapper>().As<ILogger>();
                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    builder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();
                    builder.RegisterType<PcAudioSetting>().As<IPcAudioSetting>();
                    builder.RegisterType<EnableCommunicationLinkControlSetting>().As<IEnableCommunicationLinkControlSetting>();
                    builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    builder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();
                    builder.RegisterType<SoftphoneIntegrationSetting>().As<ISoftphoneIntegrationSetting>();
                    builder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();
                    builder.RegisterType<LINK370.Settings.AggregateSettings.PreferredSoftphone.PreferredSoftphoneSetting>().As<LINK370.Settings.AggregateSettings.PreferredSoftphone.IPreferredSoftphoneSetting>();
                    builder.RegisterType<WirelessRangeSetting>().As<IWirelessRangeSetting>();
                    builder.RegisterType<RingtoneInHeadsetSetting>().As<IRingtoneInHeadsetSetting>();
                    builder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();
                    // Build fixes the registrations; changing them afterwards means building or
                    // assigning a new container.
                    container = builder.Build();
                }

                return container;
            }

            set
            {
                // The previous container is replaced but not disposed here.
                container = value;
            }
        }
		#endregion
    }
}
