using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
	/// <summary>
	/// An interface for the device plugin.
	/// </summary>
	public interface IDevicePlugin : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// The device identifier.
		/// </summary>
		DeviceIdentifier Id { get; }

		/// <summary>
		///	Gets the product name. 
		/// </summary>
		string ProductName { get; }

		/// <summary>
		/// Value indicating whether the name of an audio file whch plays typical sound effects is supported.
		/// </summary>
		bool HasAudioName { get; }

		/// <summary> 
		/// Gets the name of the audio file. Depending on whetehr there is an audio file or not specific sound effects is played, 
		/// for example when the device is connected. 
		/// </summary>
		string AudioName { get; }

		/// <summary>
		/// In the future this will be a helper for displaying the thumbnail image that relates to the device plugin. Currently, the client
		/// determines the image by looking up the file name in the VeldazoItem.xml that follows the installer. So the thumbnail image is not used at all.
		/// </summary>
		Uri ThumbnailImageUri { get; }

		/// <summary>
		/// In the future this will be a helper for displaying the thumbnail image that relates to the device plugin. Currently, the client
		/// determines the image by looking up the file name in the VeldazoItem.xml that follows the installer. So the thumbnail image is not used at all.
		/// </summary>
		Uri FullSizeImageUri { get; }

		/// <summary />
		bool SupportsFirmwareVersion { get; }

		/// <summary />
		Version FirmwareVersion { get; }

		/// <summary>
		/// A callback that the device plugin can invoke when a recoverable exception occurs in the worker thread.
		/// </summary>
		event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

		/// <summary />
		bool SupportsSerialNumber { get; }

		/// <summary />
		string SerialNumber { get; }

		/// <summary />
		bool SupportsSoftphoneIntegration { get; }

		/// <summary />
		List<SoftphoneInfo> AvailableSoftphones { set; }

		/// <summary>
		/// Softphone identifier
		/// </summary>
		Guid SoftphoneInFocus { get; }

		/// <summary />
		bool SupportsUsbConnection { get; }

		/// <summary />
		bool IsUsbConnected { get; }

		/// <summary />
		bool SupportsBluetoothConnection { get; }

		/// <summary />
		bool IsBluetoothConnected { get; }

		// Device Plugin Settings

		/// <summary>
		/// Updates the setting values from the device (only valid for devices).
		/// </summary>
		void UpdateSettingsFromDevice();

		/// <summary />
		IDevicePluginSettings Settings { get; }

		/// <summary />
		void SetSetting(Guid id, IBaseSettingValue newValue);

		/// <summary />
		void ApplySettings();

		/// <summary />
		bool HasUnsavedChanges();

		/// <summary />
		void Invoke(Guid id);

		/// <summary />
		bool IsBusy { get; }

		/// <summary />
		List<int> ProtectedParameterIds { set; }

		/// <summary />
		bool SupportsResetSettingsToDefaultValues { get; }

		/// <summary />
		void ResetSettingsToDefaultValues();

		/// <summary />
		void ResetDevicePassword();
	}
}
