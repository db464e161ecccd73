// Example client of the device service (038): attaches through .NET Remoting IPC, lists the devices
// it is told about, opens one (the first, or the device handle given), locks it, sets its hook, mute,
// hold, ringer, links, busylight and caller id, reads its audio device name, then listens for button,
// state and attach/detach events for a while, closes and detaches. With FENLARIO_SIMULATED_DEVICES
// naming the service's device list, it presses the headset's hook and mute buttons through the HID
// stand-in (lines appended to "<device list>.input").
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using FenlarioDeviceAPI;

namespace DeviceServiceClient
{
    /// <summary>
    /// Attaches to the device service over an IPC remoting channel and hands it a Sink whose
    /// callbacks record announced device handles and log events. It then opens either the handle
    /// given as the first argument or the first handle the sink recorded. With the device open it
    /// registers a parameter listener, locks the device, turns a series of boolean parameters on,
    /// writes the caller id and reads two values back. When FENLARIO_SIMULATED_DEVICES is set, it
    /// also appends button lines to an input file. It then waits, and Sink's ShuttingDown event
    /// decides whether it returns at once or switches the ringer off, unlocks, closes and detaches.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument is a device handle, and 0 means the first device announced during
            // attach. int.Parse throws on non-numeric text before any channel is registered.
            int wanted = args.Length > 0 ? int.Parse(args[0]) : 0;
            // This is the listening time in seconds; WaitOne below takes milliseconds, so the
            // default 5 becomes 5000.
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 5;

            // The client's own channel receives the service's callbacks.
            IDictionary properties = new Hashtable { { "portName", "DeviceServiceClient" + Guid.NewGuid().ToString("N") } };
            // TypeFilterLevel.Full on the server sink lets the incoming callback calls carry
            // delegate and object references. The random port name lets several clients run side
            // by side.
            ChannelServices.RegisterChannel(new IpcChannel(properties, new BinaryClientFormatterSinkProvider(),
                new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }), false);
            // GetObject only builds a proxy, so an unreachable service first shows up as the
            // exception caught around AttachClient.
            var service = (IDeviceService)Activator.GetObject(typeof(IDeviceService), "ipc://HectorIPC/FenlarioAPI_V1.rem");
            var sink = new Sink();

            int client;
            try
            {
                // The four sink delegates are given to the service here. Sink.Devices is read
                // right after this returns, so only devices announced by then can be picked
                // automatically.
                client = service.AttachClient(Guid.NewGuid(), "DeviceServiceClient", typeof(Program).Assembly.GetName().Version, false,
                    sink.IsAlive, sink.Shutdown, sink.DeviceAttached, sink.DeviceDetached);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot attach to the device service: " + e);
                return 1;
            }
            Console.WriteLine("Attached as client {0} to device service {1}", client, service.GetVersion());

            try
            {
                // For example, with no argument and devices 7 and 9 announced in that order,
                // wanted becomes 7.
                if (wanted == 0 && sink.Devices.Count > 0)
                    wanted = sink.Devices[0];
                if (wanted == 0)
                {
                    Console.WriteLine("No device attached.");
                    return 1;
                }
                IDevice device = service.OpenDevice(client, wanted);
                Console.WriteLine("Opened device {0}: {1} {2} firmware {3} at {4}", device.DeviceHandle, device.ProductId, device.ProductName, device.FirmwareVersion, device.UsbDevicePath);
                // The listener is registered before Lock and the sets, so changes they cause can
                // reach OnParameterChanged.
                device.SetParameterEventListener(client, sink.ParameterChanged);
                Console.WriteLine("Lock: {0}", device.Lock(client));
                // Each pair is a parameter id and a name that is only printed. SetParameter is
                // called even when IsParameterSupported reports false.
                foreach (var set in new[] { Tuple.Create(101, "hook"), Tuple.Create(102, "mute"), Tuple.Create(104, "hold"), Tuple.Create(221, "ringer"), Tuple.Create(105, "audio link"), Tuple.Create(109, "communication link"), Tuple.Create(4015, "busylight") })
                {
                    Console.WriteLine("Set {0} ({1}) on, supported: {2}", set.Item2, set.Item1, device.IsParameterSupported(set.Item1));
                    device.SetParameter(client, set.Item1, true);
                }
                // Unlike the boolean sets above, parameter 4005 takes a string.
                device.SetParameter(client, 4005, "+45 1234 5678");
                Console.WriteLine("Caller id set; busylight reads {0}; audio device name: {1}", device.GetBooleanParameter(4015), device.GetStringParameter(4));

                string list = Environment.GetEnvironmentVariable("FENLARIO_SIMULATED_DEVICES");
                if (list != null)
                {
                    Console.WriteLine("Pressing the hook and mute buttons on the headset");
                    // Three lines are written for this device's path: one for the hook usage with
                    // value 1, then mute with 1 and then 0. The fields are path, usage page, usage
                    // and value, in hex.
                    File.AppendAllText(list + ".input", string.Format("{0} | 0B | 20 | 1\n{0} | 0B | 2F | 1\n{0} | 0B | 2F | 0\n", device.UsbDevicePath));
                }
                Console.WriteLine("Listening for {0} s", seconds);
                // This is true only if the service signalled shutdown; the device is then left
                // open and locked, and the finally block skips DetachClient.
                if (sink.ShuttingDown.WaitOne(seconds * 1000))
                    return 0;

                // Only the ringer is switched back off; the other parameters set above stay on.
                device.SetParameter(client, 221, false);
                device.Unlock(client);
                device.Close(client);
                Console.WriteLine("Closed device {0}", device.DeviceHandle);
            }
            catch (FenlarioAPIException e)
            {
                // Only FenlarioAPIException is caught here; any other exception still runs the
                // finally block and leaves Main.
                Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
            }
            finally
            {
                // WaitOne(0) tests the event without blocking, so detaching is skipped once the
                // service has announced its shutdown.
                if (!sink.ShuttingDown.WaitOne(0))
                {
                    service.DetachClient(client);
                    Console.WriteLine("Detached");
                }
            }
            return 0;
        }

        /// <summary>
        /// The overrides are called by the service through the client's own IPC channel, on
        /// remoting threads rather than the main thread.
        /// </summary>
        private class Sink : ClientSink
        {
            /// <summary>
            /// Handles are kept in announcement order and are never removed on detach, so a
            /// detached handle can still be picked.
            /// </summary>
            public readonly List<int> Devices = new List<int>();
            /// <summary>
            /// This is a manual-reset event, so once set it stays set for both the timed wait and
            /// the check in finally.
            /// </summary>
            public readonly ManualResetEvent ShuttingDown = new ManualResetEvent(false);

            protected override void OnShutdown(bool serverIsShuttingDown)
            {
                Console.WriteLine("Device service shutting down: {0}", serverIsShuttingDown);
                ShuttingDown.Set();
            }

            protected override void OnDeviceAttached(DeviceAttachedEventArgs args)
            {
                Console.WriteLine("Device attached: {0} {1} {2} firmware {3}", args.deviceHandle, args.productId, args.productName, args.firmwareVersion);
                lock (Devices)
                    Devices.Add(args.deviceHandle);
            }

            protected override void OnDeviceDetached(int deviceHandle)
            {
                Console.WriteLine("Device detached: {0}", deviceHandle);
            }

            protected override void OnParameterChanged(ParameterEventArgs args)
            {
                Console.WriteLine("Event {0} {1} = {2} (absolute: {3}, device available: {4})", args.parameterId, args.parameterName, args.newValue, args.isAbsolute, args.deviceAvailable);
            }
        }
    }
}
