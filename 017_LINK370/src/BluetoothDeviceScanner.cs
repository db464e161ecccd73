/*
 * Tracks the Bluetooth devices known to one USB dongle over a GnProtocol link: it reads the
 * dongle's paired-device database into a list and runs discovery searches. Each event packet from
 * the link is put on the work queue and then, under the shared plugin lock, routed by its first
 * data byte to a handler that updates search results or connection state, or that reads the whole
 * pairing list again when a database record changes. Changes to the pairing list are found by
 * comparing Bluetooth addresses between the old and new lists, and are raised as deleted, paired
 * and updated events. StartSearch stops any running search before it sends a new one, and
 * IsSearching stays true until the dongle reports that the search is complete. Dispose detaches
 * from the link and sets it to null, after which queued handlers and later search calls return
 * early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using Autofac;
using BluetoothLowEnergyDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface.Types;
using GnProtocol;
using LINK370.Helpers;
using UsbHidDeviceIdentifierEx;
using ILogger = LINK370.Helpers.ILogger;

namespace LINK370
{
    /// <summary>
    /// Three locks are used: the plugin lock is shared with the caller and guards use of the link,
    /// and one private lock each guards the pairing list and the search results. Public events are
    /// raised while the matching lock is held.
    /// </summary>
    public class BluetoothDeviceScanner : IBluetoothDeviceScannerFeature, INotifyPropertyChanged, IBluetoothDeviceScannerInternal
    {
        /// <summary>
        /// Dispose sets this to null, and every path that checks it under devicePluginLock treats
        /// null as disposed.
        /// </summary>
        private IGnProtocol gnp;
        /// <summary>
        /// Every request packet built here is sent to this GnProtocol address.
        /// </summary>
        private readonly byte gnpDestinationAddress = 1;
        private readonly string dongleName;
        private readonly string dongleSerialNumber;
        private readonly ILogger logger;
        private readonly IWorkQueue workQueue;
        private readonly UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id;
        /// <summary>
        /// This lock comes from the constructor, so other code holding the same object is
        /// serialized with packet handling and with sending search commands.
        /// </summary>
        private readonly object devicePluginLock;
        /// <summary>
        /// Guards pairingList. ReadPairingListRecord takes it again while ReadPairingList already
        /// holds it, and that works because C# lock is reentrant for the same thread.
        /// </summary>
        private readonly object pairingListLock;
        private readonly object deviceSearchResultListLock;
        /// <summary>
        /// Not readonly because ReadPairingList swaps in a whole new list instead of editing this
        /// one.
        /// </summary>
        private List<BluetoothDeviceInfo> pairingList;
        /// <summary>
        /// Each entry is keyed by its 12-character hex Bluetooth address. StartSearch empties it,
        /// OnSearchResult adds to it, and OnSearchResultName only updates entries that are already
        /// in it.
        /// </summary>
        private readonly List<SearchResultInfo> deviceSearchResults;
        private bool isSearching;

        public BluetoothDeviceScanner(
            IGnProtocol gnp,
            object devicePluginLock,
            IWorkQueue workQueue,
            ParentDongleInfo dongleInfo,
            UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            // The logger comes from the global container and not from a parameter, so it must be
            // registered before any scanner is built.
            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("LINK 370: BluetoothDeviceScanner constructor");
            this.gnp = gnp;
            this.dongleName = dongleInfo.Name;
            this.dongleSerialNumber = dongleInfo.SerialNumber;
            this.workQueue = workQueue;
            this.id = id;
            this.devicePluginLock = devicePluginLock;
            this.pairingListLock = new object();
            this.deviceSearchResultListLock = new object();
            this.pairingList = new List<BluetoothDeviceInfo>();
            this.deviceSearchResults = new List<SearchResultInfo>();
            DefaultSearchTimeout = 0;
            // The subscription is made before the first read, so events that arrive during the
            // initial read are queued and handled once the lock is free.
            gnp.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
            // Runs synchronously, so the constructor blocks until the whole database walk has been
            // answered or has failed.
            ReadPairingList();
        }

        #region IBluetoothDeviceScannerFeature

        public event BluetoothDeviceEventHandler DevicePaired;

        public event BluetoothDeviceEventHandler DeviceDeleted;

        public event BluetoothDeviceEventHandler PairedDeviceUpdated;

        public event BluetoothDeviceEventHandler PairedDeviceConnectionStateChanged;

        public event BluetoothDeviceSearchResultEventHandler DeviceSearchResult;

        /// <summary>
        /// Each call returns a new read-only wrapper over the result of Clone, taken while
        /// pairingListLock is held so it does not overlap with ReadPairingList replacing the list.
        /// </summary>
        public ReadOnlyCollection<BluetoothDeviceInfo> PairingList
        {
            get
            {
                lock (this.pairingListLock)
                {
                    return new ReadOnlyCollection<BluetoothDeviceInfo>(this.pairingList.Clone());
                }
            }
        }

        /// <summary>
        /// Built the same way as PairingList, but under the search-result lock.
        /// </summary>
        public ReadOnlyCollection<SearchResultInfo> DeviceSearchResults
        {
            get
            {
                lock (this.deviceSearchResultListLock)
                {
                    return new ReadOnlyCollection<SearchResultInfo>(this.deviceSearchResults.Clone());
                }
            }
        }

        public int DefaultSearchTimeout { get; }

        public bool SupportsStartSearch => true;

        /// <summary>
        /// CanStartSearch and CanStopSearch have no change notifications of their own; they follow
        /// IsSearching, which does.
        /// </summary>
        public bool CanStartSearch => !IsSearching;

        public bool SupportsStopSearch => true;

        public bool CanStopSearch => IsSearching;

        public bool IsSearching
        {
            get
            {
                return this.isSearching;
            }

            // Raises PropertyChanged only on a real change. From OnSearchComplete this happens on
            // the work-queue thread, not on the caller's thread.
            private set
            {
                if (this.isSearching != value)
                {
                    this.isSearching = value;
                    NotifyPropertyChanged("IsSearching");
                }
            }
        }

        /// <summary>
        /// Set by StartSearch, sent back by StopSearch as its flag byte, and reset to None when the
        /// dongle reports completion.
        /// </summary>
        public SearchType SearchType { get; private set; }

        /// <summary>
        /// Does no work on the thread that raised the event; it only queues a closure. The closure
        /// reads args when it runs, not when it is queued.
        /// </summary>
        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs args)
        {
            logger.Write("LINK 370: OnGnProtocolEventPacketReceived");
            Action work = delegate
              {
                  lock (devicePluginLock)
                  {
                      // Dispose may have run between queueing and execution, so this is checked
                      // under the same lock used by the search calls.
                      if (gnp == null)
                      {
                          logger.Write("LINK 370: OnGnProtocolEventPacketReceived - Device disposed");
                          return;
                      }

                      // Only PacketIn packets carry device sub-commands; every other command is
                      // dropped silently.
                      if (args.Packet.Command != (byte)GnpDeviceCommand.PacketIn)
                      {
                          return;
                      }

                      if (args.Packet.Data == null || args.Packet.Data.Length == 0)
                      {
                          return;
                      }

                      // The first data byte selects the handler, and each handler gets the full
                      // array with that byte still at index 0. Link-status changes and unknown
                      // sub-commands are ignored.
                      switch ((GnpDeviceSubCommand)args.Packet.Data[0])
                      {
                          case GnpDeviceSubCommand.SearchResult:
                              OnSearchResult(args.Packet.Data);
                              break;
                          case GnpDeviceSubCommand.SearchComplete:
                              OnSearchComplete(args.Packet.Data);
                              break;
                          case GnpDeviceSubCommand.SearchResultName:
                              OnSearchResultName(args.Packet.Data);
                              break;
                          case GnpDeviceSubCommand.DeviceStatus:
                              OnDeviceStatus(args.Packet.Data);
                              break;
                          case GnpDeviceSubCommand.DbRecordChanged:
                              OnDbRecordChanged(args.Packet.Data);
                              break;
                          case GnpDeviceSubCommand.AclLinkStatusChange:
                          case GnpDeviceSubCommand.ScoLinkStatusChange:
                              break;
                      }
                  }
              };

            workQueue.AddWork(work);
        }

        /// <summary>
        /// Any SearchComplete packet ends the search state, whatever its payload, and it is the
        /// only place IsSearching goes back to false.
        /// </summary>
        private void OnSearchComplete(byte[] data)
        {
            logger.Write(string.Format("LINK 370: OnSearchComplete - Data (including sub command) {0}", BitConverter.ToString(data).Replace("-", string.Empty)));
            IsSearching = false;
            SearchType = SearchType.None;
        }

        /// <summary>
        /// Expected layout: byte 0 sub-command, bytes 2 to 7 the address, byte 8 validity flags,
        /// byte 9 RSSI, byte 10 major type, byte 11 identifier. The length must be at least 14.
        /// </summary>
        private void OnSearchResult(byte[] data)
        {
            logger.Write(string.Format("LINK 370: OnSearchResult - Data (including subcommand){0}", BitConverter.ToString(data).Replace("-", string.Empty)));
            if (data == null || data.Length < 14)
            {
                logger.Write("LINK 370: OnSearchResult - invalid byte array length");
                return;
            }

            // The six address bytes become twelve uppercase hex digits, so bytes 00 1A 7D DA 71 13
            // give "001A7DDA7113".
            var bluetoothAddress = BitConverter.ToString(data, 2, 6).Replace("-", string.Empty);

            // Rejects an address made of one repeated character, such as "FFFFFFFFFFFF".
            if (string.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress.Distinct().Count() == 1)
            {
                logger.Write(string.Format("LINK 370: OnSearchResult - invalid bluetooth address: {0}", bluetoothAddress));
                return;
            }

            GnpSearchResultValidityFlags validityFlags = (GnpSearchResultValidityFlags)data[8];

            lock (this.deviceSearchResultListLock)
            {
                // A repeated result for a known address updates the existing entry in place, so
                // fields that earlier packets set stay set unless the new flags replace them.
                var newDeviceSearchResult =
                    this.deviceSearchResults.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress) ??
                        new SearchResultInfo
                        {
                            BluetoothAddress = bluetoothAddress,
                            BluetoothName = string.Empty,
                            Rssi = 0,
                            ParentName = this.dongleName,
                            ParentSerialNumber = this.dongleSerialNumber
                        };

                // Each field is copied only when its validity bit is set. The RSSI byte is read
                // unsigned, so it ranges from 0 to 255 here.
                if (validityFlags.HasFlag(GnpSearchResultValidityFlags.Bit0))
                {
                    newDeviceSearchResult.Rssi = (int)data[9];
                }

                if (validityFlags.HasFlag(GnpSearchResultValidityFlags.Bit1))
                {
                    newDeviceSearchResult.MajorType = data[10];
                }

                if (validityFlags.HasFlag(GnpSearchResultValidityFlags.Bit2))
                {
                    newDeviceSearchResult.Identifier = data[11];
                }

                // Adds the entry only if it is new. An existing entry was already changed in place
                // above.
                if (this.deviceSearchResults.All(d => d.BluetoothAddress != bluetoothAddress))
                {
                    this.deviceSearchResults.Add(newDeviceSearchResult);
                }

                // Subscribers get a clone, so they cannot change the stored entry. The event runs
                // while the search-result lock is held.
                DeviceSearchResult?.Invoke(this, newDeviceSearchResult.Clone() as SearchResultInfo);
            }
        }

        private void OnSearchResultName(byte[] data)
        {
            logger.Write(string.Format("LINK 370: OnSearchResultName - Data (including sub command) {0}", BitConverter.ToString(data).Replace("-", string.Empty)));
            // Byte 8 is the name length, and the packet must be exactly that long plus 9: a length
            // byte of 5 needs 14 bytes, with the name in bytes 9 to 13.
            if (data == null || data.Length < 9 || data.Length != data[8] + 9)
            {
                logger.Write("LINK 370: OnSearchResultName - invalid data length");
                return;
            }

            var bluetoothAddress = BitConverter.ToString(data, 2, 6).Replace("-", string.Empty);
            if (string.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress.Distinct().Count() == 1)
            {
                logger.Write(string.Format("LINK 370: OnSearchResultName - invalid bluetooth address: {0}", bluetoothAddress));
                return;
            }

            lock (this.deviceSearchResultListLock)
            {
                var newDeviceSearchResult =
                    this.deviceSearchResults.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress);
                // A name packet for an address that no earlier search result added is logged and
                // dropped; no entry is created from the name alone.
                if (newDeviceSearchResult == null)
                {
                    logger.Write(string.Format("LINK 370: OnSearchResultName - no device found with bluetooth address: {0}", bluetoothAddress));
                    return;
                }

                try
                {
                    // The try block also covers the event call, so an exception thrown by a
                    // subscriber is logged here instead of reaching the work queue.
                    newDeviceSearchResult.BluetoothName = Encoding.UTF8.GetString(data, 9, data[8]);
                    logger.Write(string.Format("LINK 370: OnSearchResultName response = {0}", newDeviceSearchResult.BluetoothName));

                    DeviceSearchResult?.Invoke(this, newDeviceSearchResult.Clone() as SearchResultInfo);
                }
                catch (Exception ex)
                {
                    logger.Write(string.Format("LINK 370: OnSearchResultName Exception = {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Expected layout: byte 1 device type, bytes 2 to 7 the address, byte 8 connection state,
        /// byte 10 device flags, byte 11 GnProtocol address. The length must be at least 12.
        /// </summary>
        private void OnDeviceStatus(byte[] data)
        {
            logger.Write(string.Format("LINK 370: OnDeviceStatus - Data (including sub command) {0}", BitConverter.ToString(data).Replace("-", string.Empty)));
            if (data == null || data.Length < 12)
            {
                logger.Write("LINK 370: OnDeviceStatus - invalid data length");
                return;
            }

            GnpDeviceTypeFlags deviceType = (GnpDeviceTypeFlags)data[1];
            string bluetoothAddress = BitConverter.ToString(data, 2, 6).Replace("-", string.Empty);
            GnpConnectionState connectionState = (GnpConnectionState)data[8];
            GnpDeviceFlags deviceFlags = (GnpDeviceFlags)data[10];
            byte gnpAddress = data[11];

            if (string.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress.Length != 12 || bluetoothAddress.Distinct().Count() == 1)
            {
                logger.Write(string.Format("LINK 370: OnDeviceStatus - invalid bluetooth address: {0}", bluetoothAddress));
                return;
            }

            logger.Write(string.Format(
                                        "LINK 370: OnDeviceStatus - received: btaddr = {0}, btType = {1}, connectionStatus = {2}, deviceFlags = {3}, gnpAddress = {4}",
                                        bluetoothAddress,
                                        deviceType,
                                        connectionState,
                                        deviceFlags,
                                        gnpAddress));

            lock (this.pairingListLock)
            {
                // Status updates are applied only to devices in the pairing list. A status for any
                // other address is logged and ignored.
                var pairedDeviceToUpdate = this.pairingList.FirstOrDefault(d => d.BluetoothAddress == bluetoothAddress);

                if (pairedDeviceToUpdate == null)
                {
                    logger.Write("LINK 370: OnDeviceStatus - Could not locate device in pairing list.");
                    return;
                }

                // The conversion gets the previous state together with the reported state and
                // GnProtocol address, so the new state can depend on what the device was before.
                pairedDeviceToUpdate.ConnectionInfo.ConnectionState = ScannerHelper.ConvertGnpDeviceStatusToConnectionState(
                    pairedDeviceToUpdate.ConnectionInfo.ConnectionState,
                    connectionState,
                    gnpAddress);
                pairedDeviceToUpdate.ConnectionInfo.GnpAddress = gnpAddress;
                pairedDeviceToUpdate.ConnectionInfo.ConnectionType = BluetoothConnectionType.Classic;

                if (pairedDeviceToUpdate.ConnectionInfo.ConnectionState == BluetoothConnectionState.ConnectionActive)
                {
                    // Give the upper layers a chance to open an audio device because
                    // some platforms are really slow at this.
                    Thread.Sleep(1000);
                }

                // When the state is ConnectionActive, this event is raised only after the delay
                // above. The pairing-list lock and the plugin lock stay held throughout, so other
                // queued work waits as well.
                this.PairedDeviceConnectionStateChanged?.Invoke(
                    this,
                    pairedDeviceToUpdate.Clone() as BluetoothDeviceInfo);
            }
        }

        /// <summary>
        /// The payload is checked only for a minimum length of 4 and is not parsed further; any
        /// record change leads to a full reread of the database.
        /// </summary>
        private void OnDbRecordChanged(byte[] data)
        {
            logger.Write(string.Format("LINK 370: OnDbRecordChanged - Data (including sub command) {0}", BitConverter.ToString(data).Replace("-", string.Empty)));
            if (data == null || data.Length < 4)
            {
                logger.Write("LINK 370: OnDbRecordChanged - invalid data length");
                return;
            }

            ReadPairingList();
        }

        /// <summary>
        /// Walks the dongle database as a chain: each record reply names the index of the next one,
        /// starting from (0, 0) and ending when the next index is (0xFF, 0xFF). Runs from the
        /// constructor and from OnDbRecordChanged.
        /// </summary>
        private void ReadPairingList()
        {
            lock (this.pairingListLock)
            {
                try
                {
                    logger.Write("LINK 370: ReadPairingList");

                    List<BluetoothDeviceInfo> newPairingList = new List<BluetoothDeviceInfo>();

                    byte[] index = { 0, 0 };
                    while (index[0] != 0xFF || index[1] != 0xFF)
                    {
                        // Set to the end marker before each read, so a read that fails before the
                        // reply's next index is copied ends the loop instead of asking for the
                        // same index again.
                        byte[] nextIndex = { 0xFF, 0xFF };
                        var newPairableDevice = ReadPairingListRecord(index, nextIndex);

                        index[0] = nextIndex[0];
                        index[1] = nextIndex[1];

                        // A record that was rejected after its next index was read still moves the
                        // walk forward; it just leaves no entry.
                        if (newPairableDevice != null)
                        {
                            newPairingList.Add(newPairableDevice);
                        }
                    }

                    // Devices are matched only by address: an address missing from the new list is
                    // deleted, and an address missing from the old list is newly paired.
                    var deletedDevices = new List<BluetoothDeviceInfo>();
                    if (this.pairingList.Count > 0)
                    {
                        deletedDevices.AddRange(this.pairingList.Where(
                            pairedDevice => newPairingList.All(
                                d => d.BluetoothAddress != pairedDevice.BluetoothAddress)));
                    }

                    var newDevices = new List<BluetoothDeviceInfo>();
                    if (newPairingList.Count > 0)
                    {
                        newDevices.AddRange(newPairingList.Where(
                            pairedDevice => this.pairingList.All(
                                d => d.BluetoothAddress != pairedDevice.BluetoothAddress)));
                    }

                    // The swap happens only after the whole walk succeeds. If an exception is
                    // thrown during the walk, the old list stays as it was and no events are
                    // raised.
                    this.pairingList = newPairingList;

                    // Events go out in this order: deletions, new pairings, then an update for
                    // every device in the new list, including the ones just reported as paired.
                    foreach (var device in deletedDevices)
                    {
                        logger.Write(string.Format("LINK 370: ReadPairingList - Device deleted - {0} {1}", device.BluetoothAddress, device.BluetoothName));
                        DeviceDeleted?.Invoke(this, device.Clone() as BluetoothDeviceInfo);
                    }

                    foreach (var device in newDevices)
                    {
                        logger.Write(string.Format("LINK 370: ReadPairingList - Device paired - {0} {1}", device.BluetoothAddress, device.BluetoothName));
                        DevicePaired?.Invoke(this, device.Clone() as BluetoothDeviceInfo);
                    }

                    foreach (var device in this.pairingList)
                    {
                        logger.Write(string.Format("LINK 370: ReadPairingList - Device updated - {0} {1}", device.BluetoothAddress, device.BluetoothName));
                        PairedDeviceUpdated?.Invoke(this, device.Clone() as BluetoothDeviceInfo);
                    }
                }
                catch (Exception ex)
                {
                    logger.Write(string.Format("LINK 370: ReadPairingList Exception = {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Reads one database record and, for a device that is not offline, its name. It writes the
        /// reply's next index into nextIndex and returns null for bad arguments, a short reply, an
        /// invalid address, or a record the check below skips.
        /// </summary>
        public BluetoothDeviceInfo ReadPairingListRecord(byte[] index, byte[] nextIndex)
        {
            // Reentrant when called from ReadPairingList, which already holds this lock.
            lock (this.pairingListLock)
            {
                if (index == null || index.Length != 2 || nextIndex == null || nextIndex.Length != 2)
                {
                    return null;
                }

                BluetoothDeviceInfo pairedDevice = new BluetoothDeviceInfo();

                logger.Write(string.Format("LINK 370: ReadPairingListRecord - Send GET_DB_RECORD - index ({0}, {1})", index[0], index[1]));

                GnpPacket reqPacket = new GnpPacket
                                          {
                                              Command = (byte)GnpDeviceCommand.PacketIn,
                                              DestinationAddress = gnpDestinationAddress,
                                              Type = GnpPacket.PacketType.Request,
                                              Data = new[]
                                                        {
                                                            (byte)GnpDeviceSubCommand.GetDbRecord,
                                                            index[0],
                                                            index[1]
                                                        }
                                          };

                logger.Write(string.Format("LINK 370: Send ReadPairingListRecord - Raw - Main cmd = 0x0D, Data (including sub command) = {0}", BitConverter.ToString(reqPacket.Data).Replace("-", string.Empty)));
                var rspPacket = gnp.SendGnProtocolPacketAndWaitForResponse(reqPacket);
                // The reply must have at least 17 bytes: bytes 1 and 2 are the next index, then
                // state, flags, type, a six-byte address at 7 to 12, the GnProtocol address, major
                // type, identifier, and database flags at 16.
                if (rspPacket == null || rspPacket.Data == null || rspPacket.Data.Length < 17)
                {
                    logger.Write("LINK 370: ReadPairingListRecord - invalid data length");
                    return null;
                }

                // The next index is stored before any of the checks below, so records rejected
                // later still let the caller move on.
                nextIndex[0] = rspPacket.Data[1];
                nextIndex[1] = rspPacket.Data[2];
                logger.Write(string.Format("LINK 370: ReadPairingListRecord - GNP_DEVICE_GET_DB_RECORD reply (including sub command): {0}",
                    BitConverter.ToString(rspPacket.Data).Replace("-", string.Empty)));
                GnpConnectionState deviceStatus = (GnpConnectionState)rspPacket.Data[3];
                GnpDeviceFlags deviceFlags = (GnpDeviceFlags)rspPacket.Data[5];
                GnpDeviceTypeFlags deviceTypeFlags = (GnpDeviceTypeFlags)rspPacket.Data[6];
                string bluetoothAddress = BitConverter.ToString(rspPacket.Data, 7, 6).Replace("-", string.Empty);
                byte gnpAddress = rspPacket.Data[13];
                byte majorType = rspPacket.Data[14];
                byte identifier = rspPacket.Data[15];
                GnpDeviceDatabaseRecordFlags deviceDatabaseFlags = (GnpDeviceDatabaseRecordFlags)rspPacket.Data[16];

                if (string.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress.Length != 12 || bluetoothAddress.Distinct().Count() == 1)
                {
                    logger.Write("LINK 370: ReadPairingListRecord - invalid BluetoothAddress");
                    return null;
                }


                // Records with 0xFE in either the major type byte or the identifier byte are
                // skipped.
                if (majorType == 0xFE || identifier == 0xFE)
                {
                    return null;
                }

                string bluetoothName = string.Empty;

                // The name is asked only of a device that is not offline; an offline record keeps
                // its address, type and state with an empty name.
                if (deviceStatus != GnpConnectionState.Offline)
                {
                    logger.Write(string.Format("LINK 370: ReadPairingListRecord - GNP_DEVICE_GET_DB_NAME - index ({0}, {1})", index[0], index[1]));

                    reqPacket = new GnpPacket
                    {
                        Command = (byte)GnpDeviceCommand.PacketIn,
                        DestinationAddress = gnpDestinationAddress,
                        Type = GnpPacket.PacketType.Request,
                        Data = new[]
                                    {
                                        (byte)GnpDeviceSubCommand.GetDbName,
                                        index[0],
                                        index[1],
                                    }
                    };

                    var namePacket = this.gnp.SendGnProtocolPacketAndWaitForResponse(reqPacket);

                    try
                    {
                        // The name is taken from byte 3 to the end of the reply. A reply of 3
                        // bytes or fewer leaves the name empty.
                        if (namePacket != null && namePacket.Data != null && namePacket.Data.Length > 3)
                        {
                            bluetoothName = Encoding.UTF8.GetString(namePacket.Data, 3, namePacket.Data.Length - 3);
                        }
                        else
                        {
                            logger.Write("LINK 370: ReadPairingListRecord - GNP_DEVICE_GET_DB_NAME - invalid response data.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write(string.Format("LINK 370: ReadPairingListRecord Exception = {0}", ex.Message));
                    }
                }

                logger.Write(string.Format("LINK 370: ReadPairingList - reply: btaddr = {0}, btName = {1}, btType = {2}, deviceStatus = {3}, deviceFlags = {4}, gnpAddress = {5}, majorType = {6}, identifier = {7}, deviceDatabaseFlags {8}", bluetoothAddress, bluetoothName, deviceTypeFlags, deviceStatus, deviceFlags, gnpAddress, majorType, identifier, deviceDatabaseFlags));
                
                // Each record is stamped with the parent dongle's identity, so events and lists
                // can be traced back to this dongle.
                pairedDevice.ParentUsbHidDeviceInfo = UsbHidDeviceHelper.CreateDongleUsbHidDeviceInfo(this.id);
                pairedDevice.ParentName = this.dongleName;
                pairedDevice.ParentSerialNumber = this.dongleSerialNumber;
                pairedDevice.MajorType = majorType;
                pairedDevice.Identifier = identifier;
                pairedDevice.BluetoothAddress = bluetoothAddress;
                pairedDevice.BluetoothName = bluetoothName;
                pairedDevice.ConnectionInfo.ConnectionState = ScannerHelper.ConvertGnpDeviceStatusToConnectionState(
                    pairedDevice.ConnectionInfo.ConnectionState,
                    deviceStatus,
                    gnpAddress);
                pairedDevice.ConnectionInfo.GnpAddress = gnpAddress;
                pairedDevice.ConnectionInfo.ConnectionType = BluetoothConnectionType.Classic;

                return pairedDevice;
            }
        }

        /// <summary>
        /// Stops any running search, clears the earlier results, and then sends the new search. The
        /// search type and the timeout are each sent as a single byte.
        /// </summary>
        public void StartSearch(SearchType newSearchType, int timeout)
        {
            try
            {
                logger.Write(string.Format("LINK 370: StartSearch, searchType = {0}, timeout = {1}", newSearchType, timeout));

                StopSearch();

                lock (this.deviceSearchResultListLock)
                {
                    this.deviceSearchResults.Clear();
                }

                // The cast keeps only the low 8 bits in the default unchecked context, so a
                // timeout of 300 goes out as 44.
                byte btSearchFlags = (byte)newSearchType;
                var reqPacket = new GnpPacket
                {
                    Command = (byte)GnpDeviceCommand.PacketIn,
                    DestinationAddress = gnpDestinationAddress,
                    Type = GnpPacket.PacketType.NotificationWithNoResponse,
                    Data = new[]
                            {
                                (byte)GnpDeviceSubCommand.StartSearch,
                                btSearchFlags,
                                (byte)timeout,
                            }
                };

                logger.Write(string.Format("LINK 370: Send START_SEARCH - Raw - Main cmd = 0x0D, Data (including sub command) = {0}", BitConverter.ToString(reqPacket.Data).Replace("-", string.Empty)));
                lock (this.devicePluginLock)
                {
                    // After Dispose this returns without setting IsSearching, so the scanner still
                    // reports that it is not searching.
                    if (gnp == null)
                    {
                        return;
                    }

                    gnp.SendGnProtocolPacketAndWaitForResponse(reqPacket);
                }
                
                // Set only after the send returns. If the send throws, the catch logs and rethrows
                // with IsSearching unchanged.
                IsSearching = true;

                SearchType = newSearchType;
            }
            catch (Exception ex)
            {
                logger.Write(string.Format("LINK 370: StartSearch Exception = {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Does nothing unless a search is running. It sends the current SearchType back as the
        /// flag byte and leaves IsSearching set; only the dongle's SearchComplete packet clears it.
        /// </summary>
        public void StopSearch()
        {
            try
            {
                if (CanStopSearch)
                {
                    byte btSearchFlags = (byte)SearchType;
                    var reqPacket = new GnpPacket
                    {
                        Command = (byte)GnpDeviceCommand.PacketIn,
                        DestinationAddress = gnpDestinationAddress,
                        Type = GnpPacket.PacketType.NotificationWithNoResponse,
                        Data = new[] 
                                { 
                                    (byte)GnpDeviceSubCommand.StopSearch,
                                    btSearchFlags,
                                }
                    };

                    logger.Write(string.Format("LINK 370: StopSearch -  searchFlags = {0}", btSearchFlags));

                    logger.Write(string.Format("LINK 370: Send STOP_SEARCH - Raw - Main cmd = 0x0D, Data (including sub command) = {0}", BitConverter.ToString(reqPacket.Data).Replace("-", string.Empty)));
                    lock (this.devicePluginLock)
                    {
                        if (gnp == null)
                        {
                            return;
                        }

                        gnp.SendGnProtocolPacketAndWaitForResponse(reqPacket);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write(string.Format("LINK 370: StopSearch Exception = {0}", ex.Message));
                // Rethrows after logging, so StartSearch also fails when the stop command fails.
                throw;
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Internal, so other code in the assembly can raise PropertyChanged for this instance.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Removes the packet handler before clearing the link. Work already queued still runs, but
        /// stops at its null check.
        /// </summary>
        public void Dispose()
        {
            this.gnp.GnProtocolEventPacketReceived -= this.OnGnProtocolEventPacketReceived;
            this.gnp = null;
        }

        #endregion

        #endregion
    }
}
