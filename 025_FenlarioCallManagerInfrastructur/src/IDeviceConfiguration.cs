using System;
using System.Linq;
using System.Diagnostics;

namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// Contract for the attached device repository; implementations key devices by an integer
    /// handle and use minus one as the no-primary value.
    /// </summary>
    public interface IDeviceConfiguration
    {
        /// <summary>
        /// Gets or sets a handle for primary device attached 
        /// </summary>
        int HandleForPrimaryDeviceAttached
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Process ID for primary device attached 
        /// </summary>
        int PidForPrimaryDeviceAttached
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Selected Language by the user
        /// </summary>
        string CyviTecLanguageSelected
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Setting for showing Fenlario Call Manager during Call by the user
        /// </summary>
        bool FenlarioShowCallManagerDuringCall
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Top Most Form position
        /// </summary>
        bool TopMost
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Help process instance 
        /// </summary>
        Process OnlineHelpProcess
        {
            get;
            set;
        }

        /// <summary>
        /// StoreDeviceHandle routine is used to store the device handle
        /// When ever a new device is attached
        /// </summary>
        /// fDeviceHandle - handle for the device
        void StoreDeviceHandle(int fDeviceHandle);

        /// <summary>
        /// RemoveDeviceFromTheList routine is used to remove the devices that are 
        /// removed from the sytem. If any information is attached to the device should 
        /// also be reset such that the reattached device can use it.
        /// </summary>
        /// fDeviceHandle - handle for the device
        void RemoveDeviceFromTheList(int fDeviceHandle);

        /// <summary>
        /// SetDeviceConfigurationParameter routine is used to store device configuration parameters
        /// for the useful reference of Fenlario Call Manager.
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fDeviceConfigurationType - Type  of configuration that can be set
        /// fConfigurationData - Actual value to set the configuration type
        void SetDeviceConfigurationParameter(int fDeviceHandle, DeviceConfigurationType fDeviceConfigurationType,
                                             object fConfigurationData);

        /// <summary>
        /// GetDeviceConfigurationParameter routine is used to get the device configuration parameter
        /// from the device repository based on the device handle
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fDeviceConfigurationType - Type  of configuration that can be set
        /// Returns device configuration data of type object 
        object GetDeviceConfigurationParameter(int fDeviceHandle,
                                               DeviceConfigurationType fDeviceConfigurationType);

        /// <summary>
        /// StoreAttachedDevice routine stores the attached device reference for a given handle
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// fAttachedFenlarioDevice - attached device reference
        void StoreAttachedDevice(int fDeviceHandle, object fAttachedFenlarioDevice);

        /// <summary>
        /// GetAttachedDeviceWithHandle routine returns the attached device reference for a given handle.
        /// Fenlario device instance is required for a number of configuration details.
        /// </summary>
        /// fDeviceHandle - handle for the device
        /// Returns Device attached
        object GetAttachedDeviceWithHandle(int fDeviceHandle);

        /// <summary>
        /// GetAttachedDeviceWithPid routine returns the attached Device with a given Product ID.
        /// Fenlario device instance is required for a number of configuration details.
        /// </summary>
        /// pid - Product ID of the device attached
        /// Returns Device attached
        object GetAttachedDeviceWithPid(int pid);
    }
}
