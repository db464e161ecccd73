using System;
using GnProtocol;
using GnProtocolOverUsbHid;
using UsbHidDevice;
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Wrapper class for useful device operations.
    /// </summary>
    public static class GnpDeviceGetConfigModePermission
    {
        /// <summary>
        /// Get config mode permission command.
        /// </summary>
        /// <param name="gnProtocol"></param>
        /// <param name="gnpDestinationAddress"></param>
        public static bool Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            // Command 13 carries a single sub-command byte in the data field.
            GnpPacket packetToSend = new GnpPacket()
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Command,
                Command = 13,
                Data = new byte[] { 17 },
            };

            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(packetToSend);
            // The reply is read as a status byte at index 1, and only the value 1 means permission
            // is granted; any other value returns false.
            return responsePacket.Data[1] == 1;
        }
    }
}
