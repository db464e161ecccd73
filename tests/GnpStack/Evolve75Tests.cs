/*
 * Tests a headset plug-in family against a simulated device list written by a class fixture. The
 * list holds headsets on USB with different product ids and firmware, one behind a dongle, and
 * several that exist so a single test can change them. Identifier builds the identifier a host
 * would pass, Create runs it through the family factory and primes the plug-in, and Group lists
 * the settings of a named group. Each test creates plug-ins by tag and then changes settings or
 * injects device events with UsbHidDevice.SimulateEvent. It checks the result through Find and
 * WaitFor, imported from SimulatedLink370.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using SimulatedDevices;
using Xunit;
using static Fenlario.Tests.GnpStack.SimulatedLink370;

namespace Fenlario.Tests.GnpStack
{
    /// <summary>
    /// The EVOLVE 75 tests' own simulated device list (states are kept per path, so one device per
    /// test): headsets on USB, one in power-off mode, one behind a LINK 370 dongle.
    /// </summary>
    public class SimulatedEvolve75 : IDisposable
    {
        /// <summary>
        /// Temp file holding the list for the lifetime of the test class.
        /// </summary>
        private readonly string file = System.IO.Path.GetTempFileName();
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);

        public SimulatedEvolve75()
        {
            // Fields are path, vendor id, product id, usage page, name, firmware and serial. The
            // sr0 and sr1 entries differ only by firmware, and the last entry's extra field makes
            // it a child of the dongle.
            File.WriteAllLines(file, new[]
            {
                Path("settings") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | EV75SETTINGS",
                Path("sr0") + " | 0B0E | 2465 | FF00 | EVOLVE 75 | 1.23.0 | EV75SR0000AA",
                Path("sr1") + " | 0B0E | 2465 | FF00 | EVOLVE 75 | 1.24.0 | EV75SR1000AA",
                Path("usb") + " | 0B0E | 2466 | FF00 | EVOLVE 75 | 1.28.0 | EV75USB000AA",
                Path("poweroff") + " | 0B0E | 2467 | FF00 | EVOLVE 75 | 1.28.0 | EV75OFF000AA",
                Path("phones") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | EV75PHONESAA",
                Path("audio") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | EV75AUDIO0AA",
                Path("phones2") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | EV75PHONE2AA",
                Path("panic") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | EV75PANIC0AA",
                Dongle + " | 0B0E | 245D | FF00 | LINK 370 | 1.30.0 | 245DE7500001",
                Path("child") + " | 0B0E | 097A | FF00 | EVOLVE 75 | 1.28.0 | 50C2ED750001 | " + Dongle,
            });
            // Set once for the class; Dispose restores the previous value.
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, file);
        }

        public const string Dongle = @"\\?\hid#vid_0b0e&pid_245d#ev75";

        /// <summary>
        /// Every tag shares one prefix, so Path("usb") is the prefix followed by "usb". Tests and
        /// identifiers use it to address one entry.
        /// </summary>
        public static string Path(string tag)
        {
            return @"\\?\hid#vid_0b0e&pid_097a#ev75" + tag;
        }

        /// <summary>The identifier a host builds: a headset on USB, or one behind the dongle.</summary>
        public static DeviceIdentifier Identifier(string tag)
        {
            // Single throws unless exactly one entry has the tag's path.
            var devices = SimulatedDeviceList.Load();
            var device = devices.Single(d => d.Path == Path(tag));
            // An entry with no parent path matches nothing here and falls through to the USB
            // identifier.
            var parent = devices.SingleOrDefault(d => d.Path == device.ParentPath);
            if (parent != null)
            {
                // The child identifier describes the headset by name and serial and carries the
                // dongle's identity. The firmware string, such as "1.30.0", is parsed into a
                // Version.
                var child = new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx
                {
                    ChildDeviceName = device.Name, ChildDeviceSerialNumber = device.SerialNumber, ChildDeviceMajorType = 1, ChildDeviceSubType = 61,
                    ParentDeviceName = parent.Name, ParentDeviceVendorId = parent.VendorId, ParentDeviceProductId = parent.ProductId,
                    ParentDeviceSerialNumber = parent.SerialNumber, ParentDeviceUsbDevicePath = parent.Path, ParentDeviceInstanceId = "USB\\dongle",
                    ParentDeviceFirmwareVersion = new Version(parent.FirmwareVersion)
                };
                // The parent's one top-level collection is added so the plug-in can reach the
                // dongle's path.
                child.ParentDeviceTopLevelCollections.Add(new ChildDeviceIdentifierEx.TopLevelCollection
                {
                    VendorId = parent.VendorId, ProductId = parent.ProductId, DevicePath = parent.Path, MainUsagePage = parent.MainUsagePage
                });
                return child;
            }

            // The instance id is "USB\" followed by the tag, so each entry gets a distinct one.
            var id = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
            {
                VendorId = device.VendorId, ProductId = device.ProductId, ProductName = device.Name, DevicePath = device.Path,
                FirmwareVersion = new Version(device.FirmwareVersion), SerialNumber = device.SerialNumber, DeviceInstanceId = "USB\\" + tag
            };
            id.TopLevelCollections.Add(new UsbHidDeviceIdentifierEx.TopLevelCollection
            {
                VendorId = device.VendorId, ProductId = device.ProductId, DevicePath = device.Path, MainUsagePage = device.MainUsagePage
            });
            return id;
        }

        /// <summary>The host's path: the factory accepts the identifier and creates the plug-in, which reads its settings.</summary>
        public static IDevicePlugin Create(string tag)
        {
            // CanCreateInstance is asserted first, so an identifier the family rejects fails the
            // test here rather than in CreateInstance.
            var factory = new EVOLVE75_Part.FamilyFactory();
            Assert.True(factory.CanCreateInstance(Identifier(tag)));
            var plugin = factory.CreateInstance(Identifier(tag));
            // The softphone list and protected ids are assigned before UpdateSettingsFromDevice so
            // the settings built from the device can draw on them.
            plugin.AvailableSoftphones = new List<SoftphoneInfo>
            {
                new SoftphoneInfo { Id = Guid.Parse("11111111-2222-3333-4444-555555555555"), Name = "Lync", IsLyncSoftphone = true },
                new SoftphoneInfo { Id = Guid.Parse("66666666-7777-8888-9999-000000000000"), Name = "Jabber" },
            };
            plugin.ProtectedParameterIds = new List<int>();
            // Tests assume settings are already read from the device when Create returns.
            plugin.UpdateSettingsFromDevice();
            return plugin;
        }

        public static string[] Group(IDevicePlugin plugin, string name)
        {
            // Joins the settings of every group with that name, in order; an unknown name gives an
            // empty array.
            return plugin.Settings.SettingsGroups.Where(g => g.Name == name).SelectMany(g => g.Settings).Select(s => s.Name).ToArray();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            File.Delete(file);
        }
    }

    [Collection("GnpStack")]
    public class Evolve75Tests : IClassFixture<SimulatedEvolve75>
    {
        [Fact]
        public void SettingsAppliedThroughThePluginAreReadBackByANewPlugin()
        {
            // The settings are applied through one plug-in and read by a second on the same path,
            // so they must persist in the simulated device.
            using (var plugin = SimulatedEvolve75.Create("settings"))
            {
                Assert.Equal("EV75SETTINGS", plugin.SerialNumber);
                Assert.Equal("EVOLVE 75", plugin.AudioName);
                Assert.Equal("EVOLVE 75", ((CustomNameFeatureInterface.ICustomNameFeature)plugin).CustomName);
                Assert.Equal("Normal", ((ListSettingValue)Find(plugin, "Tone setting").Value).Value);

                // The value carries the full option list plus the chosen option.
                plugin.SetSetting(Find(plugin, "Tone setting").Id, new ListSettingValue(new List<string> { "Normal", "Bass", "Treble" }, "Treble"));
                plugin.SetSetting(Find(plugin, "Busylight").Id, new BoolSettingValue(false));
                plugin.SetSetting(Find(plugin, "Bluetooth name").Id, new TextSettingValue("Desk headset", 1, 25, "", ""));
                plugin.SetSetting(Find(plugin, "Ringtone in headset").Id, new BoolSettingValue(true));
                // Needs config mode on the device.
                plugin.SetSetting(Find(plugin, "Softphone integration (USB)").Id, new BoolSettingValue(false));
                // SetSetting only stages a change; ApplySettings writes it and clears
                // HasUnsavedChanges.
                Assert.True(plugin.HasUnsavedChanges());
                plugin.ApplySettings();
                Assert.False(plugin.HasUnsavedChanges());
                // After apply, the custom name follows the new Bluetooth name.
                Assert.Equal("Desk headset", ((CustomNameFeatureInterface.ICustomNameFeature)plugin).CustomName);
            }

            using (var plugin = SimulatedEvolve75.Create("settings"))
            {
                Assert.Equal("Treble", ((ListSettingValue)Find(plugin, "Tone setting").Value).Value);
                Assert.False(((BoolSettingValue)Find(plugin, "Busylight").Value).Value);
                Assert.Equal("Desk headset", ((TextSettingValue)Find(plugin, "Bluetooth name").Value).Value);
                Assert.True(((BoolSettingValue)Find(plugin, "Ringtone in headset").Value).Value);
                Assert.False(((BoolSettingValue)Find(plugin, "Softphone integration (USB)").Value).Value);
                // Without softphone integration its dependants are disabled.
                Assert.False(Find(plugin, "Preferred softphone").Enabled);
                Assert.False(Find(plugin, "Ringtone in headset").Enabled);
            }
        }

        [Fact]
        public void AudioProtectionSideToneAndBluetoothNameNeedFirmware1_24()
        {
            // Settings expected only from firmware 1.24.0, which sr1 has and sr0 (1.23.0) does
            // not.
            string[] sr1Only = { "Audio protection (SafeTone)", "Side tone", "Bluetooth name" };
            using (var plugin = SimulatedEvolve75.Create("sr0"))
            {
                Assert.Empty(SimulatedEvolve75.Group(plugin, "Headset").Intersect(sr1Only));
                // Six settings on sr0; sr1 shows the same six plus the three above, nine in the
                // order asserted next.
                Assert.Equal(6, SimulatedEvolve75.Group(plugin, "Headset").Length);
            }

            using (var plugin = SimulatedEvolve75.Create("sr1"))
            {
                Assert.Equal(new[] { "Tone setting", "Voice guidance", "Audio protection (SafeTone)", "Mute reminder tone", "Side tone", "Busylight",
                    "Auto reject call", "Button sounds", "Bluetooth name" }, SimulatedEvolve75.Group(plugin, "Headset"));
            }
        }

        [Fact]
        public void TheSoftphoneGroupIsWholeOnlyOverUsbAndNotInPowerOffMode()
        {
            string[] usbOnly = { "Softphone integration (USB)", "Preferred softphone", "Ringtone in headset" };
            using (var plugin = SimulatedEvolve75.Create("usb"))
            {
                // Over USB the group holds all four entries; the headsets in power-off mode and
                // behind the dongle keep only USB audio.
                Assert.Equal(new[] { "USB audio" }.Concat(usbOnly), SimulatedEvolve75.Group(plugin, "Softphone (PC)"));
                Assert.Equal("Yes", ((StaticTextSettingValue)Find(plugin, "Certified for Skype for Business (USB)").Value).Text);
                Assert.True(plugin.SupportsResetSettingsToDefaultValues);
            }

            foreach (var tag in new[] { "poweroff", "child" })
            {
                using (var plugin = SimulatedEvolve75.Create(tag))
                {
                    Assert.Equal(new[] { "USB audio" }, SimulatedEvolve75.Group(plugin, "Softphone (PC)"));
                    // Those two headsets also show only two product information entries and report
                    // no audio name.
                    Assert.Equal(new[] { "Firmware version", "Part number" }, SimulatedEvolve75.Group(plugin, "Product Information"));
                    Assert.False(plugin.HasAudioName);
                }
            }
        }

        [Fact]
        public void TheSecondPairedPhoneIsShownOnlyWhileItHasAName()
        {
            using (var plugin = SimulatedEvolve75.Create("phones"))
            {
                Assert.Equal(new[] { "Connected mobile phone" }, SimulatedEvolve75.Group(plugin, "Mobile Phone"));

                // Two phone events with names fill a second slot; the group then grows to two
                // entries.
                PhoneEvent("phones", 3, "Anna");
                PhoneEvent("phones", 5, "Work phone");
                WaitFor(() => SimulatedEvolve75.Group(plugin, "Mobile Phone").Length == 2);
                Assert.Equal("Anna", ((StaticTextSettingValue)Find(plugin, "Connected mobile phone").Value).Text);
                Assert.Equal("Work phone", ((StaticTextSettingValue)Find(plugin, "Connected mobile phone 2").Value).Text);

                // The first phone goes: the second moves up and its slot is hidden again.
                PhoneEvent("phones", 3, "");
                WaitFor(() => SimulatedEvolve75.Group(plugin, "Mobile Phone").Length == 1);
                Assert.Equal("Work phone", ((StaticTextSettingValue)Find(plugin, "Connected mobile phone").Value).Text);
            }
        }

        [Fact]
        public void APhoneOnTheSecondSlotsIndexIsShownInTheFirstSlotWhileItIsEmpty()
        {
            using (var plugin = SimulatedEvolve75.Create("phones2"))
            {
                // Uses its own tag so the phone events of the other test cannot affect it.
                PhoneEvent("phones2", 1, "Anna");
                WaitFor(() => ((StaticTextSettingValue)Find(plugin, "Connected mobile phone").Value).Text == "Anna");
            }
        }

        [Fact]
        public void ThePanicLogKeepsBytesAbove0x7F()
        {
            using (var plugin = SimulatedEvolve75.Create("panic"))
            {
                // Sends command 0x13 with 21 data bytes: 0x10, 0x81, then 19 zeros. 0x81 is 129,
                // so the asserted text shows the byte was read as unsigned.
                UsbHidDevice.UsbHidDevice.SimulateEvent(SimulatedEvolve75.Path("panic"), 0x13, new byte[] { 0x10, 0x81 }.Concat(new byte[19]).ToArray());
                var diagnostics = (DiagnosticsDataFeatureInterface.IDiagnosticsDataFeature)plugin;
                WaitFor(() => diagnostics.DiagnosticsData.Contains("Total error codes:129"));
                Assert.Contains("0:0x00000081", diagnostics.DiagnosticsData);
            }
        }

        [Fact]
        public void TheAudioNameIsKeptOnlyWhileUsbAudioIsOn()
        {
            // On its own tag because it changes USB audio, which decides whether an audio name
            // exists.
            using (var plugin = SimulatedEvolve75.Create("audio"))
            {
                Assert.True(plugin.HasAudioName);
                plugin.SetSetting(Find(plugin, "USB audio").Id, new BoolSettingValue(false));
                // Each apply is followed by a fresh read from the device before HasAudioName and
                // AudioName are checked.
                plugin.ApplySettings();
                plugin.UpdateSettingsFromDevice();
                Assert.False(plugin.HasAudioName);
                // With USB audio off the name is an empty string, not null.
                Assert.Equal(string.Empty, plugin.AudioName);

                plugin.SetSetting(Find(plugin, "USB audio").Id, new BoolSettingValue(true));
                plugin.ApplySettings();
                plugin.UpdateSettingsFromDevice();
                Assert.Equal("EVOLVE 75", plugin.AudioName);
            }
        }

        private static void PhoneEvent(string tag, byte index, string name)
        {
            // Sends command 0x02 with 0x1C, the slot index, the UTF-8 byte length and the name.
            // "Work phone" at index 5 is {0x1C, 5, 10, ...}, and an empty name sends length 0 with
            // no name bytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(name);
            UsbHidDevice.UsbHidDevice.SimulateEvent(SimulatedEvolve75.Path(tag), 0x02,
                new byte[] { 0x1C, index, (byte)bytes.Length }.Concat(bytes).ToArray());
        }
    }
}
