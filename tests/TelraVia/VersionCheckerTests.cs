/*
 * Tests of the update check: each test writes XML files into a fresh temporary folder, reads them
 * through the static VersionChecker methods or the CheckForUpdateDlg dialog, and checks the
 * reported versions, links, error texts and direct or announce flags. xUnit builds one instance
 * per test, so the constructor's folder and its recursive delete in Dispose give each test files
 * of its own. The dialog cases run on one STA thread that shows each dialog in turn and closes it
 * once its first label has left the checking text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TelraVia;
using Xunit;

namespace Fenlario.Tests.TelraViaTests
{
	public class VersionCheckerTests : IDisposable
	{
		/// <summary>
		/// A new Guid in "N" form, 32 hex digits, names the folder, so each instance gets its own
		/// folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "telravia-" + Guid.NewGuid().ToString("N"));

		public VersionCheckerTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private string Write(string root, string body)
		{
			string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
			// Wraps the body in the given root, e.g. Write("Application", App) gives
			// <Application><ProductName>Call Manager</ProductName>...</Application>.
			File.WriteAllText(file, "<" + root + ">" + body + "</" + root + ">");
			return file;
		}

		/// <summary>
		/// LatestVersion 2.5.1 is the pivot of the application comparisons below.
		/// </summary>
		private const string App = "<ProductName>Call Manager</ProductName><LatestVersion>2.5.1</LatestVersion>" +
			"<ReleaseDate>2024-03-18</ReleaseDate><DownloadUrl>http://x.example/setup.msi</DownloadUrl>";

		private const string Fw = "<ProductName>Headset</ProductName><LatestVersion>3.2</LatestVersion>" +
			"<ReleaseDate>2024-02-01</ReleaseDate><DownloadUrl>http://x.example/fw.zip</DownloadUrl>";

		// Runs the dialog for each (url, current version) in turn until its check has finished and
		// returns the texts of its labels. All on one thread: under Mono a dialog on a second UI
		// thread of the process never finished here.
		private static string[][] DialogTexts(params object[] urlsAndVersions)
		{
			// Arguments come in (url, version) pairs, so six arguments give three dialogs.
			string[][] texts = new string[urlsAndVersions.Length / 2][];
			Thread thread = new Thread(() =>
			{
				for (int i = 0; i < texts.Length; i++)
				{
					using (CheckForUpdateDlg dlg = new CheckForUpdateDlg((string)urlsAndVersions[2 * i], (Version)urlsAndVersions[2 * i + 1]))
					{
						// A Windows Forms timer ticks on the dialog's own message loop, so polling
						// and Close run on the UI thread.
						System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
						// Labels one level below the dialog's top-level controls, in control
						// order; index 0 holds the message.
						Func<Label[]> labels = () => dlg.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Label>().ToArray();
						// The timer stops before Close, so no later tick touches a closed dialog.
						timer.Tick += (s, e) => { if (labels()[0].Text != "checking for updates...") { timer.Stop(); dlg.Close(); } };
						dlg.Shown += (s, e) => timer.Start();
						dlg.ShowDialog();
						// Read after ShowDialog returns but before the using block disposes the
						// dialog.
						texts[i] = labels().Select(l => l.Text).ToArray();
					}
				}
			});
			// Windows Forms dialogs need a single-threaded apartment.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// A dialog that never finishes fails here after 30 seconds instead of hanging the run.
			Assert.True(thread.Join(30000));
			return texts;
		}

		[Fact]
		public void DialogShowsNewerVersionWithLinkTheLatestOrTheReadError()
		{
			string file = Write("Application", App);
			// An older current version, the same version, and a missing file.
			string[][] texts = DialogTexts(file, new Version(2, 4), file, new Version(2, 5, 1), Path.Combine(folder, "none.xml"), new Version(2, 4));
			Assert.StartsWith("A newer version of Call Manager is available:\r\nVersion: 2.5.1\r\nRelease date: 2024-03-18", texts[0][0]);
			Assert.Equal("http://x.example/setup.msi", texts[0][1]);
			Assert.Equal(new[] { "This is the latest version of Call Manager." }, texts[1]);
			Assert.Single(texts[2]);
			Assert.Contains("none.xml", texts[2][0]);
		}

		[Fact]
		public void NewerApplicationVersionIsReportedUnlessSameOrNotAnnounced()
		{
			bool direct;
			string file = Write("Application", App);
			// 2.4.9 is below 2.5.1; direct stays false without a Stubbing element.
			Assert.True(VersionChecker.IsNewApplicationVersionAvailable(file, new Version(2, 4, 9), out direct));
			Assert.False(direct);
			Assert.False(VersionChecker.IsNewApplicationVersionAvailable(file, new Version(2, 5, 1), out direct));
			// AnnounceNewVersion No hides the update although 1.0 is older.
			Assert.False(VersionChecker.IsNewApplicationVersionAvailable(Write("Application", App + "<AnnounceNewVersion>No</AnnounceNewVersion>"), new Version(1, 0), out direct));
		}

		[Fact]
		public void StubbingOverridesTheTopLevelValuesAndIsADirectUpgrade()
		{
			string file = Write("Application", App + "<Stubbing><ProductName>Direct</ProductName><LatestVersion>1.0</LatestVersion>" +
				"<ReleaseDate>d</ReleaseDate><ReleaseNotesUrl>n</ReleaseNotesUrl><FenlarioDirectInstallerUrl>http://x.example/direct.exe</FenlarioDirectInstallerUrl></Stubbing>");
			ApplicationVersionInfo info = VersionChecker.ReadApplicationVersionInfo(file);
			Assert.Null(info.ErrorMessage);
			Assert.Equal("Direct", info.ProductName);
			Assert.Equal(new Version(1, 0), info.LatestVersion);
			Assert.Equal("http://x.example/direct.exe", info.DownloadUrl);

			bool direct;
			// Although 9.0 is above the stubbed 1.0, an update is reported and flagged as direct.
			Assert.True(VersionChecker.IsNewApplicationVersionAvailable(file, new Version(9, 0), out direct));
			Assert.True(direct);
		}

		[Fact]
		public void MissingElementOrFileGivesAnErrorAndNoNewVersion()
		{
			bool direct;
			string noDownload = Write("Application", App.Replace("<DownloadUrl>http://x.example/setup.msi</DownloadUrl>", ""));
			// A missing required element gives only the generic text, not its name.
			Assert.Equal("unknown error", VersionChecker.ReadApplicationVersionInfo(noDownload).ErrorMessage);
			Assert.False(VersionChecker.IsNewApplicationVersionAvailable(noDownload, new Version(1, 0), out direct));

			ApplicationVersionInfo info = VersionChecker.ReadApplicationVersionInfo(Path.Combine(folder, "none.xml"));
			Assert.Contains("none.xml", info.ErrorMessage);
			Assert.Null(info.LatestVersion);
			// The firmware reader fails the same way when ReleaseDate is missing.
			Assert.Equal("unknown error", VersionChecker.ReadFirmwareVersionInfo(Write("Firmware", Fw.Replace("<ReleaseDate>2024-02-01</ReleaseDate>", ""))).ErrorMessage);
		}

		[Fact]
		public void FirmwareIsNewerOnlyAboveTheCurrentVersionWithMissingBuildAsZero()
		{
			bool announce;
			string file = Write("Firmware", Fw);
			Assert.True(VersionChecker.IsNewFirmwareVersionAvailable(file, new Version(3, 1, 5), out announce));
			Assert.True(announce);
			// The file's 3.2 has no build part; the false result shows it is compared as 3.2.0,
			// whereas System.Version alone ranks 3.2 below 3.2.0.
			Assert.False(VersionChecker.IsNewFirmwareVersionAvailable(file, new Version(3, 2, 0), out announce));
		}

		[Fact]
		public void AnnounceFollowsAnnounceToUserAndMinFirmwareForAnnouncement()
		{
			bool announce;
			// AnnounceToUser 0 keeps the update available but clears the announce flag.
			Assert.True(VersionChecker.IsNewFirmwareVersionAvailable(Write("Firmware", Fw + "<AnnounceToUser>0</AnnounceToUser>"), new Version(3, 0), out announce));
			Assert.False(announce);

			string min = Write("Firmware", Fw + "<MinFirmwareForAnnouncement>2.0.1</MinFirmwareForAnnouncement>");
			// 2.0 is below MinFirmwareForAnnouncement 2.0.1, so no announcement; at 2.0.1 itself
			// the next call announces.
			Assert.True(VersionChecker.IsNewFirmwareVersionAvailable(min, new Version(2, 0), out announce));
			Assert.False(announce);
			VersionChecker.IsNewFirmwareVersionAvailable(min, new Version(2, 0, 1), out announce);
			Assert.True(announce);
		}

		[Fact]
		public void HeadsetFirmwareIsOutOfDateOnlyWhenBothListAHigherHeadset()
		{
			FirmwareVersionInfo installed = VersionChecker.ReadFirmwareVersionInfo(Write("Firmware", Fw +
				"<Components><Base version_compare=\"arm\">1.4</Base><Headset>3.1</Headset></Components>"));
			Assert.Null(installed.ErrorMessage);
			FirmwareVersionInfo latest = new FirmwareVersionInfo(new Version(3, 2));
			latest.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.HEADSET, new Version(3, 2));
			// Installed headset 3.1 against latest 3.2 is out of date; the reversed call is up to
			// date.
			Assert.False(installed.IsHeadsetFwUpToDate(latest));
			Assert.True(latest.IsHeadsetFwUpToDate(installed));

			latest.ComponentVersions.Remove(FirmwareVersionInfo.ComponentId.HEADSET);
			latest.ComponentVersions.Add(FirmwareVersionInfo.ComponentId.BASE_ARM, new Version(2, 0));
			// Once the latest lists only a base and no headset, the installed headset counts as up
			// to date.
			Assert.True(installed.IsHeadsetFwUpToDate(latest));
		}
	}
}
