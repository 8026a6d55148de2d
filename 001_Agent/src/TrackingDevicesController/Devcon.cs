namespace TrackingDevicesController;

// Skeleton: the SteamVR issue fills it.
public class Devcon
{
    public Devcon(string root)
    {
    }

    public Task<List<Device>> GetDevicesAsync(string pattern) => throw new NotImplementedException();

    public Task DisableAsync(Device device) => throw new NotImplementedException();

    public Task EnableAsync(Device device) => throw new NotImplementedException();

    public class Device
    {
        public string Id { get; set; }
    }
}
