/*
 * Starts the Jabber part through MEF, then runs JabberSoftphone.exe under mono. Both are pointed
 * at the same temporary file through an environment variable, so they share one record. Commands
 * typed at the child's console drive the Jabber side. The test polls the part's integration state
 * and the child's output to see each change cross over. The variable is process-wide, and Dispose
 * clears it and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalranexJabberIntegration_Part;
using SharedSoftphoneInfo;
using SoftphoneIntegrationPartInterface;
using Xunit;
using static Fenlario.Tests.Softphone.AvayaSession;

namespace Fenlario.Tests.Softphone
{
    /// <summary>The Jabber part, loaded through MEF and started, with the Jabber-side stand-in process on a shared record of its own.</summary>
    public class JabberPartTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();
        private readonly List<string> output = new List<string>();
        private readonly ISoftphoneIntegrationPart part;
        private Process jabber;

        public JabberPartTests()
        {
            Environment.SetEnvironmentVariable(SharedSoftphoneInfoManager.EnvironmentVariable, file);
            // The container covers only the Jabber assembly, so exactly one
            // ISoftphoneIntegrationPart export must exist; GetExportedValue throws if it finds
            // none or several.
            part = new CompositionContainer(new AssemblyCatalog(typeof(CalranexJabberIntegration).Assembly)).GetExportedValue<ISoftphoneIntegrationPart>();
            part.Start();
        }

        [Fact]
        public void StateFollowsTheJabberSideAndFocusReachesIt()
        {
            // Nothing has run on the Jabber side yet, so the part must report disconnected.
            Assert.False(part.CurrentIntegrationState.Connected);
            StartJabber();
            Type("connected on");
            Type("ready on");
            // Both console commands are sent before the part is expected to count as connected
            // with an empty message.
            WaitFor(() => part.CurrentIntegrationState.Equals(new IntegrationState(true, string.Empty)));
            part.SoftphoneInFocus = part.Id;
            // The child prints its focus flag. Giving focus to another id must take it away again.
            WaitFor(() => Line("focus True"));
            part.SoftphoneInFocus = Guid.NewGuid();
            WaitFor(() => Line("focus False"));
            Type("quit");
            WaitFor(() => !part.CurrentIntegrationState.Connected);
        }

        [Fact]
        public void JabberSideWhoseProcessEndsNoLongerCounts()
        {
            StartJabber();
            Type("connected on");
            Type("ready on");
            WaitFor(() => part.CurrentIntegrationState.Connected);
            // Killing the process, with no "quit", must still end the connection.
            jabber.Kill();
            WaitFor(() => !part.CurrentIntegrationState.Connected);
        }

        private void StartJabber()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JabberSoftphone.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // Set on the child's own start info so it reads the same file as the part.
            start.EnvironmentVariables[SharedSoftphoneInfoManager.EnvironmentVariable] = file;
            jabber = Process.Start(start);
            jabber.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            jabber.BeginOutputReadLine();
            // Startup waits for the child to print "2 client(s)", with twice WaitFor's default
            // timeout.
            WaitFor(() => Line("2 client(s)"), 10000);
        }

        private void Type(string command)
        {
            jabber.StandardInput.WriteLine(command);
            jabber.StandardInput.Flush();
        }

        private bool Line(string text)
        {
            // Output lines arrive on the process reader's thread, hence the lock.
            lock (output) return output.Any(l => l.Contains(text));
        }

        public void Dispose()
        {
            part.Stop();
            if (jabber != null && !jabber.HasExited)
                jabber.Kill();
            Environment.SetEnvironmentVariable(SharedSoftphoneInfoManager.EnvironmentVariable, null);
            File.Delete(file);
        }
    }
}
