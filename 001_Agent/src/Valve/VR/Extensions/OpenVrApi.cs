using Agent.Models.SteamVR;
using Valve.VR.Model;

namespace Valve.VR.Extensions;

// Skeleton: the SteamVR issue fills it.
public class OpenVrApi
{
    public IEnumerable<TrackedDevice> TrackedDevices => throw new NotImplementedException();

    public HmdMatrix34_t? GetDevicePose(string serialNumber) => throw new NotImplementedException();

    public static void SetZeroPoseAndPlayArea(HmdMatrix34_t pose, float[] area, float[][] bounds) => throw new NotImplementedException();

    public HmdMatrix34_t? SetZeroPoseAndPlayAreaWithControllers(float[] area, float[][] bounds) => throw new NotImplementedException();

    public bool SetMultiverseData(MultiverseData data) => throw new NotImplementedException();

    public bool ResetMultiverse() => throw new NotImplementedException();
}
