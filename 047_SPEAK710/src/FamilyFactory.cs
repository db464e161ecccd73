/*
 * Decides whether a device identifier belongs to this speakerphone family and, if so, builds its
 * plugin through a shared Autofac container. CreateInstance first calls CanCreateInstance, which
 * accepts USB identifiers with a listed vendor/product pair, child identifiers with a listed
 * major/sub type, or offline identifiers matching either scheme. The identifier is then passed to
 * the container as a TypedParameter, which Autofac hands to the constructor parameter declared
 * with that exact type. IocContainer builds the container lazily on first access and keeps it in a
 * static field for all later resolutions.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Autofac;
using ChildDeviceIdentifierEx;
using DevicePluginInterface;
using DeviceFamilyFactoryPartInterface;
using UsbHidDeviceIdentifierEx;

namespace SPEAK710
{
    /// <summary>
    /// Exported through MEF as an IDeviceFamilyFactoryPart so a host can discover this factory.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Builds a new Guid from the same literal on every call, so every read returns an equal
        /// value.
        /// </summary>
        public Guid Id
        {
            get
            {
                return new Guid("{5C4C23EB-DE75-44B7-806F-CFAB57CB9F97}");
            }
        }

        /// <summary>
        /// Reports the version of the assembly this code runs from.
        /// </summary>
        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public const int GNP_IDENT_TYPE_SPEAKER_PHONE = 8;
        public const int GNP_ID_SUPER_MARIO_DEVICE = 3;
        public const int GNP_ID_SUPER_MARIO_ELDERIX_DEVICE = 5;

        /// <summary>
        /// Tests the three identifier kinds in order and returns true on the first match; an
        /// identifier of any other type, or null, gives false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            if (IsUsbDevice(deviceId))
            {
                return true;
            }
            if (IsChildDevice(deviceId))
            {
                return true;
            }
            if (IsOfflineDevice(deviceId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only vendor 0x0B0E together with one of five product ids; a known product id
        /// under another vendor id is rejected.
        /// </summary>
        private bool IsUsbDevice(DeviceIdentifier deviceId)
        {
            var id = deviceId as UsbDeviceIdentifier;
            if (id != null)
            {
                if (id.VendorId == 0x0B0E)
                {
                    if (id.ProductId == 0x2475)
                    {
                        return true;
                    }
                    if (id.ProductId == 0x2476)
                    {
                        return true;
                    }
                    if (id.ProductId == 0x2477)
                    {
                        return true;
                    }
                    if (id.ProductId == 0x247C)
                    {
                        return true;
                    }
                    if (id.ProductId == 0x247D)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Requires major type 8 and a sub type of 3 or 5; for example, major 8 with sub type 4
        /// returns false.
        /// </summary>
        private bool IsChildDevice(DeviceIdentifier deviceId)
        {
            var id = deviceId as ChildDeviceIdentifier;
            if (id != null)
            {
                if (id.ChildDeviceMajorType == GNP_IDENT_TYPE_SPEAKER_PHONE)
                {
                    if (id.ChildDeviceSubType == GNP_ID_SUPER_MARIO_DEVICE)
                    {
                        return true;
                    }
                    if (id.ChildDeviceSubType == GNP_ID_SUPER_MARIO_ELDERIX_DEVICE)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Offline identifiers carry nullable ids, and whichever identification scheme is complete
        /// decides the result.
        /// </summary>
        private bool IsOfflineDevice(DeviceIdentifier deviceId)
        {
            var id = deviceId as OfflineDeviceIdentifier;
            if (id != null)
            {
                // When both USB ids are present, they alone decide, and the method returns false
                // on a mismatch without looking at MajorType or SubType. If only one USB id is
                // set, it falls through to the type check.
                if (id.VendorId != null && id.ProductId != null)
                {
                    if (id.VendorId == 0x0B0E)
                    {
                        if (id.ProductId == 0x2475)
                        {
                            return true;
                        }
                        if (id.ProductId == 0x2476)
                        {
                            return true;
                        }
                        if (id.ProductId == 0x2477)
                        {
                            return true;
                        }
                        if (id.ProductId == 0x247C)
                        {
                            return true;
                        }
                        if (id.ProductId == 0x247D)
                        {
                            return true;
                        }
                    }
                    // Returning here stops an identifier with a non-matching USB pair but a
                    // matching major/sub type from being accepted.
                    return false;
                }
                // Reached only when the USB pair is incomplete; for example, VendorId null,
                // MajorType 8 and SubType 5 returns true.
                if (id.MajorType != null && id.SubType != null)
                {
                    if (id.MajorType == GNP_IDENT_TYPE_SPEAKER_PHONE)
                    {
                        if (id.SubType == GNP_ID_SUPER_MARIO_DEVICE)
                        {
                            return true;
                        }
                        if (id.SubType == GNP_ID_SUPER_MARIO_ELDERIX_DEVICE)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null for identifiers this family does not accept, so callers must check the
        /// result before using it.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            if (!CanCreateInstance(deviceId))
            {
                return null;
            }
            IDevicePlugin resolvedDevicePlugin = null;
            TypedParameter resolveParameter;
            // Checked before the plain USB case, so an identifier that passes both type tests is
            // passed to the container as UsbHidDeviceIdentifierEx.
            if (deviceId is UsbHidDeviceIdentifier)
            {
                // The TypedParameter fills the PluginDevice constructor parameter of type
                // UsbHidDeviceIdentifierEx with this identifier, and each other branch does the
                // same for its own type. PluginDevice is registered ExternallyOwned, so the
                // container does not dispose the returned plugin.
                resolveParameter = new TypedParameter(typeof(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), deviceId);
                resolvedDevicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(resolveParameter);
                return resolvedDevicePlugin;
            }

            if (deviceId is UsbDeviceIdentifier)
            {
                resolveParameter = new TypedParameter(typeof(UsbDeviceIdentifier), deviceId);
                resolvedDevicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(resolveParameter);
                return resolvedDevicePlugin;
            }

            if (deviceId is ChildDeviceIdentifier)
            {
                // The child identifier is passed as ChildDeviceIdentifierEx rather than
                // ChildDeviceIdentifier, so the constructor parameter must be declared with that
                // type.
                resolveParameter = new TypedParameter(typeof(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx), deviceId);
                resolvedDevicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(resolveParameter);
                return resolvedDevicePlugin;
            }

            if (deviceId is OfflineDeviceIdentifier)
            {
                resolveParameter = new TypedParameter(typeof(OfflineDeviceIdentifier), deviceId);
                resolvedDevicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(resolveParameter);
                return resolvedDevicePlugin;
            }

            // Reached only when none of the four type tests match, and it returns the initial
            // null.
            return resolvedDevicePlugin;
        }

    }


    /// <summary>
    /// Holds the single static Autofac container that CreateInstance resolves plugins from.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        /// <summary>
        /// Stays null until the first read of Container or an assignment through its setter.
        /// </summary>
        private static IContainer container;

        public static IContainer Container
        {
            // Builds the container only when the field is null, so the registrations run once and
            // later reads reuse the same container.
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();
                    // ExternallyOwned makes the caller responsible for disposing the plugin, HID
                    // device and protocol instances the container creates for it.
                    builder.RegisterType<PluginDevice>().As<IDevicePlugin>().ExternallyOwned();
                    builder.RegisterType<Settings.SettingsSpeak710>().As<Settings.ISettingsSpeak710>();
                    builder.RegisterType<Settings.SettingsOffline>().As<Settings.ISettingsOffline>();
                    // Resolving a plugin may create a new device and protocol instance each time,
                    // because these registrations have no SingleInstance.
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<UsbHidDeviceInterface.IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<GnProtocol.IGnProtocol>()
                        .ExternallyOwned();
                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<SettingsPersister.ISettingsPersister>();
                    builder.RegisterType<Helpers.WorkQueue>().As<Helpers.IWorkQueue>();
                    // SingleInstance gives every resolution that needs an ILogger the same
                    // LoggerWrapper. The other registrations here have no lifetime modifier, so
                    // Autofac creates a new instance for each dependency.
                    builder.RegisterType<Helpers.LoggerWrapper>().As<Helpers.ILogger>().SingleInstance();
                    builder.RegisterType<Settings.GnpSettings.AudioName.AudioNameSetting>().As<Settings.GnpSettings.AudioName.IAudioNameSetting>();
                    builder.RegisterType<Settings.GnpSettings.BluetoothName.BluetoothNameSetting>().As<Settings.GnpSettings.BluetoothName.IBluetoothNameSetting>();
                    builder.RegisterType<Settings.GnpSettings.FirmwareVersion.FirmwareVersionSetting>().As<Settings.GnpSettings.FirmwareVersion.IFirmwareVersionSetting>();
                    builder.RegisterType<Settings.GnpSettings.SharedUse.SharedUseSetting>().As<Settings.GnpSettings.SharedUse.ISharedUseSetting>();
                    builder.RegisterType<Settings.GnpSettings.SkuId.SkuIdSetting>().As<Settings.GnpSettings.SkuId.ISkuIdSetting>();
                    builder.RegisterType<Settings.GnpSettings.VoiceGuidance.VoiceGuidanceSetting>().As<Settings.GnpSettings.VoiceGuidance.IVoiceGuidanceSetting>();
                    builder.RegisterType<Settings.HidSettings.LyncCompliant.LyncCompliantSetting>().As<Settings.HidSettings.LyncCompliant.ILyncCompliantSetting>();
                    builder.RegisterType<Settings.GnpSettings.SoftphoneIntegration.SoftphoneIntegrationSetting>().As<Settings.GnpSettings.SoftphoneIntegration.ISoftphoneIntegrationSetting>();
                    builder.RegisterType<Settings.HidSettings.ProprietaryTelephony.ProprietaryTelephonySetting>().As<Settings.HidSettings.ProprietaryTelephony.IProprietaryTelephonySetting>();
                    builder.RegisterType<Settings.AggregateSettings.PreferredSoftphone.PreferredSoftphoneSetting>().As<Settings.AggregateSettings.PreferredSoftphone.IPreferredSoftphoneSetting>();
                    builder.RegisterType<Settings.GnpSettings.PairingList.PairingListSetting>().As<Settings.GnpSettings.PairingList.IPairingListSetting>();
                    builder.RegisterType<Settings.GnpSettings.PairingList.PairingListHelper>().As<Settings.GnpSettings.PairingList.IPairingListHelper>();
                    builder.RegisterType<Settings.GnpSettings.SpeedDialNumber.SpeedDialNumberSetting>().As<Settings.GnpSettings.SpeedDialNumber.ISpeedDialNumberSetting>();
                    builder.RegisterType<Settings.GnpSettings.ButtonConfiguration.ButtonConfigurationSetting>().As<Settings.GnpSettings.ButtonConfiguration.IButtonConfigurationSetting>();
                    builder.RegisterType<Settings.SettingsProtection.SettingsProtectionHelper>().As<Settings.SettingsProtection.ISettingsProtectionHelper>();

                    // Building the registrations into the container fixes them, so a registration
                    // added after this point needs a new container.
                    container = builder.Build();
                }
                return container;
            }
            // Replaces the shared container, and every later CreateInstance resolves from the new
            // one. Assigning null makes the next read build a fresh default container.
            set
            {
                container = value;
            }
        }
    }
}
