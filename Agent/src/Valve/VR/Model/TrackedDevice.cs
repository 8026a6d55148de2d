/*
 * One OpenVR device: its serial and its device class.
 */
namespace Valve.VR.Model;

public class TrackedDevice
{
    public string SerialNumber { get; set; }
    public ETrackedDeviceClass Type { get; set; }
}
