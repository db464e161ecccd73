/*
 * Reads the device's version with command 0x02, sub-command 0x03, and parses the reply text into a
 * System.Version.
 */
using System;
using System.Text;
using GnProtocol;
using GnProtocolOverUsbHid;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Wrapper class for useful device operations.
    /// </summary>
    public static class GnpIdentVersion
    {
        /// <summary>
        /// Get the version command.
        /// </summary>
        /// <param name="gnProtocol"></param>
        /// <param name="gnDestinationAddress"></param>
        public static Version Read(IGnProtocol gnProtocol, byte gnDestinationAddress)
        {
            // Stays null when the reply is missing or carries no bytes after the length byte.
            Version version = null;
            GnpPacket packetToSend = new GnpPacket()
            {
                Command = 0x02,
                DestinationAddress = gnDestinationAddress,
                Type = GnpPacket.PacketType.Command,
                Data = new byte[] { 0x03 },
            };

            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(packetToSend);

            // More than two data bytes means at least one byte follows the length byte at index 1.
            if ((responsePacket != null) &&
                (responsePacket.Data != null) &&
                (responsePacket.Data.Length > 2))
            {
                // The Version constructor needs text such as "1.2.3". Text of another form, or an
                // empty string from a zero length byte, throws instead of returning null.
                version = new Version(Encoding.UTF8.GetString(responsePacket.Data, 2, responsePacket.Data[1]));
            }

            return version;
        }
    }
}
