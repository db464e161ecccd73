/*
 * Checks the LINK 370 plug-in against simulated dongles, one per test, picked by name through the
 * imported Create, Identifier, Path, Find and WaitFor helpers. Settings are changed on one plug-in
 * and read back by a second one created on the same device. A simulated call makes the device
 * refuse config mode, so some writes are kept back. The pairing list is checked through delete,
 * disconnect and clear, and a scanner is also built directly over a one-record protocol double. A
 * classic search is then run, and a found headset is paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BluetoothLowEnergyDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface.Types;
using DevicePluginInterface.Settings;
using Xunit;
using static Fenlario.Tests.GnpStack.SimulatedLink370;

namespace Fenlario.Tests.GnpStack
{
    [Collection("GnpStack")]
    public class Link370Tests
    {
        [Fact]
        public void SettingsAppliedThroughThePluginAreReadBackByANewPlugin()
        {
            var factory = new LINK370.FamilyFactory();
            // The factory must accept the identifier before any plug-in is made from it.
            Assert.True(factory.CanCreateInstance(Identifier("settings")));
            // Declared outside the using blocks so the second plug-in can be checked against what
            // the first one chose.
            bool ringtone;
            string softphone;
            using (var plugin = Create("settings"))
            {
                Assert.Equal("245D00000008", plugin.SerialNumber);
                Assert.Equal(new Version(1, 30, 0), plugin.FirmwareVersion);
                Assert.Equal("LINK 370", plugin.AudioName);
                Assert.NotNull(plugin.FullSizeImageUri);

                var range = Find(plugin, "Wireless range");
                Assert.Equal("Normal", ((ListSettingValue)range.Value).Value);
                // "Very low" differs from the "Normal" just asserted, so the read-back proves a
                // write happened.
                plugin.SetSetting(range.Id, new ListSettingValue(new List<string> { "Very low", "Low", "Normal" }, "Very low"));
                var ringer = Find(plugin, "Ringtone in headset (Bluetooth)");
                // Flipping whatever the current value is makes the test independent of the
                // device's starting ringtone state.
                ringtone = !((BoolSettingValue)ringer.Value).Value;
                plugin.SetSetting(ringer.Id, new BoolSettingValue(ringtone));
                var preferred = (ListSettingValue)Find(plugin, "Preferred softphone").Value;
                // First throws if every listed value equals the current one, so the device must
                // offer at least two softphones.
                softphone = preferred.Values.First(v => v != preferred.Value);
                plugin.SetSetting(Find(plugin, "Preferred softphone").Id, new ListSettingValue(preferred.Values.ToList(), softphone));

                // SetSetting only stages changes; they count as unsaved until ApplySettings.
                Assert.True(plugin.HasUnsavedChanges());
                plugin.ApplySettings();
                Assert.False(plugin.HasUnsavedChanges());
            }

            using (var plugin = Create("settings"))
            {
                Assert.Equal("Very low", ((ListSettingValue)Find(plugin, "Wireless range").Value).Value);
                Assert.Equal(ringtone, ((BoolSettingValue)Find(plugin, "Ringtone in headset (Bluetooth)").Value).Value);
                Assert.Equal(softphone, ((ListSettingValue)Find(plugin, "Preferred softphone").Value).Value);
                // The re-created plug-in must still build exactly three settings groups.
                Assert.Equal(3, plugin.Settings.SettingsGroups.Count);
            }
        }

        [Fact]
        public void ARefusedConfigModeKeepsConfigSettingsButOthersAreWritten()
        {
            bool ringtone;
            using (var plugin = Create("busy"))
            {
                // A call on the line: the device refuses config mode.
                UsbHidDevice.UsbHidDevice.SimulateButtonInput(Path("busy"), 0xFF30, 0x97, true);
                // Wireless range is the setting expected to need config mode; the ringtone is
                // expected to be written anyway.
                var range = Find(plugin, "Wireless range");
                plugin.SetSetting(range.Id, new ListSettingValue(new List<string> { "Very low", "Low", "Normal" }, "Low"));
                var ringer = Find(plugin, "Ringtone in headset (Bluetooth)");
                ringtone = !((BoolSettingValue)ringer.Value).Value;
                plugin.SetSetting(ringer.Id, new BoolSettingValue(ringtone));

                // Assert.Throws matches the exact type, so ApplySettings must throw Exception
                // itself, not a subclass.
                Assert.Throws<Exception>(() => plugin.ApplySettings());
            }

            using (var plugin = Create("busy"))
            {
                // The refused range write leaves the device's "Normal", while the ringtone change
                // did reach the device.
                Assert.Equal("Normal", ((ListSettingValue)Find(plugin, "Wireless range").Value).Value);
                Assert.Equal(ringtone, ((BoolSettingValue)Find(plugin, "Ringtone in headset (Bluetooth)").Value).Value);
            }

            // Releases the input that was set at the start, after both plug-ins are disposed.
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(Path("busy"), 0xFF30, 0x97, false);
        }

        [Fact]
        public void PairingListIsWalkedToItsEndAndFollowsDeleteAndClear()
        {
            using (var plugin = Create("pairing"))
            {
                var dongle = (IBluetoothLowEnergyDongleFeature)plugin;
                var scanner = dongle.BluetoothDeviceScanner;
                // Record order matters: EVOLVE 75 comes first, with major type 1, and SPEAK 710
                // second, with type 8.
                Assert.Equal(new[] { "EVOLVE 75", "SPEAK 710" }, scanner.PairingList.Select(d => d.BluetoothName));
                Assert.Equal(new[] { 1, 8 }, scanner.PairingList.Select(d => d.MajorType));
                Assert.All(scanner.PairingList, d => Assert.Equal(BluetoothConnectionState.Connected, d.ConnectionInfo.ConnectionState));

                dongle.DeletePairingListRecord("70B3D5000001");
                // Deletion takes effect asynchronously, so the count is polled; the survivor must
                // be the other address.
                WaitFor(() => scanner.PairingList.Count == 1);
                Assert.Equal("50C2ED000001", scanner.PairingList[0].BluetoothAddress);

                dongle.DisconnectAddress("50C2ED000001", false, 4);
                WaitFor(() => scanner.PairingList[0].ConnectionInfo.ConnectionState == BluetoothConnectionState.Disconnected);
                // Once the only remaining headset is disconnected, the communication link can no
                // longer be set.
                WaitFor(() => !((CommunicationLinkFeatureInterface.ICommunicationLinkFeature)plugin).CanSetCommunicationLink);

                ((BluetoothDongleFeatureInterface.IBluetoothDongleFeature)plugin).ClearPairingList();
                WaitFor(() => scanner.PairingList.Count == 0);

                // A paired headset that is offline is listed by its address.
                var offline = new LINK370.BluetoothDeviceScanner(new OneOfflineRecord(), new object(), new LINK370.Helpers.WorkQueue(),
                    new ParentDongleInfo { Name = "LINK 370" }, Identifier("pairing"));
                // Single fails unless the reply yields exactly one record; its address and state
                // are taken from that reply.
                var record = Assert.Single(offline.PairingList);
                Assert.Equal("50C2ED000009", record.BluetoothAddress);
                Assert.Equal(BluetoothConnectionState.Disconnected, record.ConnectionInfo.ConnectionState);
            }
        }

        /// <summary>A dongle whose pairing list holds one record, of a headset that is offline (status 5).</summary>
        private class OneOfflineRecord : GnProtocol.IGnProtocol
        {
            /// <summary>
            /// Never raised: add and remove ignore their handlers.
            /// </summary>
            public event EventHandler<GnProtocol.GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived { add { } remove { } }

            public GnProtocol.GnpPacket SendGnProtocolPacketAndWaitForResponse(GnProtocol.GnpPacket packet)
            {
                // Answers any request with the same fixed record, echoing only the request's first
                // data byte, so the scanner sees the same single record however often it asks.
                return new GnProtocol.GnpPacket { Data = new byte[] { packet.Data[0], 0xFF, 0xFF, 0x05, 0, 0, 0x01, 0x50, 0xC2, 0xED, 0, 0, 0x09, 0, 1, 61, 0 } };
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void SearchFindsUnpairedHeadsetsWithTheirNamesAndAFoundOneCanBePaired()
        {
            using (var plugin = Create("search"))
            {
                var dongle = (IBluetoothLowEnergyDongleFeature)plugin;
                var scanner = dongle.BluetoothDeviceScanner;
                var paired = new List<string>();
                // Subscribed before the search and pairing so the DevicePaired event cannot be
                // missed.
                scanner.DevicePaired += (sender, info) => paired.Add(info.BluetoothAddress);

                scanner.StartSearch(SearchType.Classic, 10);
                // The search ends on its own; the test polls IsSearching instead of stopping it.
                WaitFor(() => !scanner.IsSearching);

                // Single requires the address to appear exactly once among the results.
                var found = scanner.DeviceSearchResults.Single(r => r.BluetoothAddress == "70B3D5000002");
                Assert.Equal("SPEAK 710", found.BluetoothName);
                Assert.Equal(8, found.MajorType);
                // 50C2ED000002 must not be offered as a search result.
                Assert.DoesNotContain(scanner.DeviceSearchResults, r => r.BluetoothAddress == "50C2ED000002");

                dongle.PairAddress("70B3D5000002", false);
                WaitFor(() => paired.Contains("70B3D5000002"));
                // After pairing, the list holds two records, the new headset among them.
                Assert.Equal(2, scanner.PairingList.Count);
            }
        }
    }
}
