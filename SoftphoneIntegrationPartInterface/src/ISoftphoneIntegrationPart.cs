using System;
using System.Collections.Generic;

namespace SoftphoneIntegrationPartInterface
{
    /// <summary>
    /// Raised by a softphone integration part, e.g. ExceptionFromWorkerThread(this, ex).
    /// </summary>
    public delegate void ChangedHandler<T>(ISoftphoneIntegrationPart sender, T value);

    /// <summary>
    /// The MEF contract of a softphone integration part: the host imports every export of this
    /// type, starts it, hands it the attached headsets' USB paths and tells it which softphone is
    /// in focus. Parts raise PropertyChanged for their state.
    /// </summary>
    public interface ISoftphoneIntegrationPart
    {
        Version Version { get; }
        bool IsLyncSoftphone { get; }
        bool IsSdkSoftphone { get; }
        int GnpPreferredSoftphoneId { get; }
        Guid Id { get; }
        string Name { get; }
        string SoftphoneName { get; }
        bool IsSetPresenceSupported { get; }
        bool IsStarted { get; }
        bool IsCallControlDeviceSupported { get; }
        string CallControlDevice { get; }
        bool IsAudioInputDeviceSupported { get; }
        string AudioInputDevice { get; }
        bool IsAudioOutputDeviceSupported { get; }
        string AudioOutputDevice { get; }
        Guid SoftphoneInFocus { get; set; }
        IntegrationState CurrentIntegrationState { get; }
        bool IsSoftphoneInstalled { get; }
        bool SetPresenceEnabled { get; set; }
        void Start();
        void Stop();
        void DeviceAdded(List<string> usbDevicePaths);
        void DeviceRemoved(List<string> usbDevicePaths);
        event ChangedHandler<Exception> ExceptionFromWorkerThread;
    }

    /// <summary>
    /// Whether a part is connected to its softphone, and the text to show the user. Two states
    /// are equal when both values are, so parts raise a change only when one differs.
    /// </summary>
    public class IntegrationState
    {
        public IntegrationState(bool connected, string message)
        {
            Connected = connected;
            Message = message;
        }

        public bool Connected { get; private set; }
        public string Message { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as IntegrationState;
            return other != null && other.Connected == Connected && other.Message == Message;
        }

        public override int GetHashCode()
        {
            return Connected.GetHashCode() ^ (Message ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return (Connected ? "connected" : "not connected") + (string.IsNullOrEmpty(Message) ? "" : ": " + Message);
        }
    }
}
