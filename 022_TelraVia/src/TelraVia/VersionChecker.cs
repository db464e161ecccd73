/*
 * Reads application and firmware version descriptions from XML at a URL and decides whether an
 * update should be offered. Each reader creates its result with ErrorMessage set to "unknown
 * error" and clears that message only after every required element has been found, so any early
 * return leaves the message in place. Network failures and other exceptions become messages
 * instead of exceptions. IsNewApplicationVersionAvailable and IsNewFirmwareVersionAvailable call
 * the readers and compare the parsed version with the caller's version; only the firmware path
 * pads missing build numbers with 0. ReplaceUrlPath replaces everything before the last slash of a
 * URL with a new base path.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Globalization;


namespace TelraVia
{
    public static class VersionChecker
    {
        #region Public Methods

        /// <summary>
        /// Parses the elements under an Application root. ProductName, LatestVersion, ReleaseDate
        /// and DownloadUrl must each occur exactly once, while ReleaseNotesUrl, AnnounceNewVersion
        /// and MSIUpgradeUrl may be absent.
        /// </summary>
        public static ApplicationVersionInfo ReadApplicationVersionInfo(string url)
		{
			ApplicationVersionInfo returnVal = new ApplicationVersionInfo();
			// Created up front, so callers get an empty dictionary rather than null even when
			// parsing stops early or throws.
			returnVal.MsiUpgradeUrls = new Dictionary<string, string>();

			// Stays in place on every early return below; only the final assignment inside the try
			// clears it.
			returnVal.ErrorMessage = "unknown error";

			try
			{
				//---------------------------------------
				//Parse XML file from http
				//---------------------------------------
				XmlDocument xmlDocument = new XmlDocument();

				// XmlReader.Create fetches the URL itself, so an HTTP failure surfaces as the
				// WebException handled below.
				using (XmlReader reader = XmlReader.Create(url))
				{
					xmlDocument.Load(reader);
				}

                XmlElement rootNode = xmlDocument.DocumentElement;
                // A root with any other name ends parsing with the default error and every field
                // still null.
                if (!rootNode.Name.Equals("Application"))
                {
                    return returnVal;
                }

                XmlNodeList nodes;
                nodes = xmlDocument.SelectNodes("/Application/ProductName");
                // Both a missing ProductName and a repeated one count as invalid and stop the
                // read.
                if (nodes.Count == 1)
                {
                    returnVal.ProductName = nodes[0].InnerText;
                }
                else
                {
                    return returnVal;
                }

                nodes = xmlDocument.SelectNodes("/Application/LatestVersion");
                if (nodes.Count == 1)
                {
                    // The Version constructor accepts text like "2.3.1" but throws for text like
                    // "v2.3", which ends in the general catch with that exception's message.
                    returnVal.LatestVersion = new Version(nodes[0].InnerText);
                }
                else
                {
                    return returnVal;
                }

				nodes = xmlDocument.SelectNodes("/Application/ReleaseDate");
				if (nodes.Count == 1)
				{
					returnVal.ReleaseDate = nodes[0].InnerText;
				}
				else
				{
					return returnVal;
				}

				nodes = xmlDocument.SelectNodes("/Application/DownloadUrl");
				if (nodes.Count == 1)
				{
					returnVal.DownloadUrl = nodes[0].InnerText;
				}
				else
				{
					return returnVal;
				}

				nodes = xmlDocument.SelectNodes("/Application/ReleaseNotesUrl");
				if (nodes.Count == 1)
				{
					returnVal.ReleaseNotesUrl = nodes[0].InnerText;
				}
				//else - it is optional - so do nothing

                returnVal.AnnounceNewVersion = true;
                // Announcing is the default; only "0" or "no", in any letter case, turns it off,
                // and any other text or an empty element keeps it on.
                nodes = xmlDocument.SelectNodes("/Application/AnnounceNewVersion");
                if (nodes.Count == 1)
                {
                    if (!string.IsNullOrEmpty(nodes[0].InnerText))
                    {
                        string announceString = nodes[0].InnerText.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                        if (announceString.Equals("0") || 
                            announceString.Equals("no"))
                        {
                            returnVal.AnnounceNewVersion = false;
                        }
                    }
                }
                
                nodes = xmlDocument.SelectNodes("/Application/MSIUpgradeUrl");
                foreach (XmlNode node in nodes)
                {
                    // The language key is taken from the element's first attribute, whatever that
                    // attribute is called. An element with no attributes, or a repeated key,
                    // throws and ends parsing with that exception's message.
                    string lang = node.Attributes[0].Value;
                    returnVal.MsiUpgradeUrls.Add(lang, node.InnerText);
                }

                // Parse stub 
                nodes = xmlDocument.SelectNodes("/Application/Stubbing");
                // When exactly one Stubbing element exists, its children override the values read
                // above, and all five of them, including ReleaseNotesUrl and the installer URL,
                // then become required.
                if (nodes.Count == 1)
                {
                    nodes = xmlDocument.SelectNodes("/Application/Stubbing/ProductName");
                    if (nodes.Count == 1)
                    {
                        returnVal.ProductName = nodes[0].InnerText;
                    }
                    else
                    {
                        return returnVal;
                    }

                    nodes = xmlDocument.SelectNodes("/Application/Stubbing/LatestVersion");
                    if (nodes.Count == 1)
                    {
                        returnVal.LatestVersion = new Version(nodes[0].InnerText);
                    }
                    else
                    {
                        return returnVal;
                    }

                    nodes = xmlDocument.SelectNodes("/Application/Stubbing/ReleaseDate");
                    if (nodes.Count == 1)
                    {
                        returnVal.ReleaseDate = nodes[0].InnerText;
                    }
                    else
                    {
                        return returnVal;
                    }

                    nodes = xmlDocument.SelectNodes("/Application/Stubbing/ReleaseNotesUrl");
                    if (nodes.Count == 1)
                    {
                        returnVal.ReleaseNotesUrl = nodes[0].InnerText;
                    }
                    else
                    {
                        return returnVal;
                    }

                    nodes = xmlDocument.SelectNodes("/Application/Stubbing/FenlarioDirectInstallerUrl");
                    if (nodes.Count == 1)
                    {
                        // The installer URL is stored in both fields; a non-empty
                        // FenlarioDirectInstallerUrl is what IsNewApplicationVersionAvailable and
                        // the update dialog treat as a direct upgrade.
                        returnVal.FenlarioDirectInstallerUrl = nodes[0].InnerText;
                        returnVal.DownloadUrl = nodes[0].InnerText; // Old applications can only handle DownloadUrl
                    }
                    else
                    {
                        return returnVal;
                    }
                }
                //---------------------------------------


                returnVal.ErrorMessage = null; // no error message as we have completed reading 
			}
			catch (WebException webException)
			{
				// The default message for any WebException; it is refined below only for an HTTP
				// 404 response.
				returnVal.ErrorMessage = "couldn't retrieve version info for HTTP";
                // Only protocol errors carry a server response, so a failure such as a name
                // resolution error keeps the generic message.
                if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null)
                {
                    HttpWebResponse httpResponse = webException.Response as HttpWebResponse;
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        // On a 404 the message reports the missing file and LatestVersion is set
                        // to null.
                        returnVal.LatestVersion = null;
                        returnVal.ErrorMessage = "file on server was not found.";
                    }
                }
			}
			catch (Exception e)
			{
				// A failure after LatestVersion was read, such as a bad MSIUpgradeUrl element,
				// would otherwise leave it set; clearing it stops callers that test LatestVersion
				// from using partial data.
				returnVal.LatestVersion = null;
				returnVal.ErrorMessage = e.Message;
			}

            return returnVal;
		}

        /// <summary>
        /// Makes a single network read through ReadApplicationVersionInfo and returns both the
        /// decision and whether it came from a direct installer URL.
        /// </summary>
        public static bool IsNewApplicationVersionAvailable(string url, Version currentVersion, out bool isDirectUpgrade)
        {
            ApplicationVersionInfo versionInfo = ReadApplicationVersionInfo(url);
            // Any non-empty installer URL makes the result true, whatever the announce flag, error
            // state or version order.
            isDirectUpgrade = !string.IsNullOrEmpty(versionInfo.FenlarioDirectInstallerUrl);
            // Here, latest 3.2 against current 3.1 with announcing on returns true, and setting
            // AnnounceNewVersion to "no" returns false unless a direct upgrade exists. Versions
            // are compared without build padding, so a latest 3.1.0 counts as newer than a current
            // 3.1.
            if ((versionInfo.AnnounceNewVersion &&
                versionInfo.ErrorMessage == null &&
                versionInfo.LatestVersion != null &&
                versionInfo.LatestVersion.CompareTo(currentVersion) > 0) || isDirectUpgrade)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Follows the same pattern as the application reader, but under a Firmware root.
		/// ProductName, LatestVersion, ReleaseDate and DownloadUrl are required, the other values
		/// are optional, and the Components element fills ComponentVersions.
		/// </summary>
		public static FirmwareVersionInfo ReadFirmwareVersionInfo(string url)
		{
			FirmwareVersionInfo returnVal = new FirmwareVersionInfo();

            // Cleared only at the end of the try, so any early return below keeps this message.
            returnVal.ErrorMessage = "unknown error";

			try
			{
				//---------------------------------------
				//Parse XML file from http
				//---------------------------------------
				XmlDocument xmlDocument = new XmlDocument();

				using (XmlReader reader = XmlReader.Create(url))
				{
					xmlDocument.Load(reader);
				}

				XmlElement rootNode = xmlDocument.DocumentElement;
                // Any other root name returns with the default error and no fields set.
                if (!rootNode.Name.Equals("Firmware"))
                {
					return returnVal;
                }

				XmlNodeList nodes;
				nodes = xmlDocument.SelectNodes("/Firmware/ProductName");
				if (nodes.Count == 1)
				{
					returnVal.ProductName = nodes[0].InnerText;
				}
				else
				{
					return returnVal;
				}

                nodes = xmlDocument.SelectNodes("/Firmware/LatestVersion");
                if (nodes.Count == 1)
                {
                    returnVal.LatestVersion = new Version(nodes[0].InnerText);
                }
                else
                {
                    return returnVal;
                }

                nodes = xmlDocument.SelectNodes("/Firmware/ReleaseDate");
                if (nodes.Count == 1)
                {
                    returnVal.ReleaseDate = nodes[0].InnerText;
                }
                else
                {
                    return returnVal;
                }

				nodes = xmlDocument.SelectNodes("/Firmware/DownloadUrl");
				if (nodes.Count == 1)
				{
					returnVal.DownloadUrl = nodes[0].InnerText;
				}
				else
				{
					return returnVal;
				}

				nodes = xmlDocument.SelectNodes("/Firmware/ReleaseNotesUrl");
				if (nodes.Count == 1)
				{
					returnVal.ReleaseNotesUrl = nodes[0].InnerText;
				}
				//else - its optional

                // MinFirmwareUpdaterAppVersion - It is the minimum updater application version required for this firmware update package
				nodes = xmlDocument.SelectNodes("/Firmware/MinFirmwareUpdaterAppVersion");
				if (nodes.Count == 1)
				{
					// Optional, but if it is present its text must parse as a Version, or the read
					// ends in the general catch.
					returnVal.MinFirmwareUpdaterAppVersion = new Version(nodes[0].InnerText);
				}
				//else - its optional

                // MinFirmwareForAnnouncement - It is the minimum headset FW version on which these announcement is to be raised 
                nodes = xmlDocument.SelectNodes("/Firmware/MinFirmwareForAnnouncement");
                if (nodes.Count == 1)
                {
                    // The same rule applies here: the value is optional, but malformed text ends
                    // the whole read with an exception message.
                    returnVal.MinFirmwareForAnnouncement = new Version(nodes[0].InnerText);
                }
                //else - its optional


				returnVal.AnnounceToUser = true;
				// Uses the same rule as AnnounceNewVersion: only "0" or "no", in any letter case,
				// disables the announcement.
				nodes = xmlDocument.SelectNodes("/Firmware/AnnounceToUser");
				if (nodes.Count == 1)
				{
					if (!string.IsNullOrEmpty(nodes[0].InnerText))
					{
						string announceString = nodes[0].InnerText.ToLower(System.Globalization.CultureInfo.InvariantCulture);
						if (announceString.Equals("0") || 
							announceString.Equals("no"))
						{
							returnVal.AnnounceToUser = false;
						}
					}
				}

				nodes = xmlDocument.SelectNodes("/Firmware/Components");
				if (nodes.Count == 1)
				{
					XmlNodeList childs = nodes[0].ChildNodes;
					// Each child is mapped by its element name. Base needs a version_compare
					// attribute to choose the base component, while Headset and Dongle map
					// directly; unknown names and unknown version_compare values are skipped.
					foreach (XmlNode child in childs)
					{
						string str = child.Name;
                        string versionCompare = null;
                        XmlAttribute attrCompare = child.Attributes["version_compare"];
                        if (attrCompare != null)
                        {
                            versionCompare = attrCompare.Value;
                        }
						switch (str)
						{
							case "Base":
                                if (versionCompare != null)
                                {
                                    switch (versionCompare)
                                    {
                                        case ("bluecore"):
                                            // Dictionary.Add throws on a repeated component, such
                                            // as two "bluecore" Base entries, which ends parsing
                                            // with that exception's message and LatestVersion
                                            // null.
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_BLUECORE, new Version(child.InnerText));
                                            break;
                                        case ("sitel-asic"):
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_SITEL, new Version(child.InnerText));
                                            break;
                                        case ("arm"):
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_ARM, new Version(child.InnerText));
                                            break;
                                        case ("usb"):
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_USB, new Version(child.InnerText));
                                            break;
                                        case ("graphics"):
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.GRAPHICS, new Version(child.InnerText));
                                            break;
                                        case ("languagepack"):
                                            returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.LANGUAGEPACK, new Version(child.InnerText));
                                            break;
                                        default :
                                            break;
                                    }
                                }
								break;
							case "Headset":
								// A second Headset or Dongle element also throws here, for the
								// same reason.
								returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HEADSET, new Version(child.InnerText));
								break;
							case "Dongle":
								returnVal.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.DONGLE, new Version(child.InnerText));
								break;
                            default:
                                break;
						}
					}
				}

				//---------------------------------------


                returnVal.ErrorMessage = null; // no error message as we have completed reading 
			}
			catch (WebException webException)
			{
				// The default message for network failures; only an HTTP 404 replaces it below.
				returnVal.ErrorMessage = "couldn't retrieve version info for HTTP";

                if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null)
                {
                    HttpWebResponse httpResponse = webException.Response as HttpWebResponse;
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        // On a 404 the message reports the missing file and LatestVersion is set
                        // to null.
                        returnVal.LatestVersion = null;
                        returnVal.ErrorMessage = "file on server was not found.";
                    }
                }
			}
			catch (Exception e)
			{
				// Clearing LatestVersion keeps a partly parsed result from passing the comparison
				// in IsNewFirmwareVersionAvailable.
				returnVal.LatestVersion = null;
				returnVal.ErrorMessage = e.Message;
			}

			return returnVal;
		}

        /// <summary>
        /// Method that checks for latest firmware version , if the LatestVersion and currentversion components are in the format
        /// Major.Minor.Build they will be compared as Major.Minor.build.
        /// </summary>
        /// <param name="url">url to fetch the firmware version from</param>
        /// <param name="currentVersion">current version of the headset component</param>
        /// <param name="announce">is output  indicating that the firmware version is to be announced</param>
        /// <returns>bool indicating wether firmware version needs to be updated or not</returns>
        public static bool IsNewFirmwareVersionAvailable(string url, Version currentVersion, out bool announce)
        {
            FirmwareVersionInfo versionInfo = ReadFirmwareVersionInfo(url);
            // announce starts from the server's AnnounceToUser flag and can only be lowered below.
            announce = versionInfo.AnnounceToUser;

            //Do not announce when firmware is lesser then MinFirmwareForAnnouncement
            if (versionInfo.MinFirmwareForAnnouncement != null && AddMinBuildNumIfBuildNumNotSet(currentVersion)
                .CompareTo(AddMinBuildNumIfBuildNumNotSet(versionInfo.MinFirmwareForAnnouncement)) < 0)
            {
                // With MinFirmwareForAnnouncement at 2.0 and a current 1.9, the comparison is
                // 1.9.0 < 2.0.0, so nothing is announced, although the return value still reports
                // whether an update exists.
                announce = false;
            }

            // The return value ignores announce: latest 2.1 against current 2.0.5 becomes 2.1.0
            // against 2.0.5, which is newer, so the method returns true even when announce is
            // false.
            if (versionInfo.ErrorMessage == null &&
               versionInfo.LatestVersion != null && AddMinBuildNumIfBuildNumNotSet(versionInfo.LatestVersion)
               .CompareTo(AddMinBuildNumIfBuildNumNotSet(currentVersion)) > 0)
            {
                return true;
            }

            return false;
        }

        private static Version AddMinBuildNumIfBuildNumNotSet(Version version)
        {
            if (version.Build < 0)
            {
                return new Version(version.Major, version.Minor, 0);
            }

            return version;
        }

        public static string ReplaceUrlPath(string originalUrl, string newPath)
        {
            string resultUrl = originalUrl;

            // Only the part after the last slash is kept; if originalUrl ends with a slash, that
            // part is empty and the result is just newPath with a trailing slash.
            int slashIndex = originalUrl.LastIndexOf('/');
            // A URL with no slash is returned unchanged, and newPath is ignored.
            if (slashIndex != -1)
            {
                string lastPartOfUrl = originalUrl.Substring(slashIndex + 1);

                // Here, "x/y/file.xml" with newPath "base/dir" or "base/dir/" gives
                // "base/dir/file.xml"; a trailing slash on newPath is not doubled.
                if (newPath.EndsWith("/"))
                {
                    resultUrl = newPath + lastPartOfUrl;
                }
                else
                {
                    resultUrl = newPath + "/" + lastPartOfUrl;
                }
            }
            
            return resultUrl;
        }

        #endregion
    }
}
