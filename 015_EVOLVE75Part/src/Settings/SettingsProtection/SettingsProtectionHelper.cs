using System;
using System.Collections.Generic;
using System.Linq;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Helpers;
using EVOLVE75_Part.Settings.PluginSettingFramework;
using GnProtocol;

namespace EVOLVE75_Part.Settings.SettingsProtection
{
	/// <summary>
	/// Helpers class containing common functionality that requires lookup between settings and protected settings
	/// </summary>
	internal class SettingsProtectionHelper : ISettingsProtectionHelper
	{
	    /// <summary>
	    /// Settings whose parameter ids are listed here are reported as protected only while the
	    /// device has a login password set.
	    /// </summary>
	    private readonly ILogger logger;
        private readonly List<int> passwordProtectedIds;
        private List<int> xpressProtectedParameters;
        private readonly IGnProtocol gnProtocol;
        private readonly byte gnpDestinationAddress;

        public SettingsProtectionHelper(ILogger logger, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.logger = logger;
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;
            // These ids match the ParameterId values of the headset settings kept on the device
            // (Bluetooth name, busylight, voice guidance, auto reject, mute reminder, ringtone, tone,
            // button sounds), so those become protected when a password is present.
            passwordProtectedIds = new List<int> {4007, 4008, 4009, 4013, 5051, 5061, 5069, 5086};
            xpressProtectedParameters = new List<int>();
            // Runs at construction, so IsDevicePasswordProtected reflects the device state from
            // the start; call it again if the password may have changed.
            CheckForPassword();
        }

        public bool IsDevicePasswordProtected { get; private set; }

        public List<int> XpressProtectedParameters
        {
            private get { return xpressProtectedParameters; }
            // The list is copied element by element into the existing instance, so later changes
            // to the caller's list do not affect protection, and a null value throws.
            set
            {
                xpressProtectedParameters.Clear();
                foreach (var i in value)
                {
                    xpressProtectedParameters.Add(i);
                }
            }
        }

        public bool IsSettingProtected(IPluginSetting setting)
        {
            // Xpress protection applies regardless of the password; password protection only
            // applies to the fixed id list.
            return XpressProtectedParameters.Contains(setting.ParameterId)
                   || IsDevicePasswordProtected && passwordProtectedIds.Contains(setting.ParameterId);
        }

        public void CheckForPassword()
	    {
            try
            {
                var gnpConfigLoginPassword = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress).ToList();
                // Any non-zero byte counts as a set password; an all-zero or empty result means no
                // password.
                IsDevicePasswordProtected = gnpConfigLoginPassword.Any(b => b != 0);
            }
            catch (Exception e)
            {
                // A failed read leaves IsDevicePasswordProtected unchanged instead of propagating,
                // so the previous state stays in effect.
                logger.Write("EVOLVE 75: CheckForPassword exception:" + e.Message);
            }
        }
	}
}
