/*
 * Decides which device identifiers this plugin accepts and builds a PluginDevice for each accepted
 * one. CreateInstance repeats the CanCreateInstance check itself and returns null for anything
 * rejected. For an accepted identifier it picks the PluginDevice constructor that matches the
 * identifier's runtime type. Version and Id describe the factory, not a device.
 */
using System;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace Stealth
{
  /// <summary>
  /// The MEF Export lets a composition container find this class as an IDeviceFamilyFactoryPart
  /// without any direct reference to it.
  /// </summary>
  [Export(typeof(IDeviceFamilyFactoryPart))]
  class FamilyFactory : IDeviceFamilyFactoryPart
  {
    public bool CanCreateInstance(DeviceIdentifier deviceId)
    {
      UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
      // A live USB identifier is accepted only for vendor ID 2830 with product ID 2402 or 2403;
      // any other USB identifier falls through to the type checks below.
      if (usbDeviceId != null && usbDeviceId.VendorId == 2830)
      {
        switch (usbDeviceId.ProductId)
        {
          case 2402:
          case 2403:
            return true;
        }
      }

      // Offline identifiers match on whichever field pair is present: vendor 2830 with product
      // 2403 only (2402 is not accepted here), or major type 1 with subtype 38. An offline
      // identifier never reaches the child check below.
      OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
      if (offlineDeviceId != null)
      {
        // If the offline device identifier contains a USB VID and PID, use these values to identify the device
        if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
        {
          if (offlineDeviceId.VendorId.Value == 2830 && offlineDeviceId.ProductId.Value == 2403)
            return true;
        }

        // If the offline device identifier contains a Major type and Subtype, use these values to identify the device
        if (offlineDeviceId.MajorType != null && offlineDeviceId.SubType != null)
        {
          if (offlineDeviceId.MajorType.Value == 1 && offlineDeviceId.SubType.Value == 38)
            return true;
        }

        return false;
      }

      ChildDeviceIdentifier childDeviceId = deviceId as ChildDeviceIdentifier;
      if (childDeviceId != null)
      {
        // Both nullable fields must be present; major type 1 with subtype 38 is accepted whatever
        // the parent device is.
        if (childDeviceId.ChildDeviceMajorType != null && childDeviceId.ChildDeviceMajorType == 1)
        {
          if (childDeviceId.ChildDeviceSubType != null && childDeviceId.ChildDeviceSubType == 38)
            return true;
        }
      }

      return false;
    }

    public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
    {
      IDevicePlugin device = null;
      if (CanCreateInstance(deviceId))
      {
        // This test runs first so that an identifier that is both HID and plain USB reaches the
        // HID constructor, which opens the device, and not the USB one, which only sets
        // update-mode flags.
        if (deviceId is UsbHidDeviceIdentifier)
        {
          UsbHidDeviceIdentifier usbHidDeviceIdentifier = deviceId as UsbHidDeviceIdentifier;
          device = new PluginDevice(usbHidDeviceIdentifier);
        }
        else if (deviceId is UsbDeviceIdentifier)
        {
          UsbDeviceIdentifier usbDeviceIdentifier = deviceId as UsbDeviceIdentifier;
          device = new PluginDevice(usbDeviceIdentifier);
        }
        else if (deviceId is OfflineDeviceIdentifier)
        {
          OfflineDeviceIdentifier offlineDeviceIdentifier = deviceId as OfflineDeviceIdentifier;
          device = new PluginDevice(offlineDeviceIdentifier);
        }
        else if (deviceId is ChildDeviceIdentifier)
        {
          ChildDeviceIdentifier childDeviceIdentifier = deviceId as ChildDeviceIdentifier;
          device = new PluginDevice(childDeviceIdentifier);
        }
      }
      // Null when the check fails or no branch matches; a constructor may also throw, for example
      // when a child device never attaches.
      return device;
    }

    public Version Version
    {
      // The version of the assembly that contains this factory.
      get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
    }

    public Guid Id
    {
      // A new Guid is built on each read, but it always holds the same fixed value.
      get { return new Guid("08F8FBDA-263C-4595-9B7B-75B50003B69F"); }
    }
  }
}
