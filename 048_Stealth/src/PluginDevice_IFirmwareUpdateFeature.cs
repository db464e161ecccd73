/*
 * Adds the firmware update properties: a fixed update-check address that is always offered, and
 * two flags that only the USB and HID constructors set.
 */
using System;
using DevicePluginInterface;

namespace Stealth
{
  public partial class PluginDevice
  {
    public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

    public Uri FirmwareUpdateCheckUrl { get { return new Uri("https://www.fenlario.com/firmwareinfo_0962.xml"); } }

    public bool CanStartFirmwareUpdate { get; private set; }

    public bool IsInFirmwareUpdateMode { get; private set; }
  }
}
