/*
 * Checks that the protocol layer, run over a scripted HID device, returns only the reply whose
 * address and leading data byte match the request, and that event packets still reach their
 * handler while a request waits. ScriptedDevice decodes each output report into a packet and hands
 * it to a per-test script on the thread pool. The script answers by raising input reports built
 * from packets. An unanswered request must end in a timeout, and a notification must return null
 * without waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GnProtocol;
using UsbHidDeviceInterface;
using Xunit;

namespace Fenlario.Tests.GnpStack
{
    public class GnProtocolOverUsbHidTests
    {
        /// <summary>A vendor collection whose device answers each request through a script.</summary>
        private class ScriptedDevice : IUsbHidDevice, ITopLevelCollection
        {
            /// <summary>
            /// Set per test; it receives each request decoded from the raw output report, together
            /// with the device to answer through.
            /// </summary>
            public Action<GnpPacket, ScriptedDevice> Script;
            public int VendorId => 0x0B0E;
            public int ProductId => 0x245D;
            public string ProductName => null;
            public Version FirmwareVersion => null;
            public string SerialNumber => null;
            public string DevicePath => null;
            public string DeviceInstanceId => null;
            /// <summary>
            /// Returns the device itself, so exactly one collection is exposed.
            /// </summary>
            public IEnumerable<ITopLevelCollection> TopLevelCollections => new[] { this };
            public int MainUsagePage => 0xFF00;
            public event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;
            public event EventHandler<HidReportInputEventArgs> InputReportReceived;
            public bool HasUsage(int usagePage, int usage) => false;
            public bool HasUsage(int usagePage, int usage, UsageType usageType, ReportType reportType) => false;
            public void SetHidButtonOutput(int usagePage, int usage, bool value) { }
            public bool GetHidButtonFeature(int usagePage, int usage) => false;
            public void SetHidButtonFeature(int usagePage, int usage, bool value) { }
            /// <summary>
            /// Task.Run lets SendOutputReport return at once, so the script's replies arrive on
            /// another thread while the caller is already waiting.
            /// </summary>
            public void SendOutputReport(byte[] report) => Task.Run(() => Script(GnpPacket.FromBytes(report), this));
            public void Dispose() { }

            /// <summary>
            /// Builds a packet addressed to address, serialises it with ToBytes and raises
            /// InputReportReceived, which is how device traffic reaches the layer under test;
            /// nothing is raised when no handler is attached.
            /// </summary>
            public void Send(GnpPacket.PacketType type, byte address, byte command, params byte[] data)
            {
                InputReportReceived?.Invoke(this, new HidReportInputEventArgs { Report = new GnpPacket { DestinationAddress = address, Type = type, Command = command, Data = data }.ToBytes() });
            }
        }

        [Fact]
        public void OnlyTheMatchingReplyEndsARequestAndEventsFlowWhileItWaits()
        {
            var eventSeen = new ManualResetEventSlim();
            var events = new List<GnpPacket>();
            var device = new ScriptedDevice
            {
                Script = (request, d) =>
                {
                    // No other address ever gets an answer, and the address-9 request below relies
                    // on this to time out.
                    if (request.DestinationAddress != 1)
                    {
                        return; // nobody at that address
                    }

                    d.Send(GnpPacket.PacketType.Response, 1, 0x13, 0x05, 9); // another sub-command's reply
                    d.Send(GnpPacket.PacketType.Response, 2, 0x13, 0x03, 9); // another address
                    d.Send(GnpPacket.PacketType.Event, 1, 0x0D, 0x29, 0, 0, 1);
                    // The reply comes only once the event has reached its handler.
                    if (eventSeen.Wait(2000))
                    {
                        // Only this reply carries address 1, command 0x13 and leading byte 0x03,
                        // like the request, so it is the one returned, with its whole Data {0x03,
                        // 1}.
                        d.Send(GnpPacket.PacketType.Response, 1, 0x13, 0x03, 1);
                    }
                }
            };

            // The using block disposes the protocol object at the end. ResponseTimeout starts at
            // 3000, above the script's 2000 ms wait for the event.
            using (var gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(device) { ResponseTimeout = 3000 })
            {
                gnp.GnProtocolEventPacketReceived += (sender, e) => { events.Add(e.Packet); eventSeen.Set(); };

                // This call blocks until a matching reply or the timeout. The script withholds the
                // reply until the handler has run, so a pass proves that events are delivered
                // during the wait.
                var reply = gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 1, Type = GnpPacket.PacketType.Request, Command = 0x13, Data = new byte[] { 0x03 } });

                Assert.Equal(new byte[] { 0x03, 1 }, reply.Data);
                // There is exactly one event, so neither decoy response was raised as an event.
                Assert.Single(events);
                Assert.Equal(new byte[] { 0x29, 0, 0, 1 }, events[0].Data);

                // Lowered so that the unanswered request below fails quickly.
                gnp.ResponseTimeout = 300;
                Assert.Throws<TimeoutException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 9, Type = GnpPacket.PacketType.Request, Command = 0x13, Data = new byte[] { 0x03 } }));
                // A notification is not answered and is not waited for.
                Assert.Null(gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 9, Type = GnpPacket.PacketType.NotificationWithNoResponse, Command = 0x0D, Data = new byte[] { 0x20 } }));
            }
        }
    }
}
