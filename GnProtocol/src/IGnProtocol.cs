using System;

namespace GnProtocol
{
    /// <summary>
    /// The GN protocol to one device: requests answered by a reply, and packets the device sends
    /// on its own (events).
    /// </summary>
    public interface IGnProtocol : IDisposable
    {
        /// <summary>
        /// Raised for every packet that is not the reply to a request.
        /// </summary>
        event EventHandler<GnProtocolPacketInputEventArgs> GnProtocolEventPacketReceived;

        /// <summary>
        /// Sends the packet and returns the device's reply: same address and command, reply Data[0]
        /// echoes the request's Data[0]. A NotificationWithNoResponse returns null at once.
        /// Throws TimeoutException when no reply comes.
        /// </summary>
        GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket packet);
    }

    public class GnProtocolPacketInputEventArgs : EventArgs
    {
        public GnpPacket Packet { get; set; }
    }

    /// <summary>
    /// One GN protocol packet. Data[0] is the sub-command. In packets from the device,
    /// DestinationAddress holds the address of the node that sent it.
    /// </summary>
    public class GnpPacket
    {
        public enum PacketType : byte
        {
            Command,
            Request,
            Set,
            SetGetRequest,
            Control,
            NotificationWithNoResponse,
            Response,
            Event
        }

        public byte DestinationAddress { get; set; }

        public PacketType Type { get; set; }

        public byte Command { get; set; }

        public byte[] Data { get; set; }

        /// <summary>Wire form: address, type, command, data bytes.</summary>
        public byte[] ToBytes()
        {
            var data = Data ?? new byte[0];
            var bytes = new byte[3 + data.Length];
            bytes[0] = DestinationAddress;
            bytes[1] = (byte)Type;
            bytes[2] = Command;
            Array.Copy(data, 0, bytes, 3, data.Length);
            return bytes;
        }

        public static GnpPacket FromBytes(byte[] bytes)
        {
            var data = new byte[bytes.Length - 3];
            Array.Copy(bytes, 3, data, 0, data.Length);
            return new GnpPacket { DestinationAddress = bytes[0], Type = (PacketType)bytes[1], Command = bytes[2], Data = data };
        }
    }
}
