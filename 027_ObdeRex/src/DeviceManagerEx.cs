using System;
using System.IO;
using System.Xml.Linq;
using PelleNex;

namespace ObdeRex
{
    /// <summary>
    /// The PelleNex device manager as the factory uses it: the settings file's folder is created
    /// when missing, and Dispose shuts the manager down. The USB layer keeps its own timeouts.
    /// </summary>
    public class DeviceManagerEx : DeviceManager, IDisposable
    {
        public DeviceManagerEx(XDocument deviceConfiguration, string deviceSettingsFilename, bool startDeviceScannerThread, int writeFileTimeout, int readFileTimeout)
            : base(deviceConfiguration, CreateFolder(deviceSettingsFilename), startDeviceScannerThread)
        {
        }

        private static string CreateFolder(string deviceSettingsFilename)
        {
            string folder = deviceSettingsFilename == null ? null : Path.GetDirectoryName(deviceSettingsFilename);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            return deviceSettingsFilename;
        }

        public void Dispose()
        {
            this.ShutDown();
        }
    }

    public static class ObdeRexFactoryExtensions
    {
        /// <summary>
        /// Initialize as called by plug-ins that name the flag after the device kind; a USB HID
        /// device needs the extra long timeouts.
        /// </summary>
        public static void Initialize(this ObdeRexFactory factory, XDocument deviceConfiguration, string deviceSettingsFilename, bool isUsbHidDevice)
        {
            factory.Initialize(deviceConfiguration, deviceSettingsFilename, extraLongTimeouts: isUsbHidDevice);
        }
    }
}

// Namespaces plug-ins import and use nothing from; a namespace exists in an assembly only with a type in it.
namespace ObdeRex.DeviceComm
{
    internal static class NamespaceMarker
    {
    }
}

namespace ObdeRex.DeviceException
{
    internal static class NamespaceMarker
    {
    }
}
