/*
 * Decides whether a plugin setting should be shown as protected, combining two sources. One is the
 * parameter ids supplied through XpressProtectedParameters. The other is a fixed id list that
 * applies only while the device has a login password. The password state is read over GNP once in
 * the constructor, and again on each CheckForPassword call.
 */
using GnProtocol;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Helpers;
using SPEAK710.Settings.PluginSettingFramework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SPEAK710.Settings.SettingsProtection
{
    internal class SettingsProtectionHelper : ISettingsProtectionHelper
    {
        #region Private Fields

        private ILogger logger;
        /// <summary>
        /// Ids protected only while a password is set. 4009, 5083 and 5300 are the ParameterId
        /// values of the voice guidance, speed dial and shared use settings.
        /// </summary>
        private readonly List<int> passwordProtectedIds;
        /// <summary>
        /// Created once and never replaced; the setter refills this same list.
        /// </summary>
        private List<int> xpressProtectedParameters;
        private IGnProtocol gnProtocol;
        private byte gnpDestinationAddress;

        #endregion

        #region Constructors

        public SettingsProtectionHelper(ILogger logger, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.logger = logger;
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;

            passwordProtectedIds = new List<int>()
            {
                3650,
                4009, // Voice prompts     
                5083, // Speed number      
                5300, // Public mode       
            };

            xpressProtectedParameters = new List<int>();

            // The constructor talks to the device, so gnProtocol must be usable before this helper
            // is created. A failure is only logged and leaves IsDevicePasswordProtected false.
            CheckForPassword();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Determines whether a device password is set.
        /// </summary>
        public bool IsDevicePasswordProtected { get; private set; }

        /// <summary>
        /// Xpress protected parameters.
        /// </summary>
        public List<int> XpressProtectedParameters
        {
            private get { return xpressProtectedParameters; }
            set
            {
                // Copies the given ids into the existing list instead of keeping the caller's
                // list, so later changes to the caller's list have no effect. A null value throws
                // in the foreach after the list has already been cleared.
                xpressProtectedParameters.Clear();
                foreach (int parameterId in value)
                {
                    xpressProtectedParameters.Add(parameterId);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Determines whether the setting is protected or not.
        /// </summary>
        /// <param name="setting">Setting.</param>
        /// <returns></returns>
        public bool IsSettingProtected(IPluginSetting setting)
        {
            // Example: ParameterId 4009 is protected whenever a password is set, and without a
            // password only if it appears in the Xpress list. ParameterId 2408 can be protected
            // only through the Xpress list.
            return XpressProtectedParameters.Contains(setting.ParameterId) ||
                (IsDevicePasswordProtected && passwordProtectedIds.Contains(setting.ParameterId));
        }

        /// <summary>
        /// Checks if there is a password.
        /// </summary>
        public void CheckForPassword()
        {
            try
            {
                var password = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress).ToList();
                // The flag is true when any returned byte is non-zero. If the read throws, the
                // flag keeps its previous value.
                IsDevicePasswordProtected = password.Any(b => b != 0x00);
            }
            catch (Exception ex)
            {
                logger.Write("SPEAK 710: CheckForPassword exception:" + ex.Message);
            }
        }

        #endregion
    }
}
