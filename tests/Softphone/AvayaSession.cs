using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using AvayaOneXV3Integration;
using GnProtocol;
using SimulatedDevices;
using UsbDeviceInfo;
using Xunit;
using Tel = UsbHidTelephonyDevice.TelephonyDevice;

namespace Fenlario.Tests.Softphone
{
    /// <summary>
    /// The Avaya part run as the example host runs it: made, started, given two simulated GN9350
    /// headsets (the first is the one it drives) and put in focus on a thread running a Dispatcher, with
    /// the "Avaya Equinox" stand-in process serving its pipe. The headsets' indicators are watched through
    /// a second opener of the HID stand-in. The device list is chosen through a process-wide environment variable, so
    /// this runs apart from the other tests that set it.
    /// </summary>
    public class AvayaSession : IDisposable
    {
        public const string HeadsetPath = @"\\?\hid#vid_0b0e&pid_9350#softphone", SecondHeadsetPath = @"\\?\hid#vid_0b0e&pid_9350#second";
        public const int Ring = 0x18, OffHook = 0x17, Mute = 0x09, Hold = 0x20;

        private readonly TcpListener machineLock = LockMachine();
        private readonly string file = Path.GetTempFileName();
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);
        private readonly List<string> output = new List<string>();
        private readonly Dictionary<string, bool> indicators = new Dictionary<string, bool>();
        private readonly List<UsbHidDevice.UsbHidDevice> observers;
        private Dispatcher dispatcher;
        private readonly IGnProtocol gn;
        private Process softphone;

        public AvayaSession()
        {
            File.WriteAllText(file, HeadsetPath + " | 0B0E | 9350 | FF00,0B | GN9350 | 1.10.0 | 9350AABBCCDD\n" + SecondHeadsetPath + " | 0B0E | 9350 | FF00,0B | GN9350 | 1.10.0 | 9350A1A2A3A4");
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, file);
            Paths = SimulatedDeviceList.Load().Select(d => d.UsagePages.Select(d.TopLevelCollectionPath).ToList()).ToList();

            observers = Paths.Select((paths, i) =>
            {
                var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
                paths.ForEach(p => info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = p }));
                var observer = new UsbHidDevice.UsbHidDevice(info);
                observer.TopLevelCollections.Single(t => t.MainUsagePage == 0x0B).ButtonInputReceived += (s, e) =>
                {
                    if (e.UsageInfo.UsagePage == 0x08)
                        lock (indicators) indicators[i + ":" + e.UsageInfo.Usage] = e.Value;
                };
                return observer;
            }).ToList();
            gn = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(observers[0]);

            StartSoftphone();
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Part = new SoftphoneIntegrationPart();
                Part.Start();
                Paths.ForEach(Part.DeviceAdded);
                Part.SoftphoneInFocus = Part.Id;
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                // A frame of its own: Mono's Dispatcher.Run() pushes one static frame, so a second thread's Run() throws while another runs.
                Dispatcher.PushFrame(new DispatcherFrame());
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            WaitForConnection();
        }

        /// <summary>
        /// Waits until the part is connected and has asked for the softphone's calls: the answer is handled on a
        /// thread of its own, so one holding a call could otherwise come after, and undo, a change a test makes.
        /// </summary>
        public void WaitForConnection()
        {
            WaitFor(() => Part.CurrentIntegrationState.Connected, 30000);
            WaitForLine("GetCallsRequest");
        }

        public SoftphoneIntegrationPart Part { get; private set; }

        /// <summary>Each headset's top-level collection paths, as the host hands them to the part.</summary>
        public List<List<string>> Paths { get; private set; }

        /// <summary>Runs an action on the part's thread, as the host does, and waits for it.</summary>
        public void OnPartThread(Action action)
        {
            var done = new ManualResetEvent(false);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { action(); done.Set(); }));
            done.WaitOne();
        }

        /// <summary>
        /// The softphone's pipe is named per user, so one session per machine at a time: a session
        /// in another test run holds this port, and this one waits for it.
        /// </summary>
        private static TcpListener LockMachine()
        {
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, 47731);
                    listener.Start();
                    return listener;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(500);
                }
            }
        }

        public void StartSoftphone()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Fenlario.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            softphone = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(root, "stubs", "AvayaEquinox", "bin", "Debug", "Avaya Equinox"))
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                }
            };
            softphone.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            softphone.Start();
            softphone.BeginOutputReadLine();
            WaitForLine("serving pipe");
        }

        public void StopSoftphone()
        {
            softphone.Kill();
            softphone.WaitForExit();
            lock (output) output.Clear();
        }

        /// <summary>Types a command at the softphone stand-in's console.</summary>
        public void Softphone(string command)
        {
            softphone.StandardInput.WriteLine(command);
            softphone.StandardInput.Flush();
        }

        /// <summary>An incoming call from the softphone, rung on headset N (0: the first); returns its call id.</summary>
        public string Incoming(string caller, int headset = 0)
        {
            int from = Lines;
            Softphone("incoming " + caller + " 5550100");
            var line = WaitForLine("sent update: call", from);
            string id = Regex.Match(line, @"call (\d+) ").Groups[1].Value;
            WaitFor(() => Indicator(Ring, headset));
            return id;
        }

        /// <summary>Answers the ringing call from the headset.</summary>
        public void Answer()
        {
            int from = Lines;
            Button(0x20, true);
            WaitForLine("AcceptRequest", from);
            WaitFor(() => Indicator(OffHook) && !Indicator(Ring));
        }

        public void HangUp()
        {
            Button(0x20, false);
            WaitFor(() => !Indicator(OffHook));
        }

        public int Lines { get { lock (output) return output.Count; } }

        public bool Indicator(int usage, int headset = 0)
        {
            lock (indicators) return indicators.TryGetValue(headset + ":" + usage, out var on) && on;
        }

        /// <summary>The caller id the headset keeps, read back from it.</summary>
        public string CallerId()
        {
            var reply = gn.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 8, Type = GnpPacket.PacketType.Request, Command = Tel.GnDevice, Data = new[] { Tel.GnCallerId } });
            return reply.Data.Length < 2 ? null : Encoding.UTF8.GetString(reply.Data, 2, reply.Data[1]);
        }

        /// <summary>A headset button usage of the HID telephony page (0x0B) going to a value.</summary>
        public void Button(int usage, bool value)
        {
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(HeadsetPath, 0x0B, usage, value);
        }

        public void Press(int usage)
        {
            Button(usage, true);
            Button(usage, false);
        }

        public string WaitForLine(string text, int from = 0)
        {
            string found = null;
            WaitFor(() => { lock (output) found = output.Skip(from).FirstOrDefault(l => l.Contains(text)); return found != null; }, 5000, text);
            return found;
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 5000, string what = "the condition")
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Part.Stop();
            if (!softphone.HasExited)
                StopSoftphone();
            gn.Dispose();
            observers.ForEach(o => o.Dispose());
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            File.Delete(file);
            machineLock.Stop();
        }
    }
}
