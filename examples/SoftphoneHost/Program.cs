// Example host for the softphone integration parts: loads every ISoftphoneIntegrationPart from the
// parts folder (MEF), runs them on a thread running a WindowsBase Dispatcher, starts them, hands them
// every simulated headset with a telephony collection and puts the first part in focus. It prints each
// part's integration state and what the headsets are made to do (their indicators, ringer and caller id
// display); typed commands press the first attached headset's buttons through the HID stand-in, and
// remove or attach a headset at the parts.
using System;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GnProtocol;
using SimulatedDevices;
using SoftphoneIntegrationPartInterface;
using UsbDeviceInfo;
using UsbHidDeviceInterface;
using Tel = UsbHidTelephonyDevice.TelephonyDevice;

namespace SoftphoneHost
{
    /// <summary>
    /// Loads softphone parts from a folder through MEF and runs them on an STA thread with its own
    /// Dispatcher, while the main thread reads console commands. Headsets are the simulated devices
    /// that carry the telephony usage page. Each headset becomes one list of collection paths,
    /// which every part receives, and a watcher that opens the same device. The watcher prints
    /// indicator changes and, when ringing starts, queries the caller id through the GN protocol.
    /// Commands either inject button input for the first attached headset, or pass
    /// DeviceAdded/DeviceRemoved back to the parts' thread. Print serialises output from all these
    /// threads.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Headsets without this usage page are dropped, and all injected button input is sent on
        /// it.
        /// </summary>
        private const int TelephonyPage = 0x0B;

        /// <summary>
        /// These are usages on page 0x08 that the watchers report; other usages there are ignored.
        /// </summary>
        private static readonly Dictionary<int, string> indicators = new Dictionary<int, string>
        {
            { 0x09, "mute" }, { 0x17, "off-hook" }, { 0x18, "ring" }, { 0x19, "message waiting" }, { 0x20, "hold" }, { 0x2A, "busylight" }
        };

        /// <summary>
        /// This holds the last printed value per headset and indicator, keyed by number and name
        /// joined, so headset 1 and "mute" give "1mute".
        /// </summary>
        private static readonly Dictionary<string, bool> shown = new Dictionary<string, bool>();

        /// <summary>
        /// These usages serve as single-press commands, and * and # are also looked up here by key;
        /// digits are computed instead.
        /// </summary>
        private static readonly Dictionary<string, int> buttons = new Dictionary<string, int>
        {
            { "flash", 0x21 }, { "redial", 0x24 }, { "reject", 0x26 }, { "*", 0xBA }, { "#", 0xBB }
        };

        public static int Main(string[] args)
        {
            // The folder defaults to the program's own directory and is made absolute for
            // DirectoryCatalog and the printout.
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory);
            var headsets = SimulatedDeviceList.Load().Where(d => d.UsagePages.Contains(TelephonyPage)).ToList();
            if (headsets.Count == 0)
            {
                Console.WriteLine("No simulated headset with a HID telephony collection in {0}", SimulatedDeviceList.FileName);
                return 1;
            }
            // There is one list per headset with one path per usage page, in UsagePages order;
            // parts receive exactly this list.
            var paths = headsets.Select(h => h.UsagePages.Select(h.TopLevelCollectionPath).ToList()).ToList();
            // Every headset starts as attached; index i is headset i+1 in commands.
            var attached = headsets.Select(h => true).ToList();
            // Watchers open before the parts start, so they see indicator changes from the first
            // DeviceAdded on.
            var watched = paths.Select((p, i) => WatchHeadset(i + 1, p)).ToList();

            // The parts are made, started and given the headset on the thread that then runs the
            // Dispatcher, so their DispatcherTimers tick there.
            List<ISoftphoneIntegrationPart> parts = null;
            Dispatcher dispatcher = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    // Only DLLs matching *Integration*.dll are scanned. The ordinal sort by Name
                    // fixes which part is first, and so which one starts in focus.
                    parts = new CompositionContainer(new DirectoryCatalog(folder, "*Integration*.dll")).GetExportedValues<ISoftphoneIntegrationPart>().OrderBy(p => p.Name, StringComparer.Ordinal).ToList();
                    Print("{0} softphone part(s) in {1}", parts.Count, folder);
                    foreach (var part in parts)
                    {
                        var p = part;
                        Print("{0} for {1}: installed={2}, state: {3}", p.Name, p.SoftphoneName, p.IsSoftphoneInstalled, p.CurrentIntegrationState);
                        ((INotifyPropertyChanged)p).PropertyChanged += (s, e) =>
                            Print("{0}: {1} = {2}", p.SoftphoneName, e.PropertyName, e.PropertyName.Contains("State") ? (object)p.CurrentIntegrationState : p.GetType().GetProperty(e.PropertyName)?.GetValue(p));
                        p.ExceptionFromWorkerThread += (s, ex) => Print("{0}: worker exception: {1}", p.SoftphoneName, ex.Message);
                        p.Start();
                    }
                    // The headsets are handed over once every part has started (a part may finish starting on a thread of its own).
                    paths.ForEach(h => parts.ForEach(p => p.DeviceAdded(h)));
                    // Every part gets the first part's Id.
                    if (parts.Count > 0)
                        parts.ForEach(p => p.SoftphoneInFocus = parts[0].Id);
                }
                finally
                {
                    // This runs in finally, so ready is set even if loading or starting throws.
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                }
                // Run blocks for the thread's lifetime; IsBackground lets Main return without
                // stopping it.
                Dispatcher.Run();
            }) { IsBackground = true };
            // The apartment state has to be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits until the Dispatcher is captured, because the remove and attach commands post
            // to it.
            ready.WaitOne();
            // Null means composition did not complete; zero parts also ends the program.
            if (parts == null || parts.Count == 0)
                return 1;
            for (int i = 0; i < headsets.Count; i++)
                Print("Headset {0}: {1} at {2}", i + 1, headsets[i].Name, headsets[i].Path);
            Print("Buttons act on headset 1 ({0}); {1} in focus.", headsets[0].Name, parts[0].SoftphoneName);
            Print("Commands: hook on|off, mute, flash, redial, reject, key DIGITS (0-9 * #), focus SOFTPHONE, remove N, attach N, state, quit");

            string line;
            // Mute is toggled here: each "mute" flips this flag and sends it as the button value,
            // so the first press sends true.
            bool muted = false;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped, so extra spaces do not matter. "hook off" sends the
                // hook usage as true and "hook on" as false.
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                try
                {
                    int n;
                    // This is the first attached headset, or headset 1 when none is (IndexOf gives
                    // -1, clamped to 0), so buttons can still go to a removed headset.
                    var headset = headsets[Math.Max(0, attached.IndexOf(true))];
                    if ((w[0] == "remove" || w[0] == "attach") && w.Length == 2)
                    {
                        // n is 1-based: with two headsets, "remove 2" uses paths[1] and
                        // attached[1].
                        if (!int.TryParse(w[1], out n) || n < 1 || n > headsets.Count)
                            Print("error: no headset {0} (1 to {1})", w[1], headsets.Count);
                        else
                        {
                            // Every part is told, on the parts' thread, as at start (Mono's Dispatcher.Invoke from another thread does not return).
                            var done = new ManualResetEvent(false);
                            // BeginInvoke plus waiting on done gives a blocking call onto the
                            // parts' thread.
                            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                parts.ForEach(p => { if (w[0] == "remove") p.DeviceRemoved(paths[n - 1]); else p.DeviceAdded(paths[n - 1]); });
                                done.Set();
                            }));
                            done.WaitOne();
                            // This is updated after the parts are told, and attaching an already
                            // attached headset calls DeviceAdded again.
                            attached[n - 1] = w[0] == "attach";
                            int first = attached.IndexOf(true);
                            Print("headset {0} {1}; buttons act on headset {2} ({3})", n, w[0] == "remove" ? "removed" : "attached", Math.Max(0, first) + 1, first < 0 ? "none attached" : headsets[first].Name);
                        }
                    }
                    else if (w[0] == "hook" && w.Length == 2 && (w[1] == "on" || w[1] == "off"))
                        UsbHidDevice.UsbHidDevice.SimulateButtonInput(headset.Path, TelephonyPage, 0x20, w[1] == "off");
                    else if (w[0] == "mute")
                        UsbHidDevice.UsbHidDevice.SimulateButtonInput(headset.Path, TelephonyPage, 0x2F, muted = !muted);
                    else if (buttons.ContainsKey(w[0]))
                        Press(headset.Path, buttons[w[0]]);
                    else if (w[0] == "key" && w.Length == 2 && w[1].All(c => char.IsDigit(c) || c == '*' || c == '#'))
                        foreach (char c in w[1])
                            Press(headset.Path, char.IsDigit(c) ? 0xB0 + (c - '0') : buttons[c.ToString()]);
                    else if (w[0] == "focus" && w.Length == 2)
                    {
                        // Every part is told which one is in focus, as the host tells them at start.
                        var focus = parts.FirstOrDefault(p => p.SoftphoneName.StartsWith(w[1], StringComparison.OrdinalIgnoreCase));
                        // The name is matched by case-insensitive prefix, and the first part in
                        // name order wins.
                        if (focus == null)
                            Print("no part for softphone {0}", w[1]);
                        else
                            parts.ForEach(p => p.SoftphoneInFocus = focus.Id);
                    }
                    else if (w[0] == "state")
                        parts.ForEach(p => Print("{0}: {1}", p.SoftphoneName, p.CurrentIntegrationState));
                    else
                        Print("unknown command: {0}", line.Trim());
                }
                catch (Exception ex)
                {
                    // A failing command, including an exception from a part, is printed and the
                    // loop goes on.
                    Print("error: {0}", ex.Message);
                }
            }
            // Stop runs on this console thread, not through the dispatcher.
            parts.ForEach(p =>
            {
                p.Stop();
                Print("{0} stopped", p.SoftphoneName);
            });
            // Closes the devices the watchers opened.
            watched.ForEach(d => d.Dispose());
            return 0;
        }

        /// <summary>
        /// Sends a press and then a release. For example, "key 5#" calls this with 0xB0 + 5 = 0xB5,
        /// then with 0xBB.
        /// </summary>
        private static void Press(string path, int usage)
        {
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(path, TelephonyPage, usage, true);
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(path, TelephonyPage, usage, false);
        }

        /// <summary>
        /// Opens headset N alongside the parts and prints what it is made to show: each change of
        /// an indicator, and the caller id it keeps, read back once it rings.
        /// </summary>
        private static IDisposable WatchHeadset(int number, List<string> paths)
        {
            var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
            paths.ForEach(p => info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = p }));
            var device = new UsbHidDevice.UsbHidDevice(info);
            // A collection on page 0xFF00 is needed for GN protocol; without one the caller id is
            // never queried.
            var gn = device.TopLevelCollections.Any(t => t.MainUsagePage == 0xFF00) ? new GnProtocolOverUsbHid.GnProtocolOverUsbHid(device) : null;
            // The destination address is 1 for the four listed product ids, and 8 otherwise.
            byte address = (byte)(new[] { 0x245D, 0x245E, 0xA345, 0xA346 }.Contains(device.ProductId) ? 1 : 8);   // as 052: a base answers for its headset
            foreach (var tlc in device.TopLevelCollections.Where(t => t.MainUsagePage == TelephonyPage))
            {
                tlc.ButtonInputReceived += (s, e) =>
                {
                    string name;
                    bool was;
                    // Other pages, unknown usages and repeated values return early. An indicator
                    // not yet seen counts as off, so a first "off" is not printed.
                    if (e.UsageInfo.UsagePage != 0x08 || !indicators.TryGetValue(e.UsageInfo.Usage, out name)
                        || (shown.TryGetValue(number + name, out was) ? was : false) == e.Value)
                        return;
                    shown[number + name] = e.Value;
                    Print("headset {0}: {1} {2}", number, name, e.Value ? "on" : "off");
                    // The caller id is queried only on a change to ring on.
                    if (name == "ring" && e.Value && gn != null)
                        Task.Run(() =>
                        {
                            // Task.Run keeps the input event handler from blocking for the 300 ms
                            // wait and the reply.
                            Thread.Sleep(300);
                            var reply = gn.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = address, Type = GnpPacket.PacketType.Request, Command = Tel.GnDevice, Data = new[] { Tel.GnCallerId } });
                            // Data[1] is used as the text length, clipped to the bytes present.
                            // For example, a 10-byte reply with Data[1] = 20 decodes 8 bytes from
                            // offset 2.
                            if (reply.Data.Length > 1)
                                Print("headset {0} display: {1}", number, Encoding.UTF8.GetString(reply.Data, 2, Math.Min(reply.Data[1], reply.Data.Length - 2)));
                        });
                };
            }
            // The device itself is the disposable that Main closes at exit.
            return device;
        }

        private static void Print(string format, params object[] args)
        {
            // Locking on indicators keeps lines from the console, Dispatcher, device and task
            // threads from interleaving.
            lock (indicators)
                Console.WriteLine("{0:HH:mm:ss} {1}", DateTime.Now, string.Format(format, args));
        }
    }
}
