using System;

using UsbHidDeviceInterface;

namespace UsbHidTelephonyDevice
{
    /// <summary>
    /// Class to instantiate a TelephonyDevice instance with a given IUsbHidDevice.
    /// </summary>
    public static class TelephonyDeviceFactory
    {
        /// <summary>
        /// Create an instance of a TelephonyDevice for the provided IUsbHidDevice.
        /// Returns null if the IUsbHidDevice is not a telephony device.
        /// </summary>
        public static ITelephonyDevice CreateInstance(IUsbHidDevice usbHidDevice)
        {
            TelephonyDevice telephonyDevice = null;

            // Any exception from reading the product id, constructing a handler or probing its
            // capabilities is swallowed, so the caller gets null. This includes a null
            // usbHidDevice.
            try
            {
                switch (usbHidDevice.ProductId)
                {
                    case 0x2100:   // GN2100
                        telephonyDevice = new GN2100(usbHidDevice);
                        break;

                    case 0x8120:   // GN8120
                        telephonyDevice = new GN8120(usbHidDevice);
                        break;

                    // Both product ids share one handler class.
                    case 0x9350:   // GN9350
                    case 0x9330:   // GN9330
                        telephonyDevice = new GN93X0(usbHidDevice);
                        break;

                    // These product ids use the generic handler like the default case, but with
                    // false as the second constructor argument instead of true.
                    case 0x245D:
                    case 0x245E:
                    case 0xA345:
                    case 0xA346:
                        telephonyDevice = new TelephonyDevice(usbHidDevice, false);
                        break;

                    default:
                        telephonyDevice = new TelephonyDevice(usbHidDevice, true);
                        break;
                }

                // Devices reporting neither hook state nor QD connection state are disposed and
                // reported as null, whichever handler was chosen.
                if (!telephonyDevice.IsHookStateSupported &&
                    !telephonyDevice.IsQDConnectionStateSupported)
                {
                    // All supported devices are expected to support hook state.
                    // Some devices are expected to support QD state.
                    // If a device does not support any of these, it is not a telephony device,
                    // and null is returned as a telephone device instance.
                    telephonyDevice.Dispose();
                    telephonyDevice = null;
                }
            }
            catch (Exception)
            {
            }

            // Null means either not a telephony device or a failure while creating it.
            return telephonyDevice;
        }
    }
}
