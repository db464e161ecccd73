/*
 * Builds, sends and decodes fixed-layout protocol packets for one device, and runs HID button
 * calls and chunked file transfers through a shared GNDeviceInterface. The public protocol
 * Send/Get methods take a machine-wide named mutex and build a packet with BuildWriteCommandPacket
 * or BuildReadCommandPacket. They then hand it to a private sender that locks the device interface
 * object, makes the call, folds any refusal in the reply into the return code with
 * CheckNackReturned, and turns failing codes into exceptions through
 * ThrowDeviceInterfaceException. Replies are decoded by ExtractInCommandPacket from the command's
 * data type, start offset and optional length field. Each instance method that calls the device
 * first checks the deviceRemoved flag set by DeviceRemoved. The static identity queries run the
 * same exchange without an instance and report failure through an out code instead of throwing.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace PelleNex
{
    /// <summary>
    /// One instance serves one device index and handle. The handle is used only to label thrown
    /// exceptions, while the index selects the device on every GNDeviceInterface call.
    /// </summary>
    class GNProtocolInterface : IGNProtocolInterface
    {
        /// <summary>
        /// The Global prefix makes this a machine-wide named mutex on Windows, so it orders
        /// exchanges across processes and sessions as well as threads.
        /// </summary>
        private const String gnProtocolSyncMutexName = @"Global\Fenlario_GNProtocolSyncMutex";
        /// <summary>
        /// Being static, this single mutex is shared by every instance and by the static queries.
        /// It is created unowned, so each protocol exchange must acquire it with WaitOne and
        /// release it afterwards.
        /// </summary>
        private static Mutex gnProtocolSyncMutex = new Mutex(false, gnProtocolSyncMutexName);
        /// <summary>
        /// This object is both the transport and the lock object, so all instances sharing it
        /// serialize their device calls on it.
        /// </summary>
        private GNDeviceInterface m_DeviceInterface;
        private ushort m_DeviceIndex;
        private int m_DeviceHandle;
        /// <summary>
        /// Default destination written to byte 0 by the overloads that take no address.
        /// </summary>
        private byte m_DeviceHeadsetAddr;
        /// <summary>
        /// Holds the last packet id handed out. It starts from the constructor's value and is
        /// advanced by GetNextPacketId.
        /// </summary>
        private byte m_PacketId;
        /// <summary>
        /// Guards only the increment and wrap of m_PacketId.
        /// </summary>
        private Object m_packetIdLock = new Object();
        /// <summary>
        /// Set only by DeviceRemoved and never cleared in this class, so once it is set every
        /// guarded device call throws DeviceDetachedException.
        /// </summary>
        private bool deviceRemoved = false;

        /// <summary>
        /// Only stores its arguments; no device traffic happens until a send, read or transfer
        /// method is called.
        /// </summary>
        internal GNProtocolInterface(ushort deviceIndex, int deviceHandle, 
            GNDeviceInterface deviceInterface, Byte deviceAddress, Byte packetId)
        {
            m_DeviceInterface = deviceInterface;
            m_DeviceIndex = deviceIndex;
            m_DeviceHandle = deviceHandle;
            m_DeviceHeadsetAddr = deviceAddress;
            m_PacketId = packetId;
        }

        /// <summary>
        /// Used only to label progress callbacks. Any code other than ongoing or completed,
        /// including USB_RC_OK, is reported as TransferError.
        /// </summary>
        private TransferStatus ConvertReturnCode(GN_USB_RetCode retCode)
        {
            switch (retCode)
            {
                case GN_USB_RetCode.USB_RC_TRANSFER_ONGOING:
                    return TransferStatus.TransferOngoing;
                case GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED:
                    return TransferStatus.TransferCompleted;
            }
            return TransferStatus.TransferError;
        }

        /// <summary>
        /// Maps a failing return code to a typed exception carrying the device handle. Transfer
        /// progress codes and invalid parameter fall through without
        /// throwing, so callers must not rely on this method to abort for those codes.
        /// </summary>
        private void ThrowDeviceInterfaceException(GN_USB_RetCode status)
        {
            // USB_RC_OK and any code not listed reach default and return normally. The three
            // data-in/out codes share the transfer-error exception, and an unknown command becomes
            // UnsupportedParameterException with parameter 0.
            switch (status)
            {
                default:
                    break;
                case GN_USB_RetCode.USB_RC_DEVICE_ACCESS_DENIED:
                    throw new DeviceAccessDeniedException(m_DeviceHandle, "Device access denied");
                case GN_USB_RetCode.USB_RC_DEVICE_BUSY:
                    throw new DeviceBusyException(m_DeviceHandle, "Device is busy");
                case GN_USB_RetCode.USB_RC_DEVICE_INVALID:
                    throw new DeviceInvalidException(m_DeviceHandle, "Invalid device handle");
                case GN_USB_RetCode.USB_RC_DEVICE_TIMEOUT:
                    throw new DeviceTimeoutException(m_DeviceHandle, "Device timeout");
                case GN_USB_RetCode.USB_RC_FAILED:
                    throw new DeviceUnknownException(m_DeviceHandle, "Unknown device");
                case GN_USB_RetCode.USB_RC_FILENAME_INVALID:
                    throw new DeviceFilenameInvalidException(m_DeviceHandle, "Invalid filename");
                case GN_USB_RetCode.USB_RC_FILE_NOT_FOUND:
                    throw new DeviceFileNotFoundException(m_DeviceHandle, "File not found");
                case GN_USB_RetCode.USB_RC_TRANSFER_ERROR:
                    throw new DeviceTransferErrorException(m_DeviceHandle, "Transfer error");
                case GN_USB_RetCode.USB_RC_UNKNOWN_COMMAND:
                    throw new UnsupportedParameterException(m_DeviceHandle, 0, "Unknown command");
                case GN_USB_RetCode.USB_RC_TRANSFER_ONGOING:
                case GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED:
                case GN_USB_RetCode.USB_RC_PARAMETER_INVALID:
                    break;
                case GN_USB_RetCode.USB_RC_DATA_IN_INVALID:
                case GN_USB_RetCode.USB_RC_DATA_IN_ERROR:
                case GN_USB_RetCode.USB_RC_DATA_OUT_ERROR:
                    throw new DeviceTransferErrorException(m_DeviceHandle, "Transfer error");
            }
        }

        /// <summary>
        /// Inspects the reply's event byte at index 4. Only when the transport reported USB_RC_OK
        /// does it replace status with a code describing the refusal; an error status is left as it
        /// is. It returns whether the event was one of the three refusal kinds, whatever the
        /// status, but the callers here use only the rewritten status.
        /// </summary>
        internal static bool CheckNackReturned(byte[] ProtocolCommand, ref GN_USB_RetCode status)
        { 
            bool NackReturned = ProtocolCommand[4]== (byte)GNProtocolDeviceReplyEvent.NACK || 
                ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.CMD_INVALID_IN_CURRENT_STATE ||
                 ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.CMD_NOT_SUPPORTED;

            if (status == GN_USB_RetCode.USB_RC_OK)
            {
                if (NackReturned)
                {
                    // Transfer error is the default for a refusal, and the branches below refine
                    // it. For example, CMD_NOT_SUPPORTED yields USB_RC_UNKNOWN_COMMAND, which
                    // ThrowDeviceInterfaceException raises as UnsupportedParameterException. A
                    // plain NACK whose cause byte 5 matches none of the tested values stays
                    // USB_RC_TRANSFER_ERROR.
                    status = GN_USB_RetCode.USB_RC_TRANSFER_ERROR;
                    if (ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.CMD_INVALID_IN_CURRENT_STATE)
                    {
                        status = GN_USB_RetCode.USB_RC_DATA_IN_INVALID;
                    }
                    else if (ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.CMD_NOT_SUPPORTED)
                    {
                        status = GN_USB_RetCode.USB_RC_UNKNOWN_COMMAND;
                    }

                    else if (ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.NACK && (ProtocolCommand[5] == (byte)GNProtocolNackError.NACK_CAUSE_NOT_AVAILABLE ||
                        ProtocolCommand[5] == (byte)GNProtocolNackError.NACK_CMD_NOT_ALLOWED))
                    {
                        // A NACK whose cause byte 5 is NACK_CAUSE_NOT_AVAILABLE or
                        // NACK_CMD_NOT_ALLOWED is treated the same as an unsupported command.
                        status = GN_USB_RetCode.USB_RC_UNKNOWN_COMMAND;
                    }
                    else if (ProtocolCommand[4] == (byte)GNProtocolDeviceReplyEvent.NACK && ProtocolCommand[5] == 0xFD)
                    {
                        // A NACK with cause byte 0xFD is mapped to access denied, so the caller
                        // gets DeviceAccessDeniedException.
                        status = GN_USB_RetCode.USB_RC_DEVICE_ACCESS_DENIED;
                    }
                }
            }
            return NackReturned;
        }

        /// <summary>
        /// Writes without waiting for a reply, so there is no refusal to check and only the
        /// transport code can raise an exception.
        /// </summary>
        private void SendEventCommand(Byte[] eventCommand)
        {
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            // Locking the shared interface object keeps this write from interleaving with other
            // calls on the same interface, including calls that do not take the protocol mutex.
            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = m_DeviceInterface.GN_USB_WriteProtocolData(this.m_DeviceIndex, eventCommand);
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// Sends a packet and waits for the reply in a scratch buffer. The reply is used only for
        /// the refusal check, so a NACK still surfaces as an exception.
        /// </summary>
        private void SendWriteCommand(Byte[] writeCommandOut)
        {
            // 63 bytes is the packet size this class uses for every reply buffer.
            Byte[] writeCommandIn = new Byte[63];

            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = m_DeviceInterface.GN_USB_WriteProtocolDataWait(this.m_DeviceIndex, writeCommandOut, writeCommandIn);
                // Runs before the status test so that a transport success carrying a refusal reply
                // still throws.
                CheckNackReturned(writeCommandIn, ref retCode);

                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// The caller supplies the reply buffer, which is decoded only after this returns without
        /// throwing. It must be at least five bytes long because byte 4 is read; GetReadCommandData
        /// passes 63.
        /// </summary>
        private void SendReadCommand(Byte[] writeCommandOut, Byte[] writeCommandIn)
        {
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = m_DeviceInterface.GN_USB_WriteProtocolDataWait(this.m_DeviceIndex, writeCommandOut, writeCommandIn);

                // Checked again after the blocking exchange, since DeviceRemoved may have set the
                // flag while this call waited. In that case the reply is not examined.
                if (deviceRemoved)
                {
                    throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
                }
                
                // A reply event byte of 0xFF becomes a transfer error whatever the transport
                // returned, and the refusal check is skipped for it.
                if (writeCommandIn[4] == 0xFF)
                {
                    retCode = GN_USB_RetCode.USB_RC_TRANSFER_ERROR;
                }
                else
                {
                    CheckNackReturned(writeCommandIn, ref retCode);
                }
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// Produces a write or event packet. Bytes 0 to 5 hold the address, a zero, the packet id,
        /// attribute plus length, and the main and sub command; the payload goes at dataStart. With
        /// a basePacket the template is copied and only byte 3 and, optionally, the address are
        /// rewritten. The packet length is the larger of the header or template and dataStart plus
        /// the payload size.
        /// </summary>
        private Byte[] BuildWriteCommandPacket(GnpCommand gnpCommand, Object data, Byte toAddress, Boolean overrideBasePacketAddress)
        {
            Byte[] outputCommand;
            Byte[] UTF8CharsData = null;
            char[] charsData = null;
            // A header without a template takes six bytes.
            int length = 6;
            int dataLength = 0;

            // This first pass only sizes the payload; the second pass copies it in once the header
            // exists.
            switch (gnpCommand.deviceDataType)
            {
                case DeviceDataType.Boolean:
                case DeviceDataType.Byte:
                    dataLength = 1;
                    break;
                case DeviceDataType.Int16:
                    dataLength = 2;
                    break;
                case DeviceDataType.Int32:
                    dataLength = 4;
                    break;
                case DeviceDataType.ByteArray:
                    // Byte arrays are sent whole, so the caller decides the payload size.
                    dataLength = ((Byte[])data).Length;
                    break;
                case DeviceDataType.AsciiStringZeroTerminated:
                case DeviceDataType.Utf8StringZeroTerminated:
                    // Both zero-terminated kinds are encoded as UTF-8 here.
                    string s = (string)data;
                    UTF8CharsData = System.Text.Encoding.UTF8.GetBytes(s);
                    /*ensure that the string length is under the max packet size of 63*/
                    while (gnpCommand.dataStart + UTF8CharsData.Length >= 63)
                    {
                        // Trims one character at a time and re-encodes, so the limit is checked on
                        // encoded bytes. Example: with dataStart 7, a 60-character ASCII string
                        // gives 67, which is at least 63, so trimming stops at 55 characters
                        // because 7 + 55 = 62.
                        s = s.Remove(s.Length - 1);
                        UTF8CharsData = System.Text.Encoding.UTF8.GetBytes(s);
                    }
                    dataLength = UTF8CharsData.Length;
                    break;
                case DeviceDataType.String:
                    // Keeps the raw chars, which are narrowed to bytes later. No size limit is
                    // applied to this type.
                    charsData = ((String)data).ToCharArray();
                    dataLength = charsData.Length;
                    break;
                default:
                    break;
            }

            if (gnpCommand.basePacket != null)
            {
                // Example: an 8-byte template, dataStart 6 and a one-byte payload give the larger
                // of 8 and 7, which is 8.
                length = gnpCommand.basePacket.Length > (dataLength + gnpCommand.dataStart) ? gnpCommand.basePacket.Length : (dataLength + gnpCommand.dataStart);
                outputCommand = new Byte[length];
                // The whole template is copied, including its byte 2, and no new packet id is
                // taken on this path.
                Array.Copy(gnpCommand.basePacket, outputCommand, gnpCommand.basePacket.Length);
                if (overrideBasePacketAddress)
                {
                    outputCommand[0] = toAddress;
                }
                // Byte 3 is set to cmdAttribute plus the final packet length, truncated to a byte.
                outputCommand[3] = (Byte)(gnpCommand.cmdAttribute + length);
            }
            else
            { 
                if (gnpCommand.lengthsField != 0)
                {
                    // A nonzero lengthsField reserves one more header byte before taking the
                    // larger size. Example: lengthsField 6, dataStart 7 and an Int16 payload give
                    // length 7, then the larger of 7 and 9, so byte 3 becomes cmdAttribute + 9.
                    length++;
                }
                length = length > dataLength + gnpCommand.dataStart ? length : (dataLength + gnpCommand.dataStart);   

                outputCommand = new Byte[length];
                outputCommand[0] = toAddress;
                outputCommand[1] = 0;
                // Each write packet built without a template takes a fresh packet id.
                outputCommand[2] = GetNextPacketId();
                outputCommand[3] = (Byte)(gnpCommand.cmdAttribute + length);
                outputCommand[4] = (Byte)gnpCommand.mainCmd;
                outputCommand[5] = (Byte)gnpCommand.subCmd;
                if (gnpCommand.lengthsField != 0)
                {
                    // Stores the payload byte count at lengthsField, truncated to a byte.
                    outputCommand[gnpCommand.lengthsField] = (Byte)dataLength;
                }
            }

            // A dataStart of 0 means the command carries no payload, so even a non-null data
            // object is not written.
            if (gnpCommand.dataStart != 0)
            {
                Byte[] ByteArray;
                switch (gnpCommand.deviceDataType)
                {
                    case DeviceDataType.Boolean:
                    case DeviceDataType.Byte:
                        // A boxed int contributes the first byte of BitConverter's host-order
                        // encoding, which is the low byte on little-endian machines.
                        if (data is int)
                        {
                            ByteArray = BitConverter.GetBytes((Int32)data);
                            outputCommand[gnpCommand.dataStart] = ByteArray[0];
                        }
                        else
                        {
                            // Otherwise data must be a boxed byte, because unboxing requires the
                            // exact type.
                            outputCommand[gnpCommand.dataStart] = (Byte)data;
                        }
                        break;
                    case DeviceDataType.Int16:
                    case DeviceDataType.Int32:
                        // Data must be a boxed int for both sizes. The first dataLength bytes of
                        // its host-order encoding are copied, so Int16 keeps 2 of the 4 bytes.
                        ByteArray = BitConverter.GetBytes((Int32)data);
                        Array.Copy(ByteArray, 0, outputCommand, gnpCommand.dataStart, dataLength);
                        break;
                    case DeviceDataType.ByteArray:
                        Array.Copy((Byte[])data, 0, outputCommand, gnpCommand.dataStart, dataLength);
                        break;
                    case DeviceDataType.AsciiStringZeroTerminated:
                        // Zero-terminated and String payloads add one to byte 3, on top of
                        // cmdAttribute plus the packet length.
                        outputCommand[3]++;
                        Array.Copy(UTF8CharsData, 0, outputCommand, gnpCommand.dataStart, dataLength);
                        break;
                    case DeviceDataType.Utf8StringZeroTerminated:
                        outputCommand[3]++;
                        Array.Copy(UTF8CharsData, 0, outputCommand, gnpCommand.dataStart, dataLength);
                        break;
                    case DeviceDataType.String:
                        outputCommand[3]++;
                        // Each char is narrowed to a single byte, so only characters
                        // below 256 keep their value.
                        for (int i = 0; i < dataLength; i++)
                        {
                            outputCommand[gnpCommand.dataStart + i] = (Byte)charsData[i];
                        }
                        break;
                    default:
                        break;
                }
            }
            return outputCommand;
        }

        /// <summary>
        /// Advances before returning. Starting from any value between 0 and 249, ids climb to 250
        /// and then restart at 1: 249 becomes 250, and 250 becomes 1.
        /// </summary>
        private Byte GetNextPacketId()
        {
            lock (m_packetIdLock)
            {
                m_PacketId++;
                if (m_PacketId > 250)
                {
                    m_PacketId = 1;
                }
            }
            return m_PacketId;
        }

        /// <summary>
        /// Builds a read request. With a template, the template is copied unchanged apart from a
        /// new packet id, so toAddress and data are ignored. Without one, a six-byte header is
        /// followed by any extra data bytes; for example, 2 data bytes give length 8 and byte 3 =
        /// cmdAttribute + 8.
        /// </summary>
        private Byte[] BuildReadCommandPacket(GnpCommand gnpCommand, Byte[] data, Byte toAddress)
        {
            Byte[] outputCommand;
            int length = data != null ? 6 + data.Length : 6;

            if (gnpCommand.basePacket != null)
            {
                length = gnpCommand.basePacket.Length;
                outputCommand = new Byte[length];    
                Array.Copy(gnpCommand.basePacket, outputCommand, length);
            }
            else
            {
                outputCommand = new Byte[length];  
                outputCommand[0] = toAddress;
                outputCommand[1] = 0;
                outputCommand[3] = (Byte)(gnpCommand.cmdAttribute + length);
                outputCommand[4] = (Byte)gnpCommand.mainCmd;
                outputCommand[5] = (Byte)gnpCommand.subCmd;
                if (data != null && data.Length > 0)
                {
                    Array.Copy(data, 0, outputCommand, 6, data.Length);
                }
            }
            // Assigned after either branch, so every read request, with or without a template,
            // gets a fresh id.
            outputCommand[2] = GetNextPacketId();
            return outputCommand;
        }

        /// <summary>
        /// Decodes a reply for gnpCommand into a boxed value, array or string. It returns null when
        /// the buffer has six bytes or fewer, when the payload length is zero or negative, or when
        /// the data type is not handled.
        /// </summary>
        internal static object ExtractInCommandPacket(byte[] inCommandPacket, GnpCommand gnpCommand)
        {
            if (inCommandPacket.Length > 6)
            {
                // The payload length is the low six bits of byte 3 minus the six header bytes; for
                // example, byte 3 = 0x4A gives 10 - 6 = 4. A nonzero lengthsField overrides this
                // with the byte stored at that index.
                int dataLength = (inCommandPacket[3] & 0x3F) - 6;
                if (gnpCommand.lengthsField != 0)
                {
                    dataLength = (int)inCommandPacket[gnpCommand.lengthsField];
                }
                
                // Boolean, Byte, Int16 and Int32 use the length only as this positive check and
                // always read their fixed width at dataStart.
                if (dataLength > 0)
                {
                    switch (gnpCommand.deviceDataType)
                    {
                        case DeviceDataType.Boolean:
                            return inCommandPacket[gnpCommand.dataStart] != 0 ? true : false;
                        case DeviceDataType.Byte:
                            return inCommandPacket[gnpCommand.dataStart];
                        case DeviceDataType.Int16:
                            byte[] ShortBytes = new byte[2];
                            System.Array.Copy(inCommandPacket, (int)gnpCommand.dataStart, ShortBytes, 0, 2);
                            // The value is decoded in host byte order, sign-extended, and returned
                            // boxed as Int32, not Int16.
                            return (Int32)System.BitConverter.ToInt16(ShortBytes, 0);
                        case DeviceDataType.Int32:
                            byte[] LongBytes = new byte[4];
                            System.Array.Copy(inCommandPacket, (int)gnpCommand.dataStart, LongBytes, 0, 4);
                            return System.BitConverter.ToInt32(LongBytes, 0);
                        case DeviceDataType.ByteArray:
                            Byte[] ByteArray = new Byte[dataLength];
                            // Copies exactly dataLength bytes, so a length larger than the bytes
                            // left after dataStart makes Array.Copy throw.
                            System.Array.Copy(inCommandPacket, (int)gnpCommand.dataStart, ByteArray, 0, dataLength);
                            return ByteArray;
                        case DeviceDataType.AsciiStringZeroTerminated:
                            string ascii = "";
                            // Each byte becomes the char with the same code. Reading stops at the
                            // first zero or after dataLength bytes.
                            for (int index = gnpCommand.dataStart; index < dataLength + gnpCommand.dataStart; index++)
                            {
                                if (inCommandPacket[index] == (byte)0)
                                {
                                    break;
                                }
                                ascii += (char)inCommandPacket[index];
                            }
                            return ascii;
                        case DeviceDataType.Utf8StringZeroTerminated:
                            byte[] bytes = new byte[dataLength];
                            System.Array.Copy(inCommandPacket, (int)gnpCommand.dataStart, bytes, 0, dataLength);
                            // Searches the copied bytes for a terminator. If none is found, all
                            // dataLength bytes are decoded.
                            int stop = Array.FindIndex(bytes, 0, (x) => x == 0);
                            if (stop < 0)
                            {
                                return System.Text.Encoding.UTF8.GetString(bytes);
                            }
                            return System.Text.Encoding.UTF8.GetString(bytes, 0, stop);
                        case DeviceDataType.String:
                            // Unlike the zero-terminated cases, this keeps any zero bytes inside
                            // the string.
                            char[] chars = new char[dataLength];
                            System.Array.Copy(inCommandPacket, (int)gnpCommand.dataStart, chars, 0, dataLength);
                            return new String(chars);
                        default:
                            break;
                    }
                }
            }
            return null;
        }

        public void DeviceRemoved()
        {
            // Only sets the flag. A device call already in progress runs to completion; the read
            // path and the transfer loops check the flag again and throw.
            deviceRemoved = true;
        }

        public void SendEventCommandData(GnpCommand gnpCommand, Object data)
        {
            // Uses the stored headset address and keeps any address in the command's template.
            SendEventCommandData(gnpCommand, data, m_DeviceHeadsetAddr, false);
        }

        /// <summary>
        /// Holds the protocol mutex around both building and sending, so exchanges from every
        /// holder of the mutex name go out one at a time.
        /// </summary>
        public void SendEventCommandData(GnpCommand gnpCommand, Object data, Byte toAddress, bool overrideBasePacketAddress)
        {
            try
            {
                // When the previous owner ended without releasing, WaitOne throws
                // AbandonedMutexException but the calling thread still owns the mutex. Swallowing
                // it and releasing in finally therefore stays balanced.
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                // Building inside the mutex means any packet id taken by the builder is sent in
                // the order it was issued.
                SendEventCommand(BuildWriteCommandPacket(gnpCommand, data, toAddress, overrideBasePacketAddress));
            }
            finally
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
        }

        public void SendWriteCommandData(GnpCommand gnpCommand, Object data)
        {
            SendWriteCommandData(gnpCommand, data, m_DeviceHeadsetAddr, false);
        }

        /// <summary>
        /// Uses the same locking as the event path, but waits for the reply and raises an exception
        /// if the device refuses.
        /// </summary>
        public void SendWriteCommandData(GnpCommand gnpCommand, Object data, Byte toAddress, bool overrideBasePacketAddress)
        {
            try
            {
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                SendWriteCommand(BuildWriteCommandPacket(gnpCommand, data, toAddress, overrideBasePacketAddress));
            }
            finally 
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
 
        }

        /// <summary>
        /// Returns null when the reply carries no payload, as decided by ExtractInCommandPacket.
        /// </summary>
        public Object GetReadCommandData(GnpCommand gnpCommand, byte[] data = null)
        {
            return GetReadCommandData(gnpCommand, m_DeviceHeadsetAddr, data);
        }

        public Object GetReadCommandData(GnpCommand gnpCommand, byte toAddress, byte[] data = null)
        {
            try
            {
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                // A fresh 63-byte reply buffer is used on each call and is decoded only after
                // SendReadCommand returns without throwing.
                Byte[] InCommand = new Byte[63];

                SendReadCommand(BuildReadCommandPacket(gnpCommand, data, toAddress), InCommand);
                return ExtractInCommandPacket(InCommand, gnpCommand);
            }
            finally 
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Sends a fixed six-byte event to address 1 with packet id 0. It bypasses the packet
        /// builder and the protocol mutex, so only the device-interface lock orders it against
        /// other calls.
        /// </summary>
        public void SendConnectedHeadsetEvent()
        {
            Byte[] eventCommand = new Byte[] { 0x01, 0x00, 0x00, 0x46, 0x02, 0x04 };
            SendEventCommand(eventCommand);
        }

        /// <summary>
        /// Static identity query that works before an instance exists. It takes the protocol mutex
        /// and sends a fixed request with the caller's address and packet id. It returns four hex
        /// digits, or an empty string with the failing code in rc instead of an exception.
        /// </summary>
        internal static String GetRealProductId(byte deviceAddress, ushort deviceIndex, GNDeviceInterface deviceInterface, Byte packetId, out GN_USB_RetCode rc)
        {
            String realProductId = string.Empty;
            rc = GN_USB_RetCode.USB_RC_OK;
            try
            {
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                // Only bytes 0 and 2 vary. The caller's packet id is used as it is, and no counter
                // is advanced.
                Byte[] writeCommandOut = new Byte[] { 0, 0x00, 0x00, 0x46, 0x02, 0x11 };
                writeCommandOut[0] = deviceAddress;
                writeCommandOut[2] = packetId;
                Byte[] writeCommandIn = new Byte[63];

                rc = deviceInterface.GN_USB_WriteProtocolDataWait(deviceIndex, writeCommandOut, writeCommandIn);
                // A refusal reply turns an OK rc into an error code, which the caller sees through
                // the out parameter.
                CheckNackReturned(writeCommandIn, ref rc);

                if (rc == GN_USB_RetCode.USB_RC_OK)
                {
                    try
                    {
                        // Byte 7 is printed before byte 6, so byte 6 = 0x34 and byte 7 = 0x12 give
                        // "1234".
                        realProductId = String.Format("{0:X2}{1:X2}", writeCommandIn[7], writeCommandIn[6]).ToUpper();
                    }
                    catch { }
                }
            }
            finally
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }

            return realProductId;
        }

        /// <summary>
        /// Same exchange as GetRealProductId with a different sub command; a failure is also
        /// written to Trace.
        /// </summary>
        internal static String GetProductTypeId(byte deviceAddress, ushort deviceIndex, GNDeviceInterface deviceInterface, Byte packetId, out GN_USB_RetCode rc)
        {
            String productTypeID = string.Empty;
            rc = GN_USB_RetCode.USB_RC_OK;

            try
            {
                gnProtocolSyncMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                Byte[] writeCommandOut = new Byte[] { 0, 0x00, 0x00, 0x46, 0x02, 0x02 };
                writeCommandOut[0] = deviceAddress;
                writeCommandOut[2] = packetId;

                Byte[] writeCommandIn = new Byte[63];
                rc = deviceInterface.GN_USB_WriteProtocolDataWait(deviceIndex, writeCommandOut, writeCommandIn);
                CheckNackReturned(writeCommandIn, ref rc);

                if (rc == GN_USB_RetCode.USB_RC_OK)
                {
                    try
                    {
                        // Uses bytes 7 then 8, so byte 7 = 0x0A and byte 8 = 0x01 give "0A01".
                        productTypeID = String.Format("{0:X2}{1:X2}", writeCommandIn[7], writeCommandIn[8]).ToUpper();
                    }
                    catch { }
                }
                else
                {
                    Trace.WriteLine("GetProductTypeId failed with return code " + rc);   
                }
            }
            finally
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }
            return productTypeID;
        }

        /// <summary>
        /// Same exchange again, decoding a text reply whose length comes first.
        /// </summary>
        internal static String GetFirmwareVersion(byte deviceAddress, ushort deviceIndex, GNDeviceInterface deviceInterface, Byte packetId, out GN_USB_RetCode rc)
        {
            string firmwareVersion = string.Empty;
            rc = GN_USB_RetCode.USB_RC_OK;
            try
            { 
                gnProtocolSyncMutex.WaitOne(); 
            }
            catch (AbandonedMutexException)
            { }
            try
            {
                Byte[] writeCommandOut = new Byte[] { 0, 0x00, 0x00, 0x46, 0x02, 0x03 };
                writeCommandOut[0] = deviceAddress;
                writeCommandOut[2] = packetId;
        
                Byte[] writeCommandIn = new Byte[63];
                rc = deviceInterface.GN_USB_WriteProtocolDataWait(deviceIndex, writeCommandOut, writeCommandIn);
                CheckNackReturned(writeCommandIn, ref rc);

                if (rc == GN_USB_RetCode.USB_RC_OK)
                {
                    try
                    {
                        string ascii = "";
                        // Byte 6 holds the text length and the text starts at byte 7, with reading
                        // stopping early at a zero. Example: byte 6 = 5 followed by "1.2.3" yields
                        // "1.2.3". A length that runs past the 63-byte buffer throws inside the
                        // try, and the catch leaves firmwareVersion empty.
                        for (int index = 7; 
                            index < writeCommandIn[6] + 7; index++)
                        {
                            if (writeCommandIn[index] == (byte)0)
                            {
                                break;
                            }
                            ascii += (char)writeCommandIn[index];
                        }
                        firmwareVersion = ascii;
                    }
                    catch { }
                }
                else
                {
                    Trace.WriteLine("GetFirmwareVersion failed with return code " + rc);
                }
            }
            finally 
            {
                gnProtocolSyncMutex.ReleaseMutex();
            }

            return firmwareVersion;
        }

        /// <summary>
        /// HID button calls go straight to the interface without the protocol mutex and are ordered
        /// only by the lock on the device interface object.
        /// </summary>
        public void SetButtonOutput(ushort usagePage, ushort usage, bool value, bool isAbsolute)
        {
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = this.m_DeviceInterface.GN_USB_SetButtonOutput(this.m_DeviceIndex, usagePage, usage, value, isAbsolute);
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as SetButtonOutput: a removal check, the interface lock, and an
        /// exception for failing codes.
        /// </summary>
        public void SetButtonFeature(ushort usagePage, ushort usage, bool value)
        {
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = this.m_DeviceInterface.GN_USB_SetButtonFeature(this.m_DeviceIndex, usagePage, usage, value);
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// value is assigned by the interface call before the code is checked, so it is only
        /// meaningful when no exception is thrown.
        /// </summary>
        public void GetButtonFeature(ushort usagePage, ushort usage, out bool value)
        {
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                GN_USB_RetCode retCode = this.m_DeviceInterface.GN_USB_GetButtonFeature(this.m_DeviceIndex, usagePage, usage, out value);
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// Writes fileData to the device as a named file. A write request returns the block size,
        /// then blocks are written in order until the device stops reporting TRANSFER_ONGOING or
        /// the progress callback returns false. The whole transfer holds the device-interface lock
        /// but not the protocol mutex.
        /// </summary>
        public void SetBinaryFileValue(Byte[] fileData, String fileName, ProgressEventHandler progressEvent)
        {
            UInt32 filelen = (UInt32)fileData.Length;
            UInt32 total = 0;
            UInt32 ulBlockLenTemp; 
            byte ucBlockLen;
            bool cancelTransfer = false;
            GN_USB_RetCode retCode = GN_USB_RetCode.USB_RC_OK;

            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                // ucBlockLen is the largest number of bytes sent per block write.
                retCode = m_DeviceInterface.GN_USB_WriteFileReq(m_DeviceIndex, fileName, filelen, out ucBlockLen);

                // If the request returns USB_RC_OK but the file is empty or the block size is
                // zero, the else branch passes USB_RC_OK to ThrowDeviceInterfaceException. That
                // does not throw, so the method returns without sending anything.
                if (retCode == GN_USB_RetCode.USB_RC_OK && filelen > 0 && ucBlockLen > 0)
                {
                    Byte[] fileBlock = new Byte[ucBlockLen];
                    do
                    {
                        // Example: 130 bytes with 60-byte blocks are sent as 60, 60, then 10. The
                        // last write passes length 10, so bytes left in fileBlock from the
                        // previous block are not counted.
                        ulBlockLenTemp = filelen - total;
                        if (ulBlockLenTemp >= ucBlockLen) ulBlockLenTemp = ucBlockLen;
                        if (ulBlockLenTemp == 0) continue;
                        System.Array.Copy(fileData, total, fileBlock, 0, ulBlockLenTemp);
                        if (deviceRemoved)
                        {
                            throw new DeviceDetachedException(m_DeviceHandle, "Device removed"); 
                        }
                        retCode = m_DeviceInterface.GN_USB_WriteFileBlock(this.m_DeviceIndex, fileBlock, (byte)ulBlockLenTemp);
                        // Both progress codes count as success. Any other code goes to the
                        // exception mapping and, if that does not throw, the loop ends because the
                        // code is not TRANSFER_ONGOING.
                        if (retCode == GN_USB_RetCode.USB_RC_TRANSFER_ONGOING || retCode == GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED)
                        {
                            total += ulBlockLenTemp;
                            if (progressEvent != null)
                            {
                                // The percentage is computed in UInt32 integer arithmetic, so 60
                                // of 130 bytes reports 6000 / 130 = 46. A false return from the
                                // callback requests cancellation.
                                cancelTransfer = !progressEvent((int)((100 * total) / filelen), (int)total, (int)filelen, ConvertReturnCode(retCode));
                                if (cancelTransfer)
                                {
                                    if (deviceRemoved)
                                    {
                                        throw new DeviceDetachedException(m_DeviceHandle, "Device removed"); 
                                    }
                                    // The cancel is sent to the device, and a final
                                    // TransferCancelled report is made only when it succeeds.
                                    // cancelTransfer then ends the loop.
                                    retCode = m_DeviceInterface.GN_USB_CancelReadWriteReq(m_DeviceIndex);
                                    if (retCode == GN_USB_RetCode.USB_RC_OK)
                                    {
                                        progressEvent((int)((100 * total) / filelen), (int)total, (int)filelen, TransferStatus.TransferCancelled);
                                    }
                                    else
                                    {
                                        this.ThrowDeviceInterfaceException(retCode);
                                    }
                                }
                            }
                        }
                        else
                        {
                            this.ThrowDeviceInterfaceException(retCode);
                        }
                    }
                    while ((retCode == GN_USB_RetCode.USB_RC_TRANSFER_ONGOING) && (!cancelTransfer));
                }
                else
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
        }

        /// <summary>
        /// Reads a named file. The read request reports the size, the result array is allocated
        /// from it, and blocks of up to 63 bytes are appended until the device stops reporting
        /// TRANSFER_ONGOING or the callback cancels. A cancelled read returns the partly filled
        /// array.
        /// </summary>
        public Byte[] GetBinaryFileValue(String fileName, ProgressEventHandler progressEvent)
        {
            UInt32 fileSize = 0;
            UInt32 total = 0;
            UInt32 idx = 0;
            Byte ucBlockLen;
            Byte[] responseData = null;
            Byte[] buffer = new Byte[63];
            bool cancelTransfer = false;
            GN_USB_RetCode retCode = GN_USB_RetCode.USB_RC_OK;

            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed");
            }

            lock (m_DeviceInterface)
            {
                retCode = m_DeviceInterface.GN_USB_ReadFileReq(m_DeviceIndex, fileName, ref fileSize);
                if (retCode == GN_USB_RetCode.USB_RC_OK && fileSize > 0)
                {
                    responseData = new Byte[fileSize];

                    do
                    {
                        if (deviceRemoved)
                        {
                            throw new DeviceDetachedException(m_DeviceHandle, "Device removed"); 
                        }
                        retCode = m_DeviceInterface.GN_USB_ReadFileBlock(m_DeviceIndex, buffer, out ucBlockLen);
                        if (retCode == GN_USB_RetCode.USB_RC_TRANSFER_ONGOING || retCode == GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED)
                        {
                            // idx always equals total, the number of bytes already received, so
                            // each block lands directly after the previous one.
                            System.Array.Copy(buffer, 0, responseData, idx, ucBlockLen);
                            total += ucBlockLen;
                            idx = total;
                            if (progressEvent != null)
                            {
                                // Progress uses the same integer percentage as the write path,
                                // based on the size reported by the read request.
                                cancelTransfer = !progressEvent((int)(100 * total / fileSize), (int)total, (int)fileSize, ConvertReturnCode(retCode));
                                if (cancelTransfer)
                                {
                                    if (deviceRemoved)
                                    {
                                        throw new DeviceDetachedException(m_DeviceHandle, "Device removed"); 
                                    }
                                    // Cancellation follows the write path: the cancel is sent to
                                    // the device, and only a successful cancel produces a
                                    // TransferCancelled report.
                                    retCode = m_DeviceInterface.GN_USB_CancelReadWriteReq(m_DeviceIndex);
                                    if (retCode == GN_USB_RetCode.USB_RC_OK)
                                    {
                                        progressEvent((int)(100 * total / fileSize), (int)total, (int)fileSize, TransferStatus.TransferCancelled);
                                    }
                                    else
                                    {
                                        this.ThrowDeviceInterfaceException(retCode);
                                    }
                                }
                            }
                        }
                        else
                        {
                            this.ThrowDeviceInterfaceException(retCode);
                        }
                    }
                    while ((retCode == GN_USB_RetCode.USB_RC_TRANSFER_ONGOING) && (!cancelTransfer));
                }
                else
                {
                    // A size of 0 with USB_RC_OK also lands here. The mapping does not throw for
                    // OK, so the method returns null.
                    this.ThrowDeviceInterfaceException(retCode);
                }
            }
            return responseData;
        }

        /// <summary>
        /// Returns the path reported by the interface for this device index. It throws for any
        /// failing code that the exception mapping covers.
        /// </summary>
        public string GetUsbDevicePath()
        {
            string usbDevicePath;
            GN_USB_RetCode retCode = GN_USB_RetCode.USB_RC_OK;
            if (deviceRemoved)
            {
                throw new DeviceDetachedException(m_DeviceHandle, "Device removed"); 
            }

            lock (m_DeviceInterface)
            {
                retCode = this.m_DeviceInterface.GN_USB_UsbDevicePath(this.m_DeviceIndex, out usbDevicePath);
                if (retCode != GN_USB_RetCode.USB_RC_OK)
                {
                    this.ThrowDeviceInterfaceException(retCode);
                }

            }
            return usbDevicePath;
        }

        /// <summary>
        /// Exposes the shared interface object, which is also this class's lock object. Any caller
        /// that locks on it blocks every device call of the instances sharing it.
        /// </summary>
        public GNDeviceInterface GetDeviceInterface()
        {
            return m_DeviceInterface;
        }

    }
}
