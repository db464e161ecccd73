/*
 * Exposes a dongle's pairing list and its search for devices in range, as read-only collections
 * plus events for each change and search result. Callers can test the Supports and Can properties
 * before StartSearch or StopSearch. SearchType is a flags enum, so Classic | LowEnergy asks for
 * both kinds.
 */
using System;
using System.Collections.ObjectModel;
using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace BluetoothLowEnergyDongleFeatureInterface
{
	/// <summary>
	/// The dongle's pairing list and its search for devices in range.
	/// </summary>
	public interface IBluetoothDeviceScannerFeature : IDisposable
	{
		event BluetoothDeviceEventHandler DevicePaired;

		event BluetoothDeviceEventHandler DeviceDeleted;

		event BluetoothDeviceEventHandler PairedDeviceUpdated;

		event BluetoothDeviceEventHandler PairedDeviceConnectionStateChanged;

		event BluetoothDeviceSearchResultEventHandler DeviceSearchResult;

		ReadOnlyCollection<BluetoothDeviceInfo> PairingList { get; }

		ReadOnlyCollection<SearchResultInfo> DeviceSearchResults { get; }

		int DefaultSearchTimeout { get; }

		bool SupportsStartSearch { get; }

		bool CanStartSearch { get; }

		bool SupportsStopSearch { get; }

		bool CanStopSearch { get; }

		bool IsSearching { get; }

		SearchType SearchType { get; }

		void StartSearch(SearchType searchType, int timeout);

		void StopSearch();
	}
}
