/*
 * Loads the ShoreTel part through MEF, hands it the simulated headset's paths and focus changes,
 * and checks the outcome through its trace output. A TraceListener added for the test catches that
 * output and is removed in finally. Only lines containing " ShoreTel: " are compared, and only
 * their text after that marker. The part is stopped on a pool thread under a five-second bound, so
 * a Stop that blocks fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ShoretelIntegration_Part;
using SoftphoneIntegrationPartInterface;
using Xunit;

namespace Fenlario.Tests.Softphone
{
    /// <summary>The ShoreTel part, loaded through MEF, on a simulated telephony headset; what it does is read from its log.</summary>
    [Collection("GnpStack")]
    public class ShoretelPartTests
    {
        [Fact]
        public void StartsTakesTheHeadsetFollowsFocusAndStops()
        {
            var log = new Log();
            Trace.Listeners.Add(log);
            try
            {
                using (var headset = new TelephonyHeadset())
                {
                    // The marker file sits next to the part's assembly. It is deleted first, so
                    // its existence after Start shows that Start wrote it.
                    string marker = Path.Combine(Path.GetDirectoryName(typeof(ShoretelIntegration).Assembly.Location), "ShoreTel_Controller_Running.txt");
                    File.Delete(marker);
                    var part = new CompositionContainer(new AssemblyCatalog(typeof(ShoretelIntegration).Assembly)).GetExportedValue<ISoftphoneIntegrationPart>();
                    part.Start();
                    Assert.True(part.IsStarted);
                    Assert.True(File.Exists(marker));

                    // The part keeps its marshaller only once the thread that made it carries on after the
                    // start signal: until then a headset is dropped (and tried again here).
                    AvayaSession.WaitFor(() =>
                    {
                        part.DeviceAdded(headset.Paths);
                        lock (log.Lines) return log.Lines.Any(l => l.Contains("opened at"));
                    });
                    // An empty path list opens nothing and adds no ShoreTel line; the exception
                    // line checked at the end is expected to come from it.
                    part.DeviceAdded(new List<string>());
                    // Focusing the part and then another id gives the two "always on top" lines.
                    part.SoftphoneInFocus = part.Id;
                    part.SoftphoneInFocus = Guid.NewGuid();
                    // Removing and then re-adding the headset gives a close followed by a new
                    // open.
                    part.DeviceRemoved(headset.Paths);
                    part.DeviceAdded(headset.Paths);
                    Assert.True(Task.Run(() => part.Stop()).Wait(5000));
                    Assert.False(part.IsStarted);
                    List<string> lines;
                    lock (log.Lines) lines = log.Lines.ToList();
                    Assert.Equal(new[]
                    {
                        "headset GN9350 opened at " + TelephonyHeadset.Path, "always on top True", "always on top False",
                        "headset GN9350 closed", "headset GN9350 opened at " + TelephonyHeadset.Path, "headset GN9350 closed", "thread ends"
                    }, lines.Where(l => l.Contains(" ShoreTel: ")).Select(l => l.Substring(l.IndexOf(" ShoreTel: ") + 11)));
                    Assert.Contains(lines, l => l.Contains("Exception caught added"));
                }
            }
            finally
            {
                Trace.Listeners.Remove(log);
            }
        }

        private class Log : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Only whole lines from WriteLine are kept; partial writes are dropped.
            /// </summary>
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
        }
    }
}
