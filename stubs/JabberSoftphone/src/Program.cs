// Stand-in for the Calranex Jabber side of the Jabber integration (the softphone's own plug-in,
// an outside program): it registers as a client of the shared softphone record
// (SharedSoftphoneInfo), sets the connected and ready flags typed at its console and prints the
// focus flag the integration part writes whenever it changes. On quit it clears its flags and
// unregisters.
using System;
using SharedSoftphoneInfo;

namespace JabberSoftphone
{
    public static class Program
    {
        // The integration both ends belong to (the Jabber integration part's id).
        private static readonly Guid IntegrationId = new Guid("127C7007-C555-C0FF-EE42-C0FFEEC0FFEE");

        public static int Main(string[] args)
        {
            var shared = new SharedSoftphoneInfoManager();
            shared.RegisterClient(IntegrationId);
            bool focus = shared.IsInFocus;
            Console.WriteLine("registered with {0}: {1} client(s), focus {2}", SharedSoftphoneInfoManager.FileName, shared.ReferenceCount, focus);
            shared.SharedInfoUpdated += (s, e) =>
            {
                bool now = shared.IsInFocus;
                if (now != focus)
                    Console.WriteLine("focus {0}", focus = now);
            };
            Console.WriteLine("Commands: connected on|off, ready on|off, state, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 2 && w[0] == "connected" && (w[1] == "on" || w[1] == "off"))
                    shared.IsSoftphoneConnected = w[1] == "on";
                else if (w.Length == 2 && w[0] == "ready" && (w[1] == "on" || w[1] == "off"))
                    shared.IsSoftphoneReady = w[1] == "on";
                else if (w.Length == 1 && w[0] == "state")
                    Console.WriteLine("{0} client(s), connected {1}, ready {2}, focus {3}", shared.ReferenceCount, shared.IsSoftphoneConnected, shared.IsSoftphoneReady, shared.IsInFocus);
                else if (w.Length > 0)
                    Console.WriteLine("unknown command: {0}", line.Trim());
            }
            shared.IsSoftphoneConnected = false;
            shared.IsSoftphoneReady = false;
            shared.UnregisterClient();
            shared.Dispose();
            Console.WriteLine("unregistered");
            return 0;
        }
    }
}
