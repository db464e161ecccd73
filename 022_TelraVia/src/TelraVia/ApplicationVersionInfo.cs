using System;
using System.Collections.Generic;

namespace TelraVia
{
	/// <summary>
	/// What VersionChecker.ReadApplicationVersionInfo parsed from an application version file.
	/// ErrorMessage is null only when the whole file was read.
	/// </summary>
	public class ApplicationVersionInfo
	{
		#region parsed from http xml file
		public Version LatestVersion;
		public string ProductName;
		public string ReleaseDate;
		public string DownloadUrl;
		public string ReleaseNotesUrl;
		public string FenlarioDirectInstallerUrl;
		public bool AnnounceNewVersion;
		public Dictionary<string, string> MsiUpgradeUrls;
		#endregion

		#region Error string
		public string ErrorMessage;
		#endregion
	}
}
