/*
 * Runs the process-wide device service against a simulated device list and checks what a client
 * sees through a ServiceProxy. The collection fixture writes a three-entry list to a temp file and
 * points the simulated-device environment variable at it. It then initializes
 * DeviceService.Instance once for every test in the collection, and shuts it down, restores the
 * variable and deletes the file at the end. xUnit builds a new test-class instance for each test,
 * so each test gets its own proxy and its own callback lists. Each test attaches a client, opens
 * devices by the handles replayed to it, drives them through parameter writes, simulated HID input
 * or edits to the list file, and detaches the client at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenlarioDeviceAPI;
using GnProtocol;
using JpcsSdkDeviceService;
using SimulatedDevices;
using UsbDeviceInfo;
using Xunit;
using static Fenlario.Tests.GnpStack.SimulatedLink370;

namespace Fenlario.Tests.DeviceService
{
    /// <summary>
    /// The device service is one per process (DeviceService.Instance): it is initialized once on the
    /// tests' own device list, and each test attaches its own client through the remote object.
    /// </summary>
    public class DeviceServiceFixture : IDisposable
    {
        /// <summary>
        /// Device paths of the first and third list entries, shared so tests can find the matching
        /// HID device or inject button input on that path.
        /// </summary>
        public const string Speak = @"\\?\hid#vid_0b0e&pid_2475#svc", Gn2100 = @"\\?\hid#vid_0b0e&pid_2100#svc";
        /// <summary>
        /// Public so tests can rewrite the list and make the service see devices appear or
        /// disappear.
        /// </summary>
        public readonly string File = System.IO.Path.GetTempFileName();
        /// <summary>
        /// Saved so Dispose can put back whatever the variable held before; a null value clears it
        /// again.
        /// </summary>
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);

        public DeviceServiceFixture()
        {
            // Each line is pipe-separated: path, vendor id, product id, usage pages, name,
            // firmware, serial. Only the first and third entries are expected to reach clients.
            System.IO.File.WriteAllText(File,
                Speak + " | 0B0E | 2475 | FF00,0B | SPEAK 710 | 1.28.0 | 70B3D5000009\n" +
                @"\\?\hid#vid_0b1e&pid_0925#svc | 0B1E | 0925 | FF00 | LINK 30 | 1.52 | 0925A1000009" + "\n" +
                Gn2100 + " | 0B0E | 2100 | FF00,0B | GN 2100 | 2.5.1 | 21000000009\n");
            // Set before Initialize so the service enumerates this list and not any other.
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, File);
            // A false return fails the fixture, and with it every test in the collection.
            Assert.True(JpcsSdkDeviceService.DeviceService.Instance.Initialize());
        }

        public void Dispose()
        {
            // Shut down before restoring the variable and deleting the file the service was
            // reading.
            JpcsSdkDeviceService.DeviceService.Instance.Shutdown();
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            System.IO.File.Delete(File);
        }
    }

    /// <summary>
    /// The tests share one service singleton and one list file, so they must run one at a time.
    /// </summary>
    [CollectionDefinition("DeviceService", DisableParallelization = true)]
    public class DeviceServiceCollection : ICollectionFixture<DeviceServiceFixture>
    {
    }

    [Collection("DeviceService")]
    public class DeviceServiceTests
    {
        private readonly DeviceServiceFixture fixture;
        private readonly ServiceProxy service = new ServiceProxy();
        /// <summary>
        /// The callbacks append from service threads, so every access, including the WaitFor
        /// predicates, takes the list's lock.
        /// </summary>
        private readonly List<DeviceAttachedEventArgs> attached = new List<DeviceAttachedEventArgs>();
        /// <summary>
        /// Handles reported by the detach callback, checked against attached entries once a device
        /// is removed.
        /// </summary>
        private readonly List<int> detached = new List<int>();
        private readonly List<ParameterEventArgs> events = new List<ParameterEventArgs>();

        public DeviceServiceTests(DeviceServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A fresh Guid makes each call a separate client. Already-present devices are replayed
        /// before AttachClient returns: the first test asserts on attached with no wait.
        /// </summary>
        private int Attach()
        {
            return service.AttachClient(Guid.NewGuid(), "test", new Version(1, 0), false, () => true, down => { },
                args => { lock (attached) attached.Add(args); }, handle => { lock (detached) detached.Add(handle); });
        }

        /// <summary>
        /// Reads without the lock because the replay is already complete. First throws if no device
        /// with that name has been reported.
        /// </summary>
        private int HandleOf(string name)
        {
            return attached.First(a => a.productName == name).deviceHandle;
        }

        /// <summary>
        /// The listener is registered for this client only, so events reach only the list passed
        /// in.
        /// </summary>
        private IDevice OpenSpeak(int client, List<ParameterEventArgs> received)
        {
            IDevice device = service.OpenDevice(client, HandleOf("SPEAK 710"));
            device.SetParameterEventListener(client, args => { lock (received) received.Add(args); });
            return device;
        }

        [Fact]
        public void Attach_replays_the_attached_telephony_devices()
        {
            int client = Attach();
            // Only two of the three list entries are reported, in list order, as product id, name
            // and firmware.
            Assert.Equal(new[] { "GN2475 SPEAK 710 1.28.0", "GN2100 GN 2100 2.5.1" }, attached.Select(a => a.productId + " " + a.productName + " " + a.firmwareVersion));
            // Each reported device has its own handle.
            Assert.Equal(2, attached.Select(a => a.deviceHandle).Distinct().Count());
            service.DetachClient(client);
        }

        [Fact]
        public void Devices_attached_and_removed_later_reach_the_client()
        {
            int client = Attach();
            // Kept so the finally block can restore the list even if an assertion fails, leaving
            // three entries for the other tests.
            string text = File.ReadAllText(fixture.File);
            try
            {
                // Appending a line is enough for the running service to report a new device
                // without restarting.
                File.AppendAllText(fixture.File, @"\\?\hid#vid_0b0e&pid_2475#svc2 | 0B0E | 2475 | FF00,0B | SPEAK 710 | 1.28.1 | 70B3D5000010" + "\n");
                WaitFor(() => { lock (attached) return attached.Count == 3; });
                // Index 2, because the two replayed devices fill indices 0 and 1.
                Assert.Equal("1.28.1", attached[2].firmwareVersion);
                // Writing back the original text removes the added device, which must then arrive
                // through the detach callback.
                File.WriteAllText(fixture.File, text);
                WaitFor(() => { lock (detached) return detached.Contains(attached[2].deviceHandle); });
                // Once detached, its handle is rejected.
                Assert.Throws<InvalidDeviceHandleException>(() => service.OpenDevice(client, attached[2].deviceHandle));
            }
            finally
            {
                File.WriteAllText(fixture.File, text);
                service.DetachClient(client);
            }
        }

        [Fact]
        public void Open_lock_and_set_reach_the_headset()
        {
            int client = Attach();
            // Builds a HID device on the headset's path with a second collection. The test uses it
            // to watch output reports and to send a raw protocol request.
            var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
            info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = DeviceServiceFixture.Speak });
            info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = DeviceServiceFixture.Speak + "&col000b" });
            var shown = new List<string>();
            using (var headset = new UsbHidDevice.UsbHidDevice(info))
            using (var gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(headset))
            {
                // Records usage page 0x08 reports from the 0x0B collection as "usage hex=value",
                // for example "17=True".
                headset.TopLevelCollections.Single(t => t.MainUsagePage == 0x0B).ButtonInputReceived += (s, e) => { if (e.UsageInfo.UsagePage == 0x08) lock (shown) shown.Add(e.UsageInfo.Usage.ToString("X2") + "=" + e.Value); };
                IDevice device = OpenSpeak(client, events);
                // Writes need a lock first; without it SetParameter throws
                // DeviceNotLockedException.
                Assert.True(device.Lock(client));
                Assert.True(device.IsLocked);
                // Together with the two writes below, these must produce exactly the five reports
                // asserted next.
                foreach (int id in new[] { 101, 102, 104, 221, 4015 })
                    device.SetParameter(client, id, true);
                device.SetParameter(client, 105, true);
                device.SetParameter(client, 4005, "+45 1234");

                WaitFor(() => { lock (shown) return shown.Count == 5; });
                // Order matters: the expected list is compared element by element with what the
                // collection received.
                Assert.Equal(new[] { "17=True", "09=True", "20=True", "18=True", "2A=True" }, shown);
                Assert.True(device.GetBooleanParameter(4015));
                Assert.Equal("SPEAK 710", device.GetStringParameter(4));
                // The reply to the service's own caller id write (same command, sent to every opener) may still answer this read first.
                WaitFor(() =>
                {
                    // The reply's byte 1 is a length and the text starts at byte 2. For "+45 1234"
                    // that is 8, so bytes 2..9 are decoded. Length > 1 skips replies too short to
                    // hold a length.
                    byte[] callerId = gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 8, Type = GnpPacket.PacketType.Request, Command = 0x0D, Data = new byte[] { 0x60 } }).Data;
                    return callerId.Length > 1 && Encoding.UTF8.GetString(callerId, 2, callerId[1]) == "+45 1234";
                });
                // The write also has to come back to the client as parameter 209 with the value
                // true.
                WaitFor(() => { lock (events) return events.Any(e => e.parameterId == 209 && (bool)e.newValue); });
                device.Close(client);
            }
            service.DetachClient(client);
        }

        [Fact]
        public void A_button_press_reaches_the_listener_as_its_parameter_id()
        {
            int client = Attach();
            IDevice device = OpenSpeak(client, events);
            // Each usage is pressed and released, giving ten inputs. The expected list holds only
            // nine events because usage 0x21 yields a single non-absolute event (206 False False).
            foreach (int usage in new[] { 0x20, 0x2F, 0x21, 0xB3, 0xBA })
            {
                UsbHidDevice.UsbHidDevice.SimulateButtonInput(DeviceServiceFixture.Speak, 0x0B, usage, true);
                UsbHidDevice.UsbHidDevice.SimulateButtonInput(DeviceServiceFixture.Speak, 0x0B, usage, false);
            }
            WaitFor(() => { lock (events) return events.Count == 9; });
            Assert.Equal(new[] { "201 True True", "201 False True", "202 True True", "202 False True", "206 False False", "233 True True", "233 False True", "240 True True", "240 False True" },
                events.Select(e => e.parameterId + " " + e.newValue + " " + e.isAbsolute));
            // Indices 4, 5 and 7 are the first events of the third, fourth and fifth usages.
            Assert.Equal(new[] { "TEL_FLASH", "TEL_PHONE_KEY_3", "TEL_PHONE_KEY_STAR" }, new[] { 4, 5, 7 }.Select(i => events[i].parameterName));
            Assert.All(events, e => Assert.True(e.deviceAvailable));
            device.Close(client);
            service.DetachClient(client);
        }

        [Fact]
        public void Wrong_opens_and_sets_raise_their_exceptions()
        {
            int client = Attach();
            // A client id that was never attached is rejected, even with a valid handle.
            Assert.Throws<FenlarioAPIException>(() => service.OpenDevice(client + 100, HandleOf("SPEAK 710")));
            // 999 is never handed out by this list, so it is an invalid handle.
            Assert.Throws<InvalidDeviceHandleException>(() => service.OpenDevice(client, 999));
            IDevice device = service.OpenDevice(client, HandleOf("GN 2100"));
            // The same client may not open a device it already has open.
            Assert.Throws<DeviceAlreadyOpenException>(() => service.OpenDevice(client, HandleOf("GN 2100")));
            Assert.Throws<DeviceNotLockedException>(() => device.SetParameter(client, 101, true));
            Assert.Throws<DeviceNotLockedException>(() => device.SetParameter(client, 4005, "x"));
            device.Close(client);
            service.DetachClient(client);
        }

        [Fact]
        public void Detach_unlocks_and_stops_the_events_of_the_client()
        {
            int client = Attach();
            IDevice device = OpenSpeak(client, events);
            Assert.True(device.Lock(client));
            // Detached without Close: detaching alone must release the lock and the listener.
            service.DetachClient(client);

            Assert.False(device.IsLocked);
            Assert.Null(JpcsSdkDeviceService.DeviceService.Instance.GetClient(client));
            // A second client can open the same device because the first one's detach freed it.
            int other = Attach();
            var received = new List<ParameterEventArgs>();
            IDevice again = OpenSpeak(other, received);
            // Only the new client's listener should get this press, as parameter 208; the first
            // client's list stays empty.
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(DeviceServiceFixture.Speak, 0x0B, 0x26, true);
            WaitFor(() => { lock (received) return received.Count == 1; });
            Assert.Equal(208, received[0].parameterId);
            Assert.Empty(events);
            again.Close(other);
            service.DetachClient(other);
        }
    }
}
