namespace Valve.VR.Extensions;

// Skeleton: the SteamVR issue fills it.
public static class HmdMatrix34Helper
{
    public static HmdMatrix34_t RotateZeroPose(HmdMatrix34_t pose) => throw new NotImplementedException();
}
