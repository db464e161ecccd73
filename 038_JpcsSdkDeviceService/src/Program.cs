using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace JpcsSdkDeviceService
{
    static class Program
    {
	    private static IpcChannel ipcChannel;
        private static Mutex onlyOneExefileRunning;
        private static Mutex deviceServiceInitializationDone;

        [STAThread]
        static void Main()
        {
            // Stays null unless initialization completes, which decides whether it is released at
            // the end of Main.
            deviceServiceInitializationDone = null;

            // We only allow one instance of DeviceService.exe
            bool isNewInstance;
            // Created owned under a Global name, so a second copy in any session sees
            // isNewInstance false and exits straight away.
            onlyOneExefileRunning = new Mutex(true, "Global\\Fenlario_GNDeviceService", out isNewInstance);
            if (!isNewInstance)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                if (DeviceService.Instance.Initialize())
                {
                    // A thread to prepare shutdown when the shutdown event is signalled
                    var shutdownThread = new Thread(
                        delegate()
                            {
                                bool shutdownEventCreated;
                                // Users get Synchronize and Modify, so an unelevated process can
                                // open the event and Set it to stop the service.
                                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                                var eventWaitHandleAccessRule = new EventWaitHandleAccessRule(sid, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
                                var secSettings = new EventWaitHandleSecurity();
                                secSettings.AddAccessRule(eventWaitHandleAccessRule);
                                // Auto-reset and initially unsignalled. One Set wakes this thread,
                                // and Application.Exit makes Application.Run below return.
                                var shutDownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\ShutdownDeviceService", out shutdownEventCreated, secSettings);
                                shutDownEvent.WaitOne();
                                Application.Exit();
                            });
                    // A second instance whose remoting channel fails (Mono keeps the named mutex to its own process) ends instead of waiting here.
                    shutdownThread.IsBackground = true;
                    shutdownThread.Start();
                    // Mono keeps the named shutdown event to its own process too: SIGINT (Ctrl+C) signals it.
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; EventWaitHandle.OpenExisting("Global\\ShutdownDeviceService").Set(); };

                    // Listen to incoming connections from applications using the remote .NET API
                    InitializeRemoting();

                    // Created owned only after remoting is registered, and held until the end of
                    // Main.
                    deviceServiceInitializationDone = new Mutex(true, "Fenlario_GNDeviceServiceInitialized");
                    Application.Run();
                    // The waiting thread is still alive when Application.Run ended without the
                    // shutdown event.
                    if (shutdownThread.IsAlive)
                    {
                        shutdownThread.Abort();
                    }

                    // Cleanup of resources
                    DeviceService.Instance.Shutdown();

                    if (ipcChannel != null)
                    {
                        ChannelServices.UnregisterChannel(ipcChannel);
                        ipcChannel = null;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("JpcsSdkDeviceService.Main exception: " + e.Message);
            }

            // Both mutexes are released on the Main thread that created them owned.
            if (deviceServiceInitializationDone != null)
            {
                deviceServiceInitializationDone.ReleaseMutex();
            }
            if (onlyOneExefileRunning != null)
            {
                onlyOneExefileRunning.ReleaseMutex();
            }
        }

        /// <summary>
        /// Initialize remoting and create channel for accepting external calls and register the remote interface.
        /// </summary>
        private static void InitializeRemoting()
        {
            // Create the IPC channel
            IDictionary dictionary = new Hashtable();
            // Clients connect through this port name and the object URI registered below, so
            // changing either breaks existing clients.
            dictionary["portName"] = "HectorIPC";
            dictionary["exclusiveAddressUse"] = false;

            var clientProvider = new BinaryClientFormatterSinkProvider();
            var serverProvider = new BinaryServerFormatterSinkProvider();
            // Full is needed to deserialize the delegates that clients pass to AttachClient.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

            ipcChannel = new IpcChannel(dictionary, clientProvider, serverProvider);

            // Register the IpcChannel (server and client transport channel)
            ChannelServices.RegisterChannel(ipcChannel, false);

            // Register the remote interface
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServiceProxy), "FenlarioAPI_V1.rem", WellKnownObjectMode.Singleton);

        }
    }
}
