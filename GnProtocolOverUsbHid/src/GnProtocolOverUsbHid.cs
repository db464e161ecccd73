/*
 * Sends GN protocol requests as raw output reports on the device's vendor top-level collection and
 * matches incoming raw input reports to them. A caller of SendGnProtocolPacketAndWaitForResponse
 * holds sendLock for the whole exchange. It records the request in pendingRequest under replyLock,
 * sends it, then waits on replyLock until OnInputReportReceived, running on the device's read
 * thread, stores a matching reply and pulses. Input packets that are not responses go into a
 * blocking queue that RaiseEvents drains on its own background thread. Dispose, under sendLock,
 * unhooks the input handler and completes the queue, so later sends throw ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using GnProtocol;
using UsbHidDeviceInterface;

namespace GnProtocolOverUsbHid
{
    /// <summary>
    /// GN protocol carried in raw reports of the device's vendor top-level collection (usage page
    /// 0xFF00). One request is outstanding at a time; packets that are not its reply are passed on
    /// as events on a thread of their own, so a handler never holds up the reply a request waits for.
    /// </summary>
    public class GnProtocolOverUsbHid : IGnProtocol
    {
        private const int GN_USAGE_PAGE = 0xFF00;

        /// <summary>
        /// The first collection whose main usage page matches; every send and every input report
        /// goes through it.
        /// </summary>
        private readonly ITopLevelCollection topLevelCollection;
        /// <summary>
        /// Held by a sender for a whole request and reply. Dispose takes it too, so it waits for a
        /// running exchange to end.
        /// </summary>
        private readonly object sendLock = new object();
        /// <summary>
        /// Guards pendingRequest and reply, and is the monitor that the waiting sender and the read
        /// thread signal on.
        /// </summary>
        private readonly object replyLock = new object();
        /// <summary>
        /// Non-response packets from the read thread. The lock on this object around Add and
        /// CompleteAdding keeps an Add from reaching a completed collection, which would throw.
        /// </summary>
        private readonly BlockingCollection<GnpPacket> events = new BlockingCollection<GnpPacket>();
        private readonly Thread eventThread;
        /// <summary>
        /// The request awaiting a reply, or null when none is; a response arriving while it is null
        /// is dropped.
        /// </summary>
        private GnpPacket pendingRequest;
        private GnpPacket reply;
        private bool disposed;

        public GnProtocolOverUsbHid(IUsbHidDevice usbHidDevice)
        {
            topLevelCollection = usbHidDevice.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == GN_USAGE_PAGE);
            if (topLevelCollection == null)
            {
                throw new ArgumentException("The HID device has no GN protocol collection (usage page 0xFF00)");
            }

            ResponseTimeout = 2000;
            // Subscribed before the thread starts; packets arriving earlier stay queued and are
            // raised once it runs.
            topLevelCollection.InputReportReceived += OnInputReportReceived;
            // A background thread does not keep the process alive; it ends when the queue is
            // completed and empty.
            eventThread = new Thread(RaiseEvents) { IsBackground = true, Name = "GN protocol events" };
            eventThread.Start();
        }

        public event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        /// <summary>Milliseconds a request waits for its reply.</summary>
        public int ResponseTimeout { get; set; }

        public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet)
        {
            lock (sendLock)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException("GnProtocolOverUsbHid");
                }

                // Notifications get no reply, so they are sent without touching pendingRequest and
                // return null.
                if (packet.Type == GnpPacket.PacketType.NotificationWithNoResponse)
                {
                    topLevelCollection.SendOutputReport(packet.ToBytes());
                    return null;
                }

                // Set before sending, so a reply that arrives right after the send finds its
                // request; reply is cleared so an earlier one is not returned.
                lock (replyLock)
                {
                    pendingRequest = packet;
                    reply = null;
                }

                try
                {
                    topLevelCollection.SendOutputReport(packet.ToBytes());
                    lock (replyLock)
                    {
                        // The deadline is absolute, so the loop recomputes the time left: with
                        // 2000 ms, a wake after 500 ms with no reply waits about 1500 ms more.
                        var deadline = DateTime.UtcNow.AddMilliseconds(ResponseTimeout);
                        while (reply == null)
                        {
                            var left = deadline - DateTime.UtcNow;
                            // Monitor.Wait releases replyLock while waiting so the read thread can
                            // store the reply; it returns false when the time runs out.
                            if (left <= TimeSpan.Zero || !Monitor.Wait(replyLock, left))
                            {
                                throw new TimeoutException(string.Format("No reply from GNP address {0} to command 0x{1:X2}", packet.DestinationAddress, packet.Command));
                            }
                        }

                        return reply;
                    }
                }
                finally
                {
                    // Cleared after a reply, a timeout or a failed send alike, so a late reply
                    // finds no request and is dropped.
                    lock (replyLock)
                    {
                        pendingRequest = null;
                    }
                }
            }
        }

        private void OnInputReportReceived(object sender, HidReportInputEventArgs e)
        {
            // Responses are only matched against the request here, never raised as events.
            var packet = GnpPacket.FromBytes(e.Report);
            if (packet.Type == GnpPacket.PacketType.Response)
            {
                lock (replyLock)
                {
                    // A reply nobody waits for (late, or to another opener of the device) is dropped.
                    if (pendingRequest != null && IsReplyTo(packet, pendingRequest))
                    {
                        reply = packet;
                        // Wakes the sender blocked in Monitor.Wait.
                        Monitor.PulseAll(replyLock);
                    }
                }

                return;
            }

            lock (events)
            {
                if (!events.IsAddingCompleted)
                {
                    events.Add(packet);
                }
            }
        }

        /// <summary>
        /// Address and command must equal the request's, and, when the request has data, the first
        /// data byte too. For example, request 0x10 with data [0x03, …] matches a response 0x10
        /// whose data starts 0x03, not one starting 0x04.
        /// </summary>
        private static bool IsReplyTo(GnpPacket packet, GnpPacket request)
        {
            return packet.DestinationAddress == request.DestinationAddress
                && packet.Command == request.Command
                && (request.Data == null || request.Data.Length == 0
                    || (packet.Data.Length > 0 && packet.Data[0] == request.Data[0]));
        }

        private void RaiseEvents()
        {
            // Blocks until a packet is queued; the loop ends once adding is completed and the
            // queue is empty.
            foreach (var packet in events.GetConsumingEnumerable())
            {
                // Handlers run on this thread, never on the read thread, so a slow handler delays
                // later events but no reply.
                GnProtocolEventPacketReceived?.Invoke(this, new GnProtocolPacketInputEventArgs { Packet = packet });
            }
        }

        public void Dispose()
        {
            lock (sendLock)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                // Unhooked before the queue is completed, so no new packet reaches it.
                topLevelCollection.InputReportReceived -= OnInputReportReceived;
                lock (events)
                {
                    // The event thread ends once the packets already queued are raised.
                    events.CompleteAdding();
                }
            }
        }
    }
}
