/*
 * Writes a temporary device list and points the simulated-device environment variable at it. The
 * list holds four dongle entries, with headset entries naming their parent by path. Static helpers
 * turn an entry into the identifier a host would build, create the dongle plug-in with two
 * softphones and settings already read, find a setting by name, and poll for a condition. Dispose
 * restores the variable and deletes the file. The collection definition makes one instance serve
 * every test class in the collection, with no parallel runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using SimulatedDevices;
using Xunit;

namespace Fenlario.Tests.GnpStack
{
    /// <summary>
    /// The tests' own simulated device list: one LINK 370 dongle per test (states are kept per path),
    /// headsets behind some, one headset behind none. The list is chosen through a process-wide
    /// environment variable, so these tests run apart from the others.
    /// </summary>
    public class SimulatedLink370 : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file under a unique name, which the constructor then
        /// overwrites.
        /// </summary>
        private readonly string file = System.IO.Path.GetTempFileName();
        /// <summary>
        /// Read at construction so that Dispose can put the variable back, which removes it again
        /// when it was unset (null).
        /// </summary>
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);

        public SimulatedLink370()
        {
            var lines = new List<string>();
            foreach (var tag in new[] { "settings", "busy", "pairing", "search" })
            {
                // The serial ends in the tag's length as four hex digits: "settings" gives
                // 245D00000008 and "busy" 245D00000004, so every dongle's serial differs.
                // "FF00,0B" gives each dongle two top-level collections in Identifier.
                lines.Add(Path(tag) + " | 0B0E | 245D | FF00,0B | LINK 370 | 1.30.0 | 245D0000" + tag.Length.ToString("X4"));
            }

            // The trailing column is the parent's path, which places this headset behind the
            // "pairing" dongle.
            lines.Add(@"\\?\hid#vid_0b0e&pid_097a#p | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | 50C2ED000001 | " + Path("pairing"));
            lines.Add(@"\\?\hid#vid_0b0e&pid_2475#p | 0B0E | 2475 | FF00 | SPEAK 710 | 1.28.0 | 70B3D5000001 | " + Path("pairing"));
            lines.Add(@"\\?\hid#vid_0b0e&pid_097a#s | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | 50C2ED000002 | " + Path("search"));
            lines.Add(@"\\?\hid#vid_0b0e&pid_2475#u | 0B0E | 2475 | FF00 | SPEAK 710 | 1.28.0 | 70B3D5000002");
            File.WriteAllLines(file, lines);
            // The variable is process-wide, so any code loading the list sees this file until
            // Dispose.
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, file);

            // UriParser.Register throws for a scheme that is already known, hence the check.
            // Registering a generic parser lets Uri parse pack-scheme strings in this process, and
            // -1 gives the scheme no default port.
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }

            // The plug-in saves its PC settings there and creates no folder.
            Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct"));
        }

        /// <summary>
        /// Every dongle path shares this prefix and ends in its tag, so each tag maps to exactly
        /// one entry.
        /// </summary>
        public static string Path(string tag)
        {
            return @"\\?\hid#vid_0b0e&pid_245d#" + tag;
        }

        /// <summary>The identifier a host builds for an attached dongle: one top-level collection per usage page.</summary>
        public static UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx Identifier(string tag)
        {
            // Re-reads the list file on each call; Single throws when the tag has no entry or more
            // than one.
            var device = SimulatedDeviceList.Load().Single(d => d.Path == Path(tag));
            // DeviceInstanceId is formed from the tag, for example "USB\busy".
            var id = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
            {
                VendorId = device.VendorId, ProductId = device.ProductId, ProductName = device.Name, DevicePath = device.Path,
                FirmwareVersion = new Version(device.FirmwareVersion), SerialNumber = device.SerialNumber, DeviceInstanceId = "USB\\" + tag
            };
            // One collection is added per usage page, each at the path TopLevelCollectionPath
            // gives for that page.
            foreach (var page in device.UsagePages)
            {
                id.TopLevelCollections.Add(new UsbHidDeviceIdentifierEx.TopLevelCollection
                {
                    VendorId = device.VendorId, ProductId = device.ProductId, DevicePath = device.TopLevelCollectionPath(page), MainUsagePage = page
                });
            }

            return id;
        }

        public static IDevicePlugin Create(string tag)
        {
            var plugin = new LINK370.FamilyFactory().CreateInstance(Identifier(tag));
            plugin.AvailableSoftphones = new List<SoftphoneInfo>
            {
                new SoftphoneInfo { Id = Guid.Parse("11111111-2222-3333-4444-555555555555"), Name = "Lync", IsLyncSoftphone = true },
                new SoftphoneInfo { Id = Guid.Parse("66666666-7777-8888-9999-000000000000"), Name = "Jabber" },
            };
            // Settings are read from the simulated device before returning, so callers can look
            // them up at once.
            plugin.UpdateSettingsFromDevice();
            return plugin;
        }

        public static Setting Find(IDevicePlugin plugin, string name)
        {
            // Single throws unless exactly one setting across all groups has that name.
            return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
        }

        /// <summary>
        /// Polls every 20 ms. The condition is checked first, so one that already holds returns at
        /// once. The test fails with "timed out waiting" on the first false check after 5 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The variable is restored before the file it pointed at is deleted.
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            File.Delete(file);
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other, which the
    /// process-wide variable needs. ICollectionFixture creates one SimulatedLink370 before the
    /// collection's first test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("GnpStack", DisableParallelization = true)]
    public class GnpStackCollection : ICollectionFixture<SimulatedLink370>
    {
    }
}
