extern alias cm;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using cm::Fenlario.CallManager.BusinessLayer;
using cm::Fenlario.CallManager.InfrastructureLayer;
using cm::Fenlario.CallManager.PresentationLayer;
using cm::Fenlario.CallManager.PresentationLayer.ViewModel;
using Xunit;

namespace Fenlario.Tests.CallManagerLayers
{
    /// <summary>
    /// The call manager's layers as 026 starts them (InitCyviTec), on a thread running a Dispatcher:
    /// 010's ApplicationManager over PelleNex with a simulated MOTION OFFICE and SPEAK 710, 039's
    /// DisplayController and view models, 025's device configuration and log. The layers are
    /// singletons, so one session serves every test.
    /// </summary>
    public sealed class CallManagerSession : IDisposable
    {
        public const string Office = @"\\?\hid#vid_0b0e&pid_1060#cm", Speak = @"\\?\hid#vid_0b0e&pid_2475#cm";
        private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
        private readonly string list = Path.GetTempFileName();
        private Dispatcher dispatcher;
        public readonly string LogFolder = Path.Combine(Path.GetTempPath(), "cm-config-" + Guid.NewGuid().ToString("N"));
        public ApplicationManager Manager;

        public CallManagerSession()
        {
            File.WriteAllLines(list, new[]
            {
                Office + " | 0B0E | 1060 | FF00 | MOTION OFFICE | 2.10.0 | 1060CC000001",
                Speak + " | 0B0E | 2475 | FF00,0B | SPEAK 710 | 1.28.0 | 2475CC000002",
            });
            Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, list);
            // The log folder is %APPDATA% when the log is first used.
            string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", LogFolder);
            LogManager.LogManagerInstance.ApplicationLogLevel = LogLevel.All;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);

            var ready = new ManualResetEvent(false);
            // A frame of its own: Mono's Dispatcher.Run() pushes one static frame, so a second thread's Run() throws while another runs.
            new Thread(() => { dispatcher = Dispatcher.CurrentDispatcher; ready.Set(); Dispatcher.PushFrame(new DispatcherFrame()); }) { IsBackground = true }.Start();
            ready.WaitOne();
            Run(() =>
            {
                DeviceConfiguration.DeviceConfigurationInstance.CyviTecLanguageSelected = "en-US";
                Manager = new ApplicationManager();
                Manager.InitDisplayController(null);
                Manager.UpdateMenuSettings("en-US", false, false);
                DeviceConfiguration.DeviceConfigurationInstance.PidForPrimaryDeviceAttached = -1;
                Manager.ConnectToFenlarioDeviceService();
                // What the headsets hold before the call manager looks: protocol version 1 with
                // in-call, mute and calling support (bit 0x08 clear: button events), a model setup
                // not in setup mode without wearing control, all phones idle, battery 80 %.
                foreach (var path in new[] { Office, Speak })
                {
                    Device(path, 0x01, 2, 1, 0x07);
                    Device(path, 0x02, 4, 0, 0xFF, 0, 0);
                    Device(path, 0x07, 4, 0, 0, 0, 0);
                    Device(path, 0x08, 2, 1, 80);
                    Device(path, 0x0A, 2, 0, 0);
                }
            });
            Reset();
        }

        /// <summary>The state each test starts from: both headsets attached and listed, all phones idle, the MOTION OFFICE primary with its phone view.</summary>
        public void Reset()
        {
            WaitFor(() => Display.MenuVM.DevicesConnected.Count == 2);
            Run(() => Manager.UpdateDisplayStatusForDevice(0x1060));
            // An event is sent only when needed: one that changes nothing could arrive during the next test.
            Func<bool> idle = () => CallStatus.Idle.Equals(Config.GetDeviceConfigurationParameter(Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS));
            if (!Run(idle))
            {
                Device(Office, 0x07, 4, 0, 0, 0, 0);
                WaitFor(idle);
            }
            // Choosing the device (menu) reads it and shows the screen its state gives.
            Run(() => Display.MenuVM.DeviceCommand.Execute(Handle(0x1060)));
            WaitFor(() => Display.Workspaces.Contains(Display.PhoneViewVM));
        }

        public DisplayController Display { get { return DisplayController.DisplayControllerInstance; } }

        public static IDeviceConfiguration Config { get { return DeviceConfiguration.DeviceConfigurationInstance; } }

        /// <summary>The headset sends (and holds) a value of the call manager's command 0x40.</summary>
        public static void Device(string path, byte sub, params byte[] data)
        {
            Assert.True(PelleNex.GNDeviceInterface.SendEvent(path, 0x40, sub, data));
        }

        public static int Handle(int pid)
        {
            return ((PelleNex.Device)Config.GetAttachedDeviceWithPid(pid)).DeviceHandle;
        }

        /// <summary>Runs on the dispatcher thread and waits (Mono's Dispatcher.Invoke from another thread does not return).</summary>
        public T Run<T>(Func<T> action)
        {
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEvent(false);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { result = action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            }));
            Assert.True(done.WaitOne(20000), "the dispatcher thread does not answer");
            if (error != null)
                throw new Exception("on the dispatcher thread", error);
            return result;
        }

        public void Run(Action action)
        {
            Run(() => { action(); return 0; });
        }

        /// <summary>Waits until the condition, read on the dispatcher thread, holds.</summary>
        public void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !Run(condition); i++)
                Thread.Sleep(50);
            Assert.True(Run(condition));
        }

        public void Dispose()
        {
            Run(() => { Manager.DisconnectFromFenlarioDeviceService(); Manager.CleanUp(); });
            dispatcher.InvokeShutdown();
            Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
            File.Delete(list);
            Directory.Delete(LogFolder, true);
        }
    }

    [Collection("CallManager")]
    public class CallManagerTests : IClassFixture<CallManagerSession>
    {
        private readonly CallManagerSession session;

        public CallManagerTests(CallManagerSession session)
        {
            this.session = session;
            session.Reset();
        }

        private DisplayController Display { get { return session.Display; } }

        [Fact]
        public void AttachedDeviceBecomesPrimaryAndFillsTheScreen()
        {
            session.WaitFor(() => Display.MenuVM.DevicesConnected.Count == 2);
            Assert.Equal("DRANOZA1060", session.Run(() => ApplicationManager.PrimaryDeviceAttached.ProductId));
            Assert.Equal(CallManagerSession.Handle(0x1060), CallManagerSession.Config.HandleForPrimaryDeviceAttached);
            Assert.Equal(new WorkspaceViewModel[] { Display.StatusBarVM, Display.PhoneViewVM }, session.Run(() => Display.Workspaces.ToArray()));
            Assert.Equal(4, session.Run(() => Display.StatusBarVM.BatteryIndicatorVM.IndexLevel));
            Assert.Equal(Button240Type.OffHook, session.Run(() => Display.PhoneViewVM.CallStateVM.Button240VM.Button240State));
        }

        [Fact]
        public void DeviceEventsUpdateTheViewModels()
        {
            // Battery state event: flags, level (PelleNex keeps the level, 010 reads it).
            PelleNex.GNDeviceInterface.SendEvent(CallManagerSession.Office, 0x0B, 0x01, 0x00, 40);
            session.WaitFor(() => Display.StatusBarVM.BatteryIndicatorVM.IndexLevel == 2);

            // While charging the level stays the battery's and the segments above it blink; an
            // empty, low battery still shows four segments, all blinking. (The segments are
            // rebuilt off the dispatcher: the blink pattern tells the finished set.)
            var battery = Display.StatusBarVM.BatteryIndicatorVM;
            Action<DeviceConfigurationType, bool> store = (type, value) => session.Run(() => CallManagerSession.Config.SetDeviceConfigurationParameter(CallManagerSession.Config.HandleForPrimaryDeviceAttached, type, value));
            store(DeviceConfigurationType.IsCharging, true);
            PelleNex.GNDeviceInterface.SendEvent(CallManagerSession.Office, 0x0B, 0x01, 0x00, 60);
            session.WaitFor(() => battery.IndexLevel == 3 && string.Concat(battery.BatteryIndicatorCollection.Select(b => b.IsBlinking ? 'b' : 's')) == "ssbb");
            store(DeviceConfigurationType.IsBatteryLow, true);
            PelleNex.GNDeviceInterface.SendEvent(CallManagerSession.Office, 0x0B, 0x01, 0x00, 0);
            session.WaitFor(() => battery.IndexLevel == 0 && string.Concat(battery.BatteryIndicatorCollection.Select(b => b.IsBlinking ? 'b' : 's')) == "bbbb");
            store(DeviceConfigurationType.IsCharging, false);
            store(DeviceConfigurationType.IsBatteryLow, false);

            // Call status (mode, handset, headset, PC): the softphone rings, then all idle again.
            CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, (byte)CallStatus.Ringing, 0, 0, 0);
            session.WaitFor(() => CallStatus.JCM_CST_Ringing.Equals(CallManagerSession.Config.GetDeviceConfigurationParameter(
                CallManagerSession.Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS)));
            session.WaitFor(() => Display.PhoneViewVM.CallStateVM.Button120VM?.Button120State == Button120Type.OnHook);

            // Choosing the device again (menu) reads it: the ringing screen; the caller id (selector 0: softphone) then shows there.
            session.Run(() => Display.MenuVM.DeviceCommand.Execute(CallManagerSession.Handle(0x1060)));
            session.WaitFor(() => Display.Workspaces.Contains(Display.RingingViewVM));
            CallManagerSession.Device(CallManagerSession.Office, 0x24, 7, 0, (byte)'5', (byte)'5', (byte)'5', (byte)'1', (byte)'2', 0);
            session.WaitFor(() => Display.RingingViewVM.PhoneNumber == "55512");

            CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, 0, 0, 0, 0);
            // The button already showed off hook while ringing: wait for the idle status itself, stored after the caller id is cleared.
            session.WaitFor(() => CallStatus.Idle.Equals(CallManagerSession.Config.GetDeviceConfigurationParameter(
                CallManagerSession.Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS)));
            session.WaitFor(() => Display.PhoneViewVM.CallStateVM.Button240VM.Button240State == Button240Type.OffHook);
            // The caller id is cleared when the ringing ends.
            Assert.Equal("", session.Run(() => CallManagerSession.Config.GetDeviceConfigurationParameter(
                CallManagerSession.Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALLER_ID)));
        }

        [Fact]
        public void CommandsReachTheDevice()
        {
            using (var driver = new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
            {
                Func<bool> callButton = () => { bool pressed; driver.GN_USB_GetButtonFeature(0, 0x0B, 0x20, out pressed); return pressed; };
                PelleNex.GNDeviceInterface.SendButton(CallManagerSession.Office, 0x0B, 0x20, false);

                // Off hook (shortcut): the headset's call button is pressed.
                session.Run(() => Display.CallStateActiveControlCommand.Execute("OffHook"));
                Assert.True(callButton());
                PelleNex.GNDeviceInterface.SendButton(CallManagerSession.Office, 0x0B, 0x20, false);

                // Accept needs a ringing call: the ringing screen's answer button presses it.
                CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, (byte)CallStatus.Ringing, 0, 0, 0);
                session.Run(() => Display.MenuVM.DeviceCommand.Execute(CallManagerSession.Handle(0x1060)));
                session.WaitFor(() => Display.Workspaces.Contains(Display.RingingViewVM));
                session.Run(() => Display.CallStateActiveControlCommand.Execute("Accept"));
                Assert.True(callButton());
                PelleNex.GNDeviceInterface.SendButton(CallManagerSession.Office, 0x0B, 0x20, false);
                CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, (byte)CallStatus.Active, 0, 0, 0);

                // Hang up.
                session.Run(() => Display.CallStateActiveControlCommand.Execute("OnHook"));
                Assert.True(callButton());
                CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, 0, 0, 0, 0);
            }

            // Mute toggles from the state the device reported; the device holds it and shows it when read again.
            session.Run(() => Display.CallStateActiveControlCommand.Execute("Mute"));
            Assert.True(session.Run(() => ApplicationManager.PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.Muted)));
            session.Run(() => Display.MenuVM.DeviceCommand.Execute(CallManagerSession.Handle(0x1060)));
            session.WaitFor(() => Display.StatusBarVM.MuteStatus);
            session.Run(() => Display.CallStateActiveControlCommand.Execute("UnMute"));
            Assert.False(session.Run(() => ApplicationManager.PrimaryDeviceAttached.GetBooleanParameter((int)DeviceParameterID.Muted)));
        }

        [Fact]
        public void MenuAndShowDuringCallRequestsReachTheWindow()
        {
            // What 026's window receives: the request type and the data it compares.
            var window = new List<string>();
            EventHandler<NotifyEventArgs> received = (s, e) => window.Add(e.ParameterType + " " + e.EventData);
            session.Manager.StartupCallManagerNotifyEvent += received;
            try
            {
                foreach (string command in new[] { "About", "CustomizeShortcut", "AlwaysOnTop", "AlwaysOnTop", "Exit" })
                    session.Run(() => Display.MenuVM.ChangeCommand.Execute(command));
                Assert.Equal(new[] { DeviceParameterID.JCM_MENUBODY_ABOUT + " About", DeviceParameterID.JCM_CUSTOMIZE_HOTKEY + " CustomizeShortcut",
                    DeviceParameterID.JCM_ALWAYS_ON_TOP + " AlwaysOnTop", DeviceParameterID.JCM_ALWAYS_ON_TOP + " AlwaysOnTop",
                    DeviceParameterID.JCM_MENUBODY_EXIT_APPLICATION + " Exit" }, window);

                // With show during call on, a lost device during a call restores the window and has it shrink after; when idle, hides it.
                window.Clear();
                CallManagerSession.Config.FenlarioShowCallManagerDuringCall = true;
                CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, (byte)CallStatus.Ringing, 0, 0, 0);
                session.WaitFor(() => CallStatus.JCM_CST_Ringing.Equals(CallManagerSession.Config.GetDeviceConfigurationParameter(
                    CallManagerSession.Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS)));
                session.Run(() => Display.ProcessApplicationData(null, new NotifyEventArgs(DeviceParameterID.JCM_DEVICE_LOST, null)));
                CallManagerSession.Device(CallManagerSession.Office, 0x07, 4, 0, 0, 0, 0);
                session.WaitFor(() => CallStatus.Idle.Equals(CallManagerSession.Config.GetDeviceConfigurationParameter(
                    CallManagerSession.Config.HandleForPrimaryDeviceAttached, DeviceConfigurationType.JCM_CNFG_SP_CALL_STATUS)));
                session.Run(() => Display.ProcessApplicationData(null, new NotifyEventArgs(DeviceParameterID.JCM_DEVICE_LOST, null)));
                Assert.Equal(new[] { DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL + " True", DeviceParameterID.JCM_SHRINK_AFTER_CALL + " True",
                    DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL + " False" }, window);
            }
            finally
            {
                CallManagerSession.Config.FenlarioShowCallManagerDuringCall = false;
                session.Manager.StartupCallManagerNotifyEvent -= received;
            }
        }

        [Fact]
        public void SecondInstancePidSelectsTheDevice()
        {
            Assert.True(session.Run(() => session.Manager.UpdateDisplayStatusForDevice(0x2475)));
            Assert.Equal(CallManagerSession.Handle(0x2475), CallManagerSession.Config.HandleForPrimaryDeviceAttached);
            Assert.Equal("DRANOZA2475", session.Run(() => ApplicationManager.PrimaryDeviceAttached.ProductId));
            Assert.Equal(CallManagerSession.Handle(0x2475), session.Run(() => Display.MenuVM.CurrentDevice));

            // A PID no attached device has leaves no primary and says so.
            Assert.True(session.Run(() => session.Manager.UpdateDisplayStatusForDevice(0x0999)));
            Assert.Equal(-1, CallManagerSession.Config.HandleForPrimaryDeviceAttached);
            Assert.Equal("INCOMPATIBLE_DEVICE", session.Run(() => Display.GeneralInfoViewVM.InformationText));

            Assert.True(session.Run(() => session.Manager.UpdateDisplayStatusForDevice(0x1060)));
            Assert.Equal("DRANOZA1060", session.Run(() => ApplicationManager.PrimaryDeviceAttached.ProductId));
            session.WaitFor(() => Display.Workspaces.Contains(Display.PhoneViewVM));
        }

        [Fact]
        public void LogRotatesPastItsSize()
        {
            string folder = Path.Combine(session.LogFolder, "Fenlario Call Manager");
            ILogManager log = LogManager.LogManagerInstance;
            log.UpdateLogSettings(3, 1);
            try
            {
                log.LogMessage(LogLevel.Info, new string('x', 1024 * 1024));
                log.LogMessage(LogLevel.Error, "after the rotation");
                Assert.True(new FileInfo(Path.Combine(folder, "GNCallMgr_1.log")).Length > 1024 * 1024);
                Assert.Contains("[ERROR] : after the rotation", File.ReadAllText(Path.Combine(folder, "GNCallMgr.log")));
            }
            finally
            {
                log.UpdateLogSettings(4, 10);
            }
        }

        [Fact]
        public void LogRotatesPastAGapInTheNumberedFiles()
        {
            string folder = Path.Combine(session.LogFolder, "Fenlario Call Manager");
            ILogManager log = LogManager.LogManagerInstance;
            File.Delete(Path.Combine(folder, "GNCallMgr_1.log"));
            File.WriteAllText(Path.Combine(folder, "GNCallMgr_2.log"), "two");
            File.WriteAllText(Path.Combine(folder, "GNCallMgr_3.log"), "three");
            log.UpdateLogSettings(4, 1);
            try
            {
                log.LogMessage(LogLevel.Info, new string('x', 1024 * 1024));
                log.LogMessage(LogLevel.Error, "after the rotation");
                Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "GNCallMgr_3.log")));
                Assert.Contains("[ERROR] : after the rotation", File.ReadAllText(Path.Combine(folder, "GNCallMgr.log")));
            }
            finally
            {
                log.UpdateLogSettings(4, 10);
            }
        }
    }
}
