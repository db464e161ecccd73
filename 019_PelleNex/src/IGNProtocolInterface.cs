/*
 * Defines the transport a device talks through: sending event and write commands, reading command
 * replies, setting and reading HID button output or feature state by usage page and usage, and
 * moving binary files with progress callbacks. The overloads that take toAddress and
 * overrideBasePacketAddress direct a command to a given address.
 */
using GNDeviceInterface;

namespace PelleNex
{
    interface IGNProtocolInterface
    {
        void SendEventCommandData(GnpCommand gnpCommand, object data);
        void SendEventCommandData(GnpCommand gnpCommand, object data, byte toAddress, bool overrideBasePacketAddress);
        void SendWriteCommandData(GnpCommand gnpCommand, object data);
        void SendWriteCommandData(GnpCommand gnpCommand, object data, byte toAddress, bool overrideBasePacketAddress);
        object GetReadCommandData(GnpCommand gnpCommand, byte[] data = null);
        object GetReadCommandData(GnpCommand gnpCommand, byte toAddress, byte[] data = null);
        void SetButtonOutput(ushort usagePage, ushort usage, bool value, bool isAbsolute);
        void SetButtonFeature(ushort usagePage, ushort usage, bool value);
        /// <summary>
        /// The feature state comes back through the out parameter, not as a return value.
        /// </summary>
        void GetButtonFeature(ushort usagePage, ushort usage, out bool value);
        byte[] GetBinaryFileValue(string fileName, ProgressEventHandler progressEvent);
        void SetBinaryFileValue(byte[] fileData, string fileName, ProgressEventHandler progressEvent);
        void SendConnectedHeadsetEvent();
        void DeviceRemoved();
        string GetUsbDevicePath();
        GNDeviceInterface GetDeviceInterface();
    }
}
