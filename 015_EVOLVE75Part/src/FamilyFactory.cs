/*
 * Decides which device identifiers this headset family handles and builds a device plugin for
 * them. The class is exported through MEF as an IDeviceFamilyFactoryPart. Callers are expected to
 * ask CanCreateInstance and then CreateInstance, though CreateInstance repeats the check itself.
 * Accepted identifiers are USB ones with vendor 0x0b0e and one of four product ids, child
 * identifiers of the headset major type with subtype 61, and offline identifiers matching either
 * rule. Construction is handed to the shared IocContainer, which resolves the plugin with the
 * identifier passed in as a typed constructor argument.
 */
namespace EVOLVE75_Part
{
  #region Using Directives

  using System;
  using System.ComponentModel.Composition;
  using System.Reflection;

  using UsbDeviceInfo;
  using DeviceFamilyFactoryPartInterface;
  using DevicePluginInterface;
  using UsbHidDeviceIdentifierEx;
  using ChildDeviceIdentifierEx;
  using Autofac;

  #endregion

  [Export(typeof(IDeviceFamilyFactoryPart))]
  public class FamilyFactory : IDeviceFamilyFactoryPart
  {
    /// <summary>
    /// Major type and subtype values that child and offline identifiers are compared against in
    /// CanCreateInstance.
    /// </summary>
    public const int GNP_IDENT_TYPE_HEADSET = 1;
    public const int GNP_ID_DUBLIN_MID_BT_ANC = 61;

    #region Implementation of IDeviceFamilyFactoryPart

    public Guid Id 
    {
      // A new Guid is built on each read, but always from the same literal, so the value seen by
      // callers is constant.
      get { return new Guid("{2D3495B3-CDE3-4FE7-A35F-5CF91100B547}"); }
    }

    public Version Version 
    {
      // Reports the version of the assembly this factory is compiled into, so it follows the
      // assembly build rather than a value kept here.
      get { return Assembly.GetExecutingAssembly().GetName().Version; }
    }

    /// <summary>
    /// Tries the identifier kinds in order: USB, then child, then offline. A USB identifier with
    /// another vendor or an unlisted product is not rejected at once but falls through to the later
    /// checks.
    /// </summary>
    public bool CanCreateInstance(DeviceIdentifier deviceId)
    {
      UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
      if ( usbDeviceId != null && usbDeviceId.VendorId == 0x0b0e)
      {
        switch (usbDeviceId.ProductId)
        {
          case 0x097a:
          case 0x2465:
          case 0x2466:
          case 0x2467:
          {
            return true;
          }
        }
      }
      // check if child device supported
      ChildDeviceIdentifier childDeviceIdent = deviceId as ChildDeviceIdentifier;
      // Once an identifier is a child identifier, the answer is final. For example, major type 1
      // with subtype 61 is accepted, while major type 1 with subtype 60 returns false without
      // reaching the offline check.
      if (childDeviceIdent != null)
      {
        //only headset and type 61 supported currently
        if (childDeviceIdent.ChildDeviceMajorType == GNP_IDENT_TYPE_HEADSET && childDeviceIdent.ChildDeviceSubType == GNP_ID_DUBLIN_MID_BT_ANC)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      //"deviceId" is not specific enough as we don;t know the product type / no serial number
      OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
      if (offlineDeviceId != null)
      {
        // When both vendor and product are known, they alone decide. Vendor 0x0b0e with product
        // 0x2466 gives true, while vendor 0x0b0e with any unlisted product returns false here
        // without consulting the major and sub types.
        if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
        {
          if (offlineDeviceId.VendorId == 0x0b0e)
          {
            switch (offlineDeviceId.ProductId)
            {
              case 0x097a:
              case 0x2465:
              case 0x2466:
              case 0x2467:
                return true;
            }
          }
          return false;
        }

        // Only reached when vendor or product is missing; both nullable type fields must then
        // match the child rule, and a missing subtype ends in false.
        if (offlineDeviceId.MajorType != null && offlineDeviceId.MajorType == GNP_IDENT_TYPE_HEADSET)
        {
          if (offlineDeviceId.SubType != null && offlineDeviceId.SubType == GNP_ID_DUBLIN_MID_BT_ANC)
          {
            return true;
          }
        }
      }
      return false;
    }

    public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
    {
      // Returns null for identifiers that CanCreateInstance rejects, so an unsupported device
      // yields null rather than a resolve attempt.
      if (!CanCreateInstance(deviceId))
      {
        return null;
      }

      IDevicePlugin gnHeadsetsDevice = null;

      // If a HID identifier is also a UsbDeviceIdentifier, this branch must stay before the plain
      // USB one, or the plugin would be resolved with the USB-typed parameter instead.
      if (deviceId is UsbHidDeviceIdentifier)
      {
        UsbHidDeviceIdentifier asHidIdentifier = (UsbHidDeviceIdentifier)deviceId;
        // The TypedParameter gives the identifier to the container so that the resolved plugin's
        // constructor parameter of that type receives it; the branches differ only in that type.
        gnHeadsetsDevice = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbHidDeviceIdentifierEx), asHidIdentifier));
      }
      else if (deviceId is UsbDeviceIdentifier)
      {
        UsbDeviceIdentifier asUsbIdentifier = (UsbDeviceIdentifier)deviceId;
        gnHeadsetsDevice = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbDeviceIdentifier), asUsbIdentifier));
      }
      else if (deviceId is ChildDeviceIdentifier)
      {
        ChildDeviceIdentifierEx asChildIdentifier = (ChildDeviceIdentifierEx)deviceId;
        gnHeadsetsDevice = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(ChildDeviceIdentifierEx), asChildIdentifier));
      }
      else if (deviceId is OfflineDeviceIdentifier)
      {
        OfflineDeviceIdentifier asOfflineIdentifier = (OfflineDeviceIdentifier)deviceId;
        gnHeadsetsDevice = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(OfflineDeviceIdentifier), asOfflineIdentifier));
      }

      // Stays null only if none of the four identifier kinds matched.
      return gnHeadsetsDevice;
    }

    #endregion

  }
}
