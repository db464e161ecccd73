using System;
using System.Xml.Linq;
using DeviceApi;
using PelleNex;

namespace ObdeRex
{
    /// <summary>
    /// DeviceFactory for creating IDevices based on a DeviceManagerEx
    /// </summary>
    public class ObdeRexFactory : IDeviceFactory, IDisposable
    {
        private DeviceManagerEx deviceManagerEx;

        /*
         * Some device interfaces need more time in certain circumstances, so this Initialize method
         * makes it possible to use the extra long timeouts.
         */
        public void Initialize(XDocument deviceConfiguration, string deviceSettingsFilename, bool extraLongTimeouts = false)
        {
            const int defaultWriteFileTimeout = 1500;
            const int defaultReadFileTimeout = 8000;
            const int extraLongWriteFileTimeout = 20000;
            const int extraLongReadFileTimeout = 20000;
            // Defaults apply unless extraLongTimeouts is set, which raises both to 20000: write
            // goes from 1500 to 20000 and read from 8000 to 20000.
            var writeFileTimeout = defaultWriteFileTimeout;
            var readFileTimeout = defaultReadFileTimeout;
            if (extraLongTimeouts)
            {   
                writeFileTimeout = extraLongWriteFileTimeout;
                readFileTimeout = extraLongReadFileTimeout;
            }
            // Both values are forwarded unchanged to DeviceManagerEx.
            Initialize(deviceConfiguration, deviceSettingsFilename, writeFileTimeout, readFileTimeout);
        }

        /// <summary>
        /// Creates a DeviceManagerEx without collecting device specific settings
        /// </summary>
        /// <param name="deviceConfiguration">Xml representation of fenlarioConfiguration.xml</param>
        /// <param name="deviceSettingsFilename">Path to a deviceconfiguration.xml file containing deviceid specific information. May be null. 
        /// The file is optional and if it isn't present it will be created when needed</param>
        public void Initialize(XDocument deviceConfiguration, string deviceSettingsFilename, int writeFileTimeout, int readFileTimout)
        {
            deviceManagerEx = new DeviceManagerEx(deviceConfiguration, deviceSettingsFilename, false, writeFileTimeout, readFileTimout);
        }


        public IDevice CreateInstance(string usbDevicePath)
        {
            // Stays null both when Initialize has not run and when no native device matches
            // usbDevicePath, so callers must check the result.
            IDevice device = null;
            if (deviceManagerEx != null)
            {
                var nativeDevice = deviceManagerEx.GetDevice(usbDevicePath);
                if (nativeDevice != null)
                {
                    // Each successful call creates a new ObdeRex wrapper.
                    device = new ObdeRex(nativeDevice);
                }
            }
            return device;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Does nothing if Initialize was never called.
            if (deviceManagerEx != null)
            {
                deviceManagerEx.Dispose();
            }
        }

        #endregion
    }
}
