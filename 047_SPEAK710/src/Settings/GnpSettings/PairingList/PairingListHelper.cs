/*
 * Keeps a cached list of Bluetooth devices paired with the device, and reads, compares and deletes
 * its entries over the GN protocol. ReadPairingListRecord fetches one record. It sends a request
 * for a two-byte index and returns the address, plus a name from a second request, and it writes
 * the index of the next record into the caller's array. Callers start at index 0,0 and walk until
 * the next index comes back as 0xFF,0xFF. ReadPairingList rebuilds the cache this way and raises
 * DevicePaired or DeviceDeleted for the difference. DeletePairingListRecord walks the same chain
 * and sends a delete control packet for each record with the matching address. One lock object
 * guards the cache and every record read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using SPEAK710.Helpers;
using GnProtocol;
using Autofac;

namespace SPEAK710.Settings.GnpSettings.PairingList
{
    /// <summary>
    /// Detailed information about bluetooth device.
    /// </summary>
    public class BluetoothDeviceInfo:ICloneable
    { 
       /// <summary>
        /// Gets or sets Bluetooth friendly name.
        /// </summary>
        public string BluetoothName { get; set; }
        
        /// <summary>
        /// Gets or sets Bluetooth address.
        /// </summary>
        public string BluetoothAddress { get; set; }

        /// <summary>
        /// Returns a shallow copy. Both properties are immutable strings, so setting a property on
        /// the copy leaves the original unchanged. ReadPairingList hands these copies to event
        /// handlers so they cannot alter cached entries.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    class PairingListHelper : IPairingListHelper
    {
        #region Private members
        private ILogger logger;
        private IGnProtocol gnProtocol;
        private byte gnpDestinationAddress;
        /// <summary>
        /// Guards pairingList and serializes record reads. ReadPairingList takes it and then calls
        /// ReadPairingListRecord, which takes it again on the same thread; this works because C#
        /// lock is reentrant.
        /// </summary>
        private object pairingListLock;
        /// <summary>
        /// Cached result of the last successful ReadPairingList walk. It starts empty, so the first
        /// read reports every device it finds as paired.
        /// </summary>
        private List<BluetoothDeviceInfo> pairingList;
        #endregion

        #region Public events

        /// <summary>
        /// Occurs when new device was paired in device.
        /// </summary>
        public event BluetoothDeviceEventHandler DevicePaired;
        /// <summary>
        /// Occurs when paired device information was deleted in device.
        /// </summary>
        public event BluetoothDeviceEventHandler DeviceDeleted;

        #endregion

        #region Public Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PairingListHelper"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public PairingListHelper(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            // The logger is resolved from the global Autofac container, so that container must be
            // built before this helper is created, or Resolve throws.
            this.logger = IocContainer.Container.Resolve<ILogger>();
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;
            this.pairingList = new List<BluetoothDeviceInfo>();
            this.pairingListLock = new object();
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Gets pairing list.
        /// </summary>
        public ReadOnlyCollection<BluetoothDeviceInfo> PairingList
        {
            get
            {
                lock (pairingListLock)
                {
                    // The collection is built under the lock, so a concurrent ReadPairingList
                    // cannot swap the list while it is being copied.
                    return new ReadOnlyCollection<BluetoothDeviceInfo>(pairingList.Clone()); 
                }
            }
        }
        /// <summary>
        /// Reads pairing list.
        /// </summary>
        /// <remarks>
        /// Fires <see cref="DevicePaired"/> and <see cref="DeviceDeleted"/> if needed.
        /// </remarks>
        public void ReadPairingList()
        {
            lock (pairingListLock)
            {
                try
                {
                    logger.Write("SPEAK 710: ReadPairingList");

                    List<BluetoothDeviceInfo> newPairingList = new List<BluetoothDeviceInfo>();
                    // A new byte array is all zeros, so the walk starts at index 0,0.
                    byte[] pairingListIndex = new byte[2];

                    // The pair 0xFF,0xFF ends the walk. Example: a record at 0,0 whose reply
                    // points to 0,1, and a reply for 0,1 that carries 0xFF,0xFF, give exactly two
                    // iterations.
                    while (pairingListIndex[0] != 0xFF || pairingListIndex[1] != 0xFF)
                    {
                        // Preset to 0xFF,0xFF because ReadPairingListRecord returns early without
                        // touching nextIndex when the reply is missing or shorter than 17 bytes.
                        // The preset then ends the loop instead of rereading the same index
                        // forever. A record rejected for its address has already filled nextIndex,
                        // so the walk continues past it.
                        byte[] nextPairingListIndex = new byte[2] { 0xFF, 0xFF };
                        var record = ReadPairingListRecord(pairingListIndex, nextPairingListIndex);
                        pairingListIndex[0] = nextPairingListIndex[0];
                        pairingListIndex[1] = nextPairingListIndex[1];
                        if (record != null)
                        {
                            newPairingList.Add(record);
                        }
                    }

                    List<BluetoothDeviceInfo> deletedDevices = new List<BluetoothDeviceInfo>();
                    if (pairingList.Count > 0)
                    {
                        // Devices are matched only by BluetoothAddress. An old entry whose address
                        // is absent from the new list counts as deleted, and a device whose name
                        // alone changed raises no event.
                        deletedDevices.AddRange(pairingList.Where(pairedDevice => newPairingList.All(d => d.BluetoothAddress != pairedDevice.BluetoothAddress)));
                    }
                    List<BluetoothDeviceInfo> newDevices = new List<BluetoothDeviceInfo>();
                    if (newPairingList.Count > 0)
                    {
                        // The mirror test: entries whose address was not in the old cache count as
                        // newly paired.
                        newDevices.AddRange(newPairingList.Where(pairedDevice => pairingList.All(d => d.BluetoothAddress != pairedDevice.BluetoothAddress)));
                    }
                    // The cache is replaced before any handler runs, so a handler reading
                    // PairingList sees the new state. If the walk throws before this point, the
                    // catch keeps the old cache and no events are raised.
                    pairingList = newPairingList;

                    foreach (var deletedDevice in deletedDevices)
                    {
                        logger.Write($"SPEAK 710: ReadPairingList - Device deleted - {deletedDevice.BluetoothAddress} {deletedDevice.BluetoothName}");
                        // Deleted events are raised before paired events, still inside the lock,
                        // and each handler gets a clone rather than the cached entry.
                        DeviceDeleted?.Invoke(this, deletedDevice.Clone() as BluetoothDeviceInfo);
                    }

                    foreach (var bluetoothDevice in newDevices)
                    {
                        logger.Write($"SPEAK 710: ReadPairingList - Device paired - {bluetoothDevice.BluetoothAddress} {bluetoothDevice.BluetoothName}");
                        DevicePaired?.Invoke(this, bluetoothDevice.Clone() as BluetoothDeviceInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so a caller cannot tell a failed read
                    // from an unchanged list.
                    logger.Write($"SPEAK 710: ReadPairingList Exception = {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Sends a delete for every record whose address equals the given one. The cache is not
        /// changed here, so the removal shows up as a DeviceDeleted event only on the next
        /// ReadPairingList.
        /// </summary>
        public void DeletePairingListRecord(string bluetoothAddress)
        {
            try
            {
                logger.Write($"SPEAK 710: DeletePairingListRecord - Bluetooth address = {bluetoothAddress}");

                // The address must be in the 12-character form that ReadPairingListRecord builds
                // (uppercase hex without separators), because the match below is an exact string
                // comparison. For example, 001122AABBCC can match, but 00:11:22:AA:BB:CC is
                // rejected here.
                if (string.IsNullOrEmpty(bluetoothAddress) ||  bluetoothAddress.Length != 12)
                {
                    logger.Write("SPEAK 710: DeletePairingListRecord - invalid data length");
                    return;
                }

                byte[] pairingListIndex = new byte[2];

                while (pairingListIndex[0] != 0xFF || pairingListIndex[1] != 0xFF)
                {
                    byte[] nextPairingListIndex = new byte[2] { 0xFF, 0xFF };
                    // This method takes no lock of its own. Each record read takes and releases
                    // the lock, so the cache can change between steps of the walk.
                    var record = ReadPairingListRecord(pairingListIndex, nextPairingListIndex);

                    // A match does not stop the walk, so several records with the same address
                    // each get a delete packet.
                    if (record != null && bluetoothAddress == record.BluetoothAddress)
                    {
                        logger.Write($"SPEAK 710: DeletePairingListRecord - GNP_DEVICE_DELETE_DB_RECORD - index[0] = {pairingListIndex[0]}, index[1] = {pairingListIndex[1]}");

                        // The packet carries the index of the record just read, not the next
                        // index.
                        var gnpPacketToSend = new GnpPacket()
                        {
                            Command = 0x0D,
                            DestinationAddress = gnpDestinationAddress,
                            Type = GnpPacket.PacketType.Control,
                            Data = new byte[] { 0x2A, pairingListIndex[0], pairingListIndex[1] }
                        };

                        logger.Write($"SPEAK 710: Send DeletePairingListRecord - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(gnpPacketToSend.Data).Replace("-", String.Empty)}");
                        gnProtocol.SendGnProtocolPacketAndWaitForResponse(gnpPacketToSend);
                    }

                    // The walk continues from the next index that was returned with the record,
                    // read before any delete was sent.
                    pairingListIndex[0] = nextPairingListIndex[0];
                    pairingListIndex[1] = nextPairingListIndex[1];
                }
            }
            catch (Exception ex)
            {
                logger.Write($"SPEAK 710: DeletePairingListRecord Exception = {ex.Message}");
                // Unlike ReadPairingList, errors here are logged and then rethrown to the caller.
                throw;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets a bluetooth device
        /// </summary>
        /// <param name="index">Pairing list index to read.</param>
        /// <param name="nextIndex">Pairing list index of next device in pairing list in device.</param>
        /// <returns>He device in the pairing list.</returns>
        private BluetoothDeviceInfo ReadPairingListRecord(byte[] index, byte[] nextIndex)
        {
            lock (pairingListLock)
            {
                // Both arrays must hold exactly two bytes. Otherwise null is returned with
                // nextIndex untouched, and the caller's 0xFF,0xFF preset then ends its walk.
                if ((index == null || index.Length != 2) || (nextIndex == null || nextIndex.Length != 2))
                {
                    return null;
                }

                BluetoothDeviceInfo deviceInfo = new BluetoothDeviceInfo();

                logger.Write($"SPEAK 710: ReadPairingListRecord - Send GET_DB_RECORD - index ({index[0]}, {index[1]})");
                var gnpPacketToSend = new GnpPacket()
                {
                    Command = 0x0D,
                    DestinationAddress = gnpDestinationAddress,
                    Type = GnpPacket.PacketType.Request,
                    Data = new byte[] { 0x28, index[0], index[1] }
                };

                logger.Write($"SPEAK 710: Send ReadPairingListRecord - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(gnpPacketToSend.Data).Replace("-", String.Empty)}");
                var receivedPacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(gnpPacketToSend);
                // A null response, or data shorter than 17 bytes, returns null before nextIndex is
                // written.
                if (receivedPacket?.Data == null || receivedPacket.Data.Length < 17)
                {
                    logger.Write("SPEAK 710: ReadPairingListRecord - invalid data length");
                    return null;
                }
                // Bytes 1 and 2 of the reply give the next record's index. They are copied into
                // the caller's array before the address check, so a rejected record does not stop
                // the walk.
                nextIndex[0] = receivedPacket.Data[1];
                nextIndex[1] = receivedPacket.Data[2];

                logger.Write($"SPEAK 710: ReadPairingListRecord - GNP_DEVICE_GET_DB_RECORD reply (including sub command): {BitConverter.ToString(receivedPacket.Data).Replace("-", String.Empty)}");

                // The six bytes at offsets 7 to 12 become a 12-character uppercase hex string. For
                // example, bytes 00 11 22 AA BB CC give 001122AABBCC.
                string bluetoothAddress = BitConverter.ToString(receivedPacket.Data, 7, 6).Replace("-", String.Empty);
                // An address made of one repeated character, such as FFFFFFFFFFFF, is rejected.
                if (string.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress.Length != 12 || bluetoothAddress.Distinct().Count() == 1)
                {
                    logger.Write("SPEAK 710: ReadPairingListRecord - invalid BluetoothAddress");
                    return null;
                }
                logger.Write($"SPEAK 710: ReadPairingListRecord - GNP_DEVICE_GET_DB_NAME - index ({index[0]}, {index[1]})");

                var gnpPacketToSendName = new GnpPacket()
                {
                    Command = 0x0D,
                    DestinationAddress = gnpDestinationAddress,
                    Type = GnpPacket.PacketType.Request,
                    Data = new byte[] { 0x32, index[0], index[1] }
                };

                // The name lookup never fails the record. The outer catch swallows a failed send
                // without logging it, the inner catch logs a failed decode, and in both cases the
                // name stays empty.
                string bluetoothName = string.Empty;
                try
                {
                    var receivedPacketName = gnProtocol.SendGnProtocolPacketAndWaitForResponse(gnpPacketToSendName);

                    try
                    {
                        if (receivedPacketName?.Data != null && receivedPacketName.Data.Length > 3)
                        {
                            // The name is decoded as UTF-8 from byte 3 to the end of the reply; a
                            // reply of 3 bytes or fewer leaves it empty.
                            bluetoothName = Encoding.UTF8.GetString(receivedPacketName.Data, 3, receivedPacketName.Data.Length - 3);
                        }
                        else
                        {
                            logger.Write("SPEAK 710: ReadPairingListRecord - GNP_DEVICE_GET_DB_NAME - invalid response data.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write($"SPEAK 710: ReadPairingListRecord Exception = {ex.Message}");
                    }
                }
                catch (Exception)
                {
                }

                deviceInfo.BluetoothAddress = bluetoothAddress;
                // An empty name falls back to the address, so every returned record has a
                // non-empty BluetoothName.
                deviceInfo.BluetoothName = string.IsNullOrEmpty(bluetoothName) ? bluetoothAddress : bluetoothName;
                return deviceInfo;
            }
        }
        #endregion
    }
}
