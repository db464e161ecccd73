/*
 * Drives the speakerphone plug-in as the host does, on simulated devices. It checks setting write
 * and read-back, which groups and reset are offered, the password lock, the pairing list,
 * diagnostics and a refused config mode. The constructor writes a device list whose paths carry a
 * per-instance tag and points the environment variable at it. Identifier turns an entry into a HID
 * or child identifier. Create builds a plug-in from that identifier through the MEF-discovered
 * factory and reads its settings. Find, Shown and Value look settings up by name, and Dispose
 * releases every plug-in Create made before restoring the variable and deleting the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using CustomNameFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceSettingType.DeleteListSettingValue;
using SimulatedDevices;
using Xunit;

namespace Fenlario.Tests.GnpStack
{
    /// <summary>
    /// The SPEAK 710 plug-in as the host drives it (MEF factory, plug-in, settings) on simulated
    /// speakerphones: on USB, in power-off mode, older firmware, behind a LINK 370. Each test writes
    /// its own device list with new paths (a simulated device keeps its state per path).
    /// </summary>
    public class Speak710Tests : IDisposable
    {
        /// <summary>
        /// Composed once for the class from the plug-in assembly's exports. Single makes type
        /// initialisation fail unless exactly one factory part is exported.
        /// </summary>
        private static readonly IDeviceFamilyFactoryPart factory =
            new CompositionContainer(new AssemblyCatalog(typeof(SPEAK710.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

        /// <summary>
        /// Shared by every plug-in. Tests choose entries by name, and choosing the first name makes
        /// its Id the softphone in focus.
        /// </summary>
        private static readonly List<SoftphoneInfo> softphones = new List<SoftphoneInfo>
        {
            new SoftphoneInfo { Id = Guid.Parse("11111111-2222-3333-4444-555555555555"), Name = "Lync", IsLyncSoftphone = true },
            new SoftphoneInfo { Id = Guid.Parse("66666666-7777-8888-9999-000000000000"), Name = "Jabber" },
        };

        /// <summary>
        /// Kept so that Dispose can restore the variable.
        /// </summary>
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);
        private readonly string file = System.IO.Path.GetTempFileName();
        /// <summary>
        /// Eight hex digits of a new GUID. xUnit makes a new instance for each test, so each test's
        /// paths are new and no simulated state carries over from another test.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();

        public Speak710Tests()
        {
            // Columns follow the order Identifier reads them: path, vendor id, product id, usage
            // pages, name, firmware, serial and an optional parent path. Only "usb" has two usage
            // pages, and "child" sits behind "dongle".
            File.WriteAllLines(file, new[]
            {
                Path("usb") + " | 0B0E | 2475 | FF00,0B | SPEAK 710 | 1.28.0 | 70B3D5C4E1F2",
                Path("poweroff") + " | 0B0E | 2477 | FF00 | SPEAK 710 | 1.28.0 | 2477A1B2C3D4E5",
                Path("old") + " | 0B0E | 247C | FF00 | Elderix S720 | 1.27.0 | 247CF1E2D3C4B5",
                Path("dongle") + " | 0B0E | 245D | FF00 | LINK 370 | 1.30.0 | 245D11223344",
                Path("child") + " | 0B0E | 2475 | FF00 | SPEAK 710 | 1.28.0 | 70B3D5C4E1F3 | " + Path("dongle"),
            });
            // Set after the file is written, because each Load reads the list from that file.
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, file);
            // Register throws for a scheme that is already known, so the registration happens only
            // when the scheme is missing.
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }

            // The plug-in saves its PC settings there and creates no folder.
            Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct"));
        }

        public void Dispose()
        {
            // The plug-ins are disposed first, while the list they were built from still exists.
            plugins.ForEach(p => p.Dispose());
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            File.Delete(file);
        }

        private string Path(string name)
        {
            // The tag keeps these paths apart from every other instance's; tag "1a2b3c4d" gives
            // \\?\hid#speak710_1a2b3c4d#usb.
            return @"\\?\hid#speak710_" + tag + "#" + name;
        }

        /// <summary>The identifier a host builds: HID with its collections, or a child of its base.</summary>
        private DeviceIdentifier Identifier(string name)
        {
            // Single throws if the name is not in the list or appears twice.
            var device = SimulatedDeviceList.Load().Single(d => d.Path == Path(name));
            // An entry with a parent path is described as a child of that parent, not as a HID
            // device of its own.
            if (device.ParentPath != null)
            {
                var parent = SimulatedDeviceList.Load().Single(d => d.Path == device.ParentPath);
                var child = new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx
                {
                    ChildDeviceMajorType = 8, ChildDeviceSubType = 3, ParentDeviceName = parent.Name, ParentDeviceVendorId = parent.VendorId,
                    ParentDeviceProductId = parent.ProductId, ParentDeviceSerialNumber = parent.SerialNumber, ParentDeviceFirmwareVersion = new Version(parent.FirmwareVersion)
                };
                // The parent's single collection uses its plain path and usage page 0xFF00, not
                // TopLevelCollectionPath.
                child.ParentDeviceTopLevelCollections.Add(new ChildDeviceIdentifierEx.TopLevelCollection { VendorId = parent.VendorId, ProductId = parent.ProductId, DevicePath = parent.Path, MainUsagePage = 0xFF00 });
                return child;
            }

            // A top-level entry becomes a HID identifier with one collection per usage page, so
            // "usb" gets two collections and the others one.
            var id = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
            {
                VendorId = device.VendorId, ProductId = device.ProductId, ProductName = device.Name, DevicePath = device.Path,
                FirmwareVersion = new Version(device.FirmwareVersion), SerialNumber = device.SerialNumber
            };
            foreach (var page in device.UsagePages)
            {
                id.TopLevelCollections.Add(new UsbHidDeviceIdentifierEx.TopLevelCollection { VendorId = device.VendorId, ProductId = device.ProductId, DevicePath = device.TopLevelCollectionPath(page), MainUsagePage = page });
            }

            return id;
        }

        private IDevicePlugin Create(string name)
        {
            var id = Identifier(name);
            // Fails the test at once if the factory would not accept the identifier.
            Assert.True(factory.CanCreateInstance(id));
            var plugin = factory.CreateInstance(id);
            // Recorded before any later step can throw, so Dispose releases the plug-in even when
            // set-up fails.
            plugins.Add(plugin);
            plugin.AvailableSoftphones = softphones;
            // An empty list passes in no parameter ids as protected.
            plugin.ProtectedParameterIds = new List<int>();
            // Reads the device's values into Settings; Find and every assertion depend on this
            // having run.
            plugin.UpdateSettingsFromDevice();
            return plugin;
        }

        private static Setting Find(IDevicePlugin plugin, string name)
        {
            // Single throws unless exactly one setting across all groups has the name; Shown is
            // the check for settings that may be absent.
            return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
        }

        private static bool Shown(IDevicePlugin plugin, string name)
        {
            return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Any(s => s.Name == name);
        }

        private static T Value<T>(IDevicePlugin plugin, string name)
        {
            // The cast throws InvalidCastException if the setting's value is of another type.
            return (T)Find(plugin, name).Value;
        }

        [Fact]
        public void SettingsAppliedThroughThePluginAreReadBackByANewPlugin()
        {
            var plugin = Create("usb");
            // The serial comes straight from the list entry.
            Assert.Equal("70B3D5C4E1F2", plugin.SerialNumber);
            Assert.Equal("SPEAK 710", plugin.AudioName);
            Assert.Equal(100, ((BatteryStatusFeatureInterface.IBatteryStatusFeature)plugin).BatteryStatus.PercentageLevel);
            // The groups must appear in exactly this order.
            Assert.Equal(new[] { "Speakerphone", "Softphone (PC)", "Button Configuration", "Product Information" }, plugin.Settings.SettingsGroups.Select(g => g.Name));
            // Disabled at first; setting the smart button to "Speed dial" enables it below.
            Assert.False(Find(plugin, "Speed dial number").Enabled);

            // Inverting the current value makes the write a real change whatever the device's
            // default.
            var voice = !Value<BoolSettingValue>(plugin, "Voice guidance").Value;
            plugin.SetSetting(Find(plugin, "Voice guidance").Id, new BoolSettingValue(voice));
            plugin.SetSetting(Find(plugin, "Bluetooth name").Id, new TextSettingValue("Meeting room", 1, 30, null, null));
            // The value carries the option list and the chosen entry.
            plugin.SetSetting(Find(plugin, "Smart button").Id, new ListSettingValue(new List<string> { "Voice assistant", "Speed dial" }, "Speed dial"));
            Assert.True(Find(plugin, "Speed dial number").Enabled);
            plugin.SetSetting(Find(plugin, "Speed dial number").Id, new TextSettingValue("+4512345678", 0, 20, null, null));
            plugin.SetSetting(Find(plugin, "Softphone integration (USB)").Id, new BoolSettingValue(false));
            // Chooses the first softphone by name; the read-back below expects its Id as
            // SoftphoneInFocus.
            plugin.SetSetting(Find(plugin, "Preferred softphone").Id, new ListSettingValue(softphones.Select(s => s.Name).ToList(), "Lync"));
            Assert.True(plugin.HasUnsavedChanges());
            // Writes the pending changes to the device; HasUnsavedChanges must be false
            // afterwards.
            plugin.ApplySettings();
            Assert.False(plugin.HasUnsavedChanges());
            Assert.Equal("Meeting room", ((ICustomNameFeature)plugin).CustomName);

            // A new plug-in on the same path reads everything back from the simulated device,
            // which keeps its state per path, so each assertion proves that a write happened.
            var again = Create("usb");
            Assert.Equal(voice, Value<BoolSettingValue>(again, "Voice guidance").Value);
            Assert.Equal("Meeting room", Value<TextSettingValue>(again, "Bluetooth name").Value);
            Assert.Equal("Speed dial", Value<ListSettingValue>(again, "Smart button").Value);
            Assert.Equal("+4512345678", Value<TextSettingValue>(again, "Speed dial number").Value);
            Assert.False(Value<BoolSettingValue>(again, "Softphone integration (USB)").Value);
            // With USB integration off, the preferred softphone is disabled but keeps its value.
            Assert.False(Find(again, "Preferred softphone").Enabled);
            Assert.Equal("Lync", Value<ListSettingValue>(again, "Preferred softphone").Value);
            Assert.Equal(softphones[0].Id, again.SoftphoneInFocus);
        }

        [Fact]
        public void ResetAndTheSoftphoneGroupAreOfferedOnlyOverUsbOutOfPowerOffModeAndResetOnlyWithoutAPassword()
        {
            // One plug-in per kind of entry: USB, the power-off entry (product 2477), the child
            // behind the dongle, and firmware 1.27.0.
            var usb = Create("usb");
            var powerOff = Create("poweroff");
            var child = Create("child");
            var old = Create("old");
            // Of the plug-ins checked, only the USB one offers reset.
            Assert.True(usb.SupportsResetSettingsToDefaultValues);
            Assert.False(powerOff.SupportsResetSettingsToDefaultValues);
            Assert.False(child.SupportsResetSettingsToDefaultValues);
            Assert.DoesNotContain(powerOff.Settings.SettingsGroups, g => g.Name == "Softphone (PC)");
            Assert.DoesNotContain(child.Settings.SettingsGroups, g => g.Name == "Softphone (PC)");
            // The child's serial comes from its own entry, not from its parent's.
            Assert.Equal("70B3D5C4E1F3", child.SerialNumber);
            // Softphone integration needs firmware 1.28.0; the preferred softphone is shown without it.
            Assert.False(Shown(old, "Softphone integration (USB)"));
            Assert.True(Shown(old, "Preferred softphone"));
            // ProductName comes from the list entry's name.
            Assert.Equal("Elderix S720", old.ProductName);

            // A changed setting is put back by the reset.
            usb.SetSetting(Find(usb, "Voice guidance").Id, new BoolSettingValue(false));
            usb.ApplySettings();
            // UpdateSettingsFromDevice follows the reset, so the assertion reads the device's
            // values.
            usb.ResetSettingsToDefaultValues();
            usb.UpdateSettingsFromDevice();
            // True after the reset although false was applied, so the device's default is true.
            Assert.True(Value<BoolSettingValue>(usb, "Voice guidance").Value);

            // A password (set on the device) locks the password-protected settings and withdraws the reset, until cleared.
            UsbHidDevice.UsbHidDevice.SimulateEvent(Path("usb"), 0x13, new byte[] { 0x01, 1, 2, 3, 4 });
            // A new plug-in is created so that the lock is read from the device during set-up.
            var locked = Create("usb");
            Assert.False(locked.SupportsResetSettingsToDefaultValues);
            Assert.True(Find(locked, "Voice guidance").IsProtected);
            Assert.True(Find(locked, "Smart button").IsProtected);
            // The name setting stays unprotected, so only some settings are locked.
            Assert.False(Find(locked, "Bluetooth name").IsProtected);
            // After clearing, a fresh plug-in offers reset again.
            locked.ResetDevicePassword();
            Assert.True(Create("usb").SupportsResetSettingsToDefaultValues);
        }

        [Fact]
        public void ThePairingListIsShownUnderTheSharedUseRuleAndDeletesARecord()
        {
            var plugin = Create("poweroff");
            // The power-off entry starts with one pairing record in its simulated state.
            Assert.Equal(new[] { "LINK 370" }, Value<DeleteListSettingValue>(plugin, "Pairing list").Values);

            // The second argument names the record to delete from the listed values.
            plugin.SetSetting(Find(plugin, "Pairing list").Id, new DeleteListSettingValue(new List<string> { "LINK 370" }, "LINK 370"));
            plugin.ApplySettings();
            // Read back from the same plug-in after applying, the list is empty.
            Assert.Empty(Value<DeleteListSettingValue>(plugin, "Pairing list").Values);

            // Shared use turned on: still shown while unwritten, hidden once written.
            plugin.SetSetting(Find(plugin, "Shared use").Id, new BoolSettingValue(true));
            // The plug-in keeps showing the list until the change is applied.
            Assert.True(Shown(plugin, "Pairing list"));
            plugin.ApplySettings();
            Assert.False(Shown(plugin, "Pairing list"));
            // A fresh plug-in hides the list too, so the shared-use value was written to the
            // device.
            Assert.False(Shown(Create("poweroff"), "Pairing list"));
        }

        [Fact]
        public void TheDiagnosticsKeepBytesAbove0x7F()
        {
            var diagnostics = (DiagnosticsDataFeatureInterface.IDiagnosticsDataFeature)Create("usb");
            // The payload is 21 bytes: 0x10, 0x81 and 19 zeros. 0x81 is 129 unsigned but -127 as a
            // signed byte, so the expected text proves the byte is read as unsigned.
            UsbHidDevice.UsbHidDevice.SimulateEvent(Path("usb"), 0x13, new byte[] { 0x10, 0x81 }.Concat(new byte[19]).ToArray());
            // The text appears asynchronously after the event, so the test polls up to the
            // helper's 5 second limit.
            SimulatedLink370.WaitFor(() => diagnostics.DiagnosticsData.Contains("Total error codes:129"));
        }

        [Fact]
        public void ARefusedConfigModeKeepsConfigSettingsButOthersAreWritten()
        {
            var plugin = Create("usb");
            // A call on the line: the device refuses config mode.
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(Path("usb"), 0xFF30, 0x97, true);
            plugin.SetSetting(Find(plugin, "Softphone integration (USB)").Id, new BoolSettingValue(false));
            plugin.SetSetting(Find(plugin, "Voice guidance").Id, new BoolSettingValue(false));
            // xUnit's Assert.Throws passes only for exactly Exception, not for a derived type.
            Assert.Throws<Exception>(() => plugin.ApplySettings());

            var again = Create("usb");
            // Still true, so the refused config mode left the softphone setting unwritten.
            Assert.True(Value<BoolSettingValue>(again, "Softphone integration (USB)").Value);
            // False, so the failure did not stop the other setting from being written.
            Assert.False(Value<BoolSettingValue>(again, "Voice guidance").Value);
            // Releases the simulated input so that the path's state no longer shows a call.
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(Path("usb"), 0xFF30, 0x97, false);
        }
    }
}
