/*
 * Holds firmware version data read from a server file, plus per-component versions, and defines
 * how two such records are ordered and compared. CompareTo first compares LatestVersion, padding a
 * missing build number with 0 only when the other side has one, and falls back to the components
 * both records share. Equals uses the same shared-component rule with exact version equality.
 * IsHeadsetFwUpToDate looks only at the headset component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelraVia
{
	public class FirmwareVersionInfo : IComparable
    {
        #region IComparable
        public int CompareTo(Object obj)
        {
            if (obj is FirmwareVersionInfo)
            {
                FirmwareVersionInfo compVersionInfo = (FirmwareVersionInfo)obj;
                Version headsetLatestVersion = this.LatestVersion;
                Version compHeadsetLatestVersion = compVersionInfo.LatestVersion;
                // Pads only when exactly one side lacks a build number: 1.2 against 1.2.0 becomes
                // 1.2.0 against 1.2.0 and compares equal, whereas a plain Version.CompareTo ranks
                // 1.2 lower.
                if (headsetLatestVersion.Build < 0 && compHeadsetLatestVersion.Build >= 0)
                {
                    headsetLatestVersion = new Version(headsetLatestVersion.Major, headsetLatestVersion.Minor, 0);                    
                }
                if (compHeadsetLatestVersion.Build < 0 && headsetLatestVersion.Build >= 0)
                {
                    compHeadsetLatestVersion = new Version(compHeadsetLatestVersion.Major, compHeadsetLatestVersion.Minor, 0);
                }
                // Both LatestVersion values must be set, since their Build was read above; a
                // difference here decides the order, and components are consulted only on a tie.
                int headsetVersionCompare = headsetLatestVersion.CompareTo(compHeadsetLatestVersion);
                if (headsetVersionCompare != 0)
                    return headsetVersionCompare;

                // Components present on only one side are ignored, and the first shared component
                // (in ComponentId order) that differs decides the result.
                foreach (var pair in ComponentVersions.OrderBy(p => p.Key))
                {
                    // compHeadsetLatestVersion is reused as the out variable that receives the
                    // other record's version of this component.
                    if (compVersionInfo.ComponentVersions.TryGetValue(pair.Key, out compHeadsetLatestVersion))
                    {
                        // Component versions are compared as they are, without the build padding
                        // used above; BASE_ARM 3.1 against 3.1.0 ranks lower.
                        var compareVal = pair.Value.CompareTo(compHeadsetLatestVersion);
                        if (compareVal != 0)
                        {
                            return compareVal;
                        }
                    }                                            
                }
                return 0;
            }

            // Thrown for null and for any object that is not a FirmwareVersionInfo.
            throw new ArgumentException("object is not a HeadsetVersionInfo");
        }
        #endregion
        #region external types
		/// <summary>
		/// Values start at 0 and follow declaration order, which is the order CompareTo walks the
		/// shared components.
		/// </summary>
		public enum ComponentId
		{
			BASE_BLUECORE = 0,
			BASE_SITEL,
			BASE_ARM,
			BASE_USB,
			HEADSET,
			DONGLE,
			GRAPHICS,
			LANGUAGEPACK
		};
		#endregion

		#region variables

		#region parsed from http xml file
		/// <summary>
		/// Left null when the reader stops before this element, and set back to null when reading
		/// throws.
		/// </summary>
		public Version LatestVersion;
		public string ProductName;
		public string ReleaseDate;
		public string DownloadUrl;
		public string ReleaseNotesUrl;
        public Version MinFirmwareUpdaterAppVersion;
        public Version MinFirmwareForAnnouncement;
		public bool AnnounceToUser;
		#endregion

		#region Error string
		/// <summary>
		/// Null only after a complete read; otherwise it holds the reason the read stopped.
		/// </summary>
		public string ErrorMessage;
		#endregion

        /// <summary>
        /// Created empty by the parameterless constructor, so it is never null after either
        /// constructor.
        /// </summary>
        public Dictionary<ComponentId, Version> ComponentVersions;

        public FirmwareVersionInfo() 
		{
            ComponentVersions = new Dictionary<ComponentId, Version>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the component dictionary exists.
        /// </summary>
        public FirmwareVersionInfo(Version version) : this()
        {
            this.LatestVersion = version;
        }

        #region Public Methods

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so an instance of a derived type never equals
            // a base instance.
            if (obj != null && this.GetType() == obj.GetType())
            {
                FirmwareVersionInfo rhs = (FirmwareVersionInfo)obj;
                if (this.LatestVersion.CompareTo(rhs.LatestVersion) != 0)
                    return false;

                Version tmpVersion;
                // As in CompareTo, only keys present in both dictionaries are checked; a component
                // that exists on only one side does not make the records unequal.
                foreach (var pair in this.ComponentVersions)
                {
                    if (rhs.ComponentVersions.TryGetValue(pair.Key, out tmpVersion))
                    {
                        if (!pair.Value.Equals(tmpVersion))
                            return false;
                    }
                }

                return true;

            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns false only when both records list a headset version and this one is lower, such
        /// as 1.4 here against 1.5 in versionToCompare; in every other case, including missing
        /// data, it returns true.
        /// </summary>
        public bool IsHeadsetFwUpToDate(FirmwareVersionInfo versionToCompare)
        {
            Version headsetLatestVersion, val;
            if (this.ComponentVersions.Count > 0 && versionToCompare.ComponentVersions.Count > 0 &&
                this.ComponentVersions.TryGetValue(ComponentId.HEADSET, out headsetLatestVersion) &&
                versionToCompare.ComponentVersions.TryGetValue(ComponentId.HEADSET, out val) &&
                (headsetLatestVersion.CompareTo(val) < 0))
                return false;

            return true;
        }
        #endregion
        #endregion
    }
}
