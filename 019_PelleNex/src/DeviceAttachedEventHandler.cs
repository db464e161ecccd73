/*
 * Callback signature that receives the Device object that was attached.
 */
namespace PelleNex
{
    public delegate void DeviceAttachedEventHandler(Device attachedDevice);
}
