namespace TrackingDevicesController;

// Skeleton: the SteamVR issue fills it.
public class LighthouseConsole
{
    public Task<bool> ShutdownTracker(string serialNumber, string toolPath) => throw new NotImplementedException();
}
