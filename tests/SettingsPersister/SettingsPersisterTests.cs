/*
 * Checks that the settings persister stores values under key paths in an XML file and that a new
 * instance reads them back, with defaults for missing keys. Saving into a folder that does not
 * exist must throw. Each test instance uses its own GUID-named temp folder, which Dispose removes
 * with its contents.
 */
using System;
using System.IO;
using Xunit;

namespace Fenlario.Tests.SettingsPersisterTests
{
	public class SettingsPersisterTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "persister-" + Guid.NewGuid().ToString("N"));

		public SettingsPersisterTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void SavedValuesReadBackByKeyPathFromANewPersister()
		{
			string file = Path.Combine(folder, "settings.xml");
			var persister = new SettingsPersister.SettingsPersister(file);
			// A key that holds a value can hold keys under it too.
			persister.SetValue(new[] { "ui" }, "plain");
			persister.SetValue(new[] { "ui", "width" }, 640);
			persister.SetValue(new[] { "ui", "title" }, "first");
			// The second write replaces the first; the count of <title> below shows the file holds
			// one such element.
			persister.SetValue(new[] { "ui", "title" }, "second");
			persister.Save();

			var reread = new SettingsPersister.SettingsPersister(file);
			Assert.Equal(640, reread.GetValue<int>(new[] { "ui", "width" }));
			Assert.Equal("second", reread.GetValue<string>(new[] { "ui", "title" }));
			// The key is absent, so the given default 7 is returned.
			Assert.Equal(7, reread.GetValue(new[] { "ui", "height" }, 7));
			Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), "<title>").Count);
		}

		[Fact]
		public void SavingIntoAFolderThatDoesNotExistThrows()
		{
			var persister = new SettingsPersister.SettingsPersister(Path.Combine(folder, "missing", "settings.xml"));
			persister.SetValue(new[] { "a" }, true);

			Assert.Throws<DirectoryNotFoundException>(() => persister.Save());
		}
	}
}
