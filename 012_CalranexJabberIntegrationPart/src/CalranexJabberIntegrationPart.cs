/*
 * Exports an ISoftphoneIntegrationPart through MEF that reports a Jabber softphone's connection
 * state, taken from a SharedSoftphoneInfoManager. The constructor checks the registry and the
 * Jabber executable once. From these it picks the display name, the installed flag and whether the
 * integration is disabled. Start creates the manager, registers this part's Id and listens for
 * SharedInfoUpdated. Each update recomputes the state and raises PropertyChanged for
 * CurrentIntegrationState. Stop resets the state and tears the manager down under the same lock
 * that ReadSharedInformation takes, so a late update sees a null manager and returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using SharedSoftphoneInfo;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Win32;
using SoftphoneIntegrationPartInterface;

namespace CalranexJabberIntegration_Part
{
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class CalranexJabberIntegration : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        private static readonly Guid IntegrationGuid = new Guid("127C7007-C555-C0FF-EE42-C0FFEEC0FFEE");
        /// <summary>
        /// Taken by Stop and ReadSharedInformation so that tearing down _integration and
        /// recomputing the state never run at the same time.
        /// </summary>
        private readonly object Lock;
        /// <summary>
        /// Null until Start and again after Stop; every reader checks for null before use.
        /// </summary>
        private SharedSoftphoneInfoManager _integration;
        /// <summary>
        /// Set once in the constructor from CheckIfSoftpohoneInstalled; when true,
        /// CurrentIntegrationState ignores _integrationState.
        /// </summary>
        private bool _isIntegrationDisabled;
        private PropertyChangedEventHandler _propertyChangedEventHandler;
        public event ChangedHandler<Exception> ExceptionFromWorkerThread;
        private Guid _softphoneInFocus;
        private IntegrationState _integrationState;
        private bool _isSoftpohoneInstalled;
        private bool _isStarted;
        private bool _setPresenceEnabled;
        /// <summary>
        /// Static, so a SoftphoneName set through any instance is seen by all instances; the
        /// initializer equals the DirectSip name.
        /// </summary>
        private static string _softphoneName = "Calranex Jabber (SIP only)";

        public CalranexJabberIntegration()
        {
            Lock = new object();
            // For None the name is left unchanged, keeping the initializer or a value set earlier
            // through another instance.
            var version = UsedCallControlGpDiscoveryVersion();
            switch (version)
            {
                case JabberInstallState.CucmOnly:
                    // The setter raises PropertyChanged, but no handler can be attached yet inside
                    // the constructor, so nothing is notified.
                    SoftphoneName = "CUCM mode";
                    SetInstalled(true);
                    break;
                case JabberInstallState.DirectSip:
                    SoftphoneName = "Calranex Jabber (SIP only)";
                    SetInstalled(true);
                    break;
                case JabberInstallState.None:
                    SetInstalled(false);
                    break;
            }
            // True when the Jabber executable's major version and the presence of its uninstall
            // entry disagree; see CheckIfSoftpohoneInstalled.
            _isIntegrationDisabled = CheckIfSoftpohoneInstalled();
            UpdateIntegrationState(new IntegrationState(false, string.Format("Make sure {0} is installed and started", SoftphoneName)));
        }

        private void PropertyChangedUp(string propertyName)
        {
            if (_propertyChangedEventHandler != null)
                _propertyChangedEventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Lock-free subscribe: builds the combined delegate from a snapshot and publishes
                // it only if no other thread changed the field in between, otherwise retries.
                PropertyChangedEventHandler handler = _propertyChangedEventHandler;
                PropertyChangedEventHandler newHandler;
                do
                {
                    handler = _propertyChangedEventHandler;
                    newHandler = (PropertyChangedEventHandler)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref _propertyChangedEventHandler, newHandler, handler) != handler);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that was never
                // added leaves the list unchanged.
                PropertyChangedEventHandler handler = _propertyChangedEventHandler;
                PropertyChangedEventHandler newHandler;
                do
                {
                    handler = _propertyChangedEventHandler;
                    newHandler = (PropertyChangedEventHandler)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref _propertyChangedEventHandler, newHandler, handler) != handler);
            }
        }

        public void DeviceAdded(List<string> usbDevicePaths) { }
        public void DeviceRemoved(List<string> usbDevicePaths) { }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public bool IsLyncSoftphone { get { return false; } }

        public bool IsSdkSoftphone { get { return false; } }

        public int GnpPreferredSoftphoneId
        {
            get
            {
                return 1;
            }
        }

        public Guid Id { get { return IntegrationGuid; } }
        public string Name { get { return "Calranex Jabber"; } }

        public string SoftphoneName
        {
            get { return _softphoneName; }
            set
            {
                _softphoneName = value;
                // Raises the change for CurrentIntegrationState rather than SoftphoneName, so
                // listeners re-read the state whose not-connected messages are built from this
                // name.
                PropertyChangedUp("CurrentIntegrationState");
            }
        }

        public bool IsSetPresenceSupported { get { return false; } }


        public bool IsStarted
        {
            get { return _isStarted; }
        }

        private void SetStarted(bool value)
        {
            _isStarted = value;
        }

        public bool IsCallControlDeviceSupported { get { return true; } }

        public string CallControlDevice { get { return "N/A"; } }

        public bool IsAudioInputDeviceSupported { get { return true; } }

        public string AudioInputDevice { get { return "N/A"; } }

        public bool IsAudioOutputDeviceSupported { get { return true; } }

        public string AudioOutputDevice { get { return "N/A"; } }

        public Guid SoftphoneInFocus
        {
            set
            {
                _softphoneInFocus = value;
                // Before Start or after Stop only the field is stored; ReadSharedInformation
                // pushes it to the manager on the next connected update.
                if (_integration != null)
                {
                    _integration.IsInFocus = value == Id;
                }
            }
            get
            {
                return _softphoneInFocus;
            }
        }

        public IntegrationState CurrentIntegrationState
        {
            get
            {
                // When _isIntegrationDisabled is true, every reader gets the fixed "Disabled - you
                // are using multiple softphones" state, whatever _integrationState holds. The flag
                // comes only from CheckIfSoftpohoneInstalled, which is run once in the
                // constructor.
                return _isIntegrationDisabled ? new IntegrationState(false, "Disabled - you are using multiple softphones") : _integrationState;
            }
        }

        /// <summary>
        /// Every state change goes through here, so PropertyChanged fires for
        /// CurrentIntegrationState each time, even when the new state equals the old one.
        /// </summary>
        private void UpdateIntegrationState(IntegrationState integrationState)
        {
            _integrationState = integrationState;
            PropertyChangedUp("CurrentIntegrationState");
        }

        public bool IsSoftphoneInstalled
        {
            get { return _isSoftpohoneInstalled; }
        }

        private void SetInstalled(bool value)
        {
            _isSoftpohoneInstalled = value;
        }

        public bool SetPresenceEnabled
        {
            get { return _setPresenceEnabled; }
            set { _setPresenceEnabled = value; }
        }

        public void Start()
        {
            // Repeated calls while started do nothing.
            if (IsStarted) return;
            Logger.Write("CalranexJabberIntegration - Starting");
            try
            {
                // Registers, subscribes, then reads once, so the state reflects the current shared
                // info without waiting for the first SharedInfoUpdated.
                _integration = new SharedSoftphoneInfoManager();
                _integration.RegisterClient(Id);
                _integration.SharedInfoUpdated += ReadSharedInformation;
                ReadSharedInformation(null, null);
            }
            catch (Exception)
            {
                // Any failure is logged and swallowed, and the part is still marked started, so
                // _integration may be null or partly set up; Stop's own catch logs any failure
                // from tearing down such a manager.
                Logger.Write("CalranexJabberIntegration - Expected exception 1 when starting softphoneintegrationtest");
            }
            SetStarted(true);
        }

        public void Stop()
        {
            if (!IsStarted) return;

            Logger.Write("CalranexJabberIntegration - Stopping");

            // Marks the part stopped and publishes the not-connected state before teardown, so
            // listeners see the reset even if teardown throws.
            SetStarted(false);
            UpdateIntegrationState(new IntegrationState(false, string.Format("Make sure {0} is installed and started", SoftphoneName)));
            try
            {
                lock (Lock)
                {
                    if (_integration != null)
                    {
                        // Unsubscribes first so no new update reaches ReadSharedInformation after
                        // unregistering and disposing; nulling the field makes an update already
                        // waiting on the lock return early.
                        _integration.SharedInfoUpdated -= ReadSharedInformation;
                        _integration.UnregisterClient();
                        _integration.Dispose();
                        _integration = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("CalranexJabberIntegration - Exception when stopping softphoneintegrationtest: " + ex.Message);
            }
        }
        
        private static bool CheckIfSoftpohoneInstalled()
        {
            Logger.Write("OL - Checking if CalranexJabber is installed");

            // Reads the key's default value; a missing key gives null, which Convert.ToString
            // turns into an empty string.
            string softphoneDisplayName = Convert.ToString(
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{F68BFED3-1920-4D3C-8A39-0658C1C0BF25}", null, null));
            if (string.IsNullOrEmpty(softphoneDisplayName))
            {
                Logger.Write("OL - Version is not supported - registry key HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F68BFED3-1920-4D3C-8A39-0658C1C0BF25} not found");
            }
            else
            {
                Logger.Write(string.Format("OL - Version is found - registry key HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{{F68BFED3-1920-4D3C-8A39-0658C1C0BF25}} found : {0} ", softphoneDisplayName));
            }
            // Only the 32-bit Program Files location is checked; if the executable is absent the
            // method returns false.
            string softphoneInstallationPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Calranex Systems\Calranex Jabber\CalranexJabber.exe";
            if (File.Exists(softphoneInstallationPath))
            {
                var fvi = FileVersionInfo.GetVersionInfo(softphoneInstallationPath);
                Logger.Write(string.Format("OL - File '{0}' is found with version {1}", softphoneInstallationPath, fvi.FileVersion));
                // A major version below 11 counts as direct SIP. For example, 10.x with no
                // uninstall entry, or 12.x with one, returns true (disabled), while 10.x with an
                // entry falls through to false.
                var isDirectSip = fvi.FileMajorPart < 11;
                if (isDirectSip && string.IsNullOrEmpty(softphoneDisplayName))
                {
                    Logger.Write("OL - INVALID_PROGRAM - Direct sip");
                    return true;
                }
                if (!isDirectSip && !string.IsNullOrEmpty(softphoneDisplayName))
                {
                    Logger.Write("OL - INVALID_PROGRAM - CUCM");
                    return true;
                }
            }
            // Reached both when the executable is missing and when its version agrees with the
            // uninstall entry.
            Logger.Write("OL - NA - Neither CUCM nor direct SIP");
            return false;
        }

        private static JabberInstallState UsedCallControlGpDiscoveryVersion()
        {
            try
            {
                // -1 is the default for a missing value; a missing key makes GetValue return null,
                // which Convert.ToInt32 turns into 0. Any other number, such as 1, means
                // DirectSip.
                var settingsVersion = Convert.ToInt32(Registry.GetValue(@"HKEY_Current_User\Software\Calranex Systems, Inc.\CallControl GP", "Discovery Version", -1));
                if (settingsVersion == -1 || settingsVersion == 0)
                {
                    // A non-string value here throws InvalidCastException, which the catch below
                    // turns into None; a non-empty path means DirectSip.
                    var callControlId = (string)Registry.GetValue(@"HKEY_Current_User\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CallControl.exe\CallControl GP Path", "CallControl GP Path", string.Empty);
                    if (string.IsNullOrEmpty(callControlId))
                    {
                        Logger.Write("CalranexJabberIntegration: Assuming user HKCU CUCM version");
                        // With no path, the CallControl GP key under HKCU, or failing that under
                        // HKLM, means CucmOnly; neither means None.
                        var machine = Registry.CurrentUser.OpenSubKey(@"Software\Calranex Systems, Inc.\CallControl GP", false);
                        if (machine == null)
                        {
                            var user = Registry.LocalMachine.OpenSubKey(@"Software\Calranex Systems, Inc.\CallControl GP", false);
                            if (user == null)
                            {
                                Logger.Write("CalranexJabberIntegration: Not found - no Direct sip version installed");
                                return JabberInstallState.None;
                            }
                            return JabberInstallState.CucmOnly;
                        }
                        return JabberInstallState.CucmOnly;
                    }
                    return JabberInstallState.DirectSip;
                }
                return JabberInstallState.DirectSip;
            }
            catch (Exception ex)
            {
                // Any registry or conversion failure yields None, which the constructor treats as
                // not installed.
                Logger.Write("CalranexJabberIntegration: Exception in checking version: " + ex.Message);
            }
            return JabberInstallState.None;
        }

        
        /// <summary>
        /// Runs on each SharedInfoUpdated and once from Start, holding Lock for the whole
        /// recompute.
        /// </summary>
        private void ReadSharedInformation(object sender, EventArgs e)
        {
            lock (Lock)
            {
                if (_integration == null)
                {
                    return;
                }
                Logger.Write(String.Format("CalranexJabberIntegration: Referencecount = {0} Connected={1} Ready={2}", _integration.ReferenceCount, _integration.IsSoftphoneConnected, _integration.IsSoftphoneReady));
                // Needs ReferenceCount above 1 and a connected softphone, otherwise the
                // not-connected message is published; readiness then becomes Connected, with an
                // empty message only when ready.
                if (_integration.ReferenceCount > 1 && _integration.IsSoftphoneConnected)
                {
                    UpdateIntegrationState(new IntegrationState(_integration.IsSoftphoneReady, _integration.IsSoftphoneReady ? String.Empty : string.Format("Make sure {0} is installed and started", SoftphoneName)));
                    // Reads CurrentIntegrationState, so a disabled part never syncs focus;
                    // Guid.Empty skips the sync, and IsInFocus is written only when it differs.
                    if (CurrentIntegrationState.Connected && SoftphoneInFocus != Guid.Empty)
                    {
                        var newState = SoftphoneInFocus == Id;
                        if (_integration.IsInFocus != newState)
                            _integration.IsInFocus = newState;
                    }
                }
                else
                {
                    UpdateIntegrationState(new IntegrationState(false, string.Format("Make sure {0} is installed and started", SoftphoneName)));
                }
            }
        }
    }
}

/// <summary>
/// Result of UsedCallControlGpDiscoveryVersion; the constructor maps DirectSip and CucmOnly to a
/// display name with installed set to true, and None to not installed.
/// </summary>
public enum JabberInstallState
{
    None,
    DirectSip,
    CucmOnly
}
