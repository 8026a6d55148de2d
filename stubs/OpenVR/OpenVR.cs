// Stand-in for OpenVR's binding and the SteamVR runtime (a host program): to be filled by the
// SteamVR issue with the members OpenVrApi calls.
namespace Valve.VR;

public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
}

public enum ETrackedDeviceClass
{
    Invalid = 0,
    HMD = 1,
    Controller = 2,
    GenericTracker = 3,
    TrackingReference = 4,
    DisplayRedirect = 5
}
