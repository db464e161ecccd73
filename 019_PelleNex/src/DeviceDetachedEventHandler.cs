/*
 * Callback signature that receives the Device object that was detached.
 */
namespace PelleNex
{
    public delegate void DeviceDetachedEventHandler(Device detachedDevice);
}
