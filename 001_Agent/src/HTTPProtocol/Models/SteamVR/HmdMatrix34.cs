using Valve.VR;

namespace HTTPProtocol.Models.SteamVR;

// Skeleton: the SteamVR issue fills it.
public class HmdMatrix34
{
    public static HmdMatrix34 FromHmdMatrix34_t(HmdMatrix34_t m) => throw new NotImplementedException();
}
