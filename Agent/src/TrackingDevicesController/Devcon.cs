using System.Diagnostics;

namespace TrackingDevicesController;

/// <summary>
/// Windows' device console, devcon.exe in root: lists the devices ("find") and disables or enables
/// one by its instance id.
/// </summary>
public class Devcon
{
    private readonly string _devconPath;

    public Devcon(string root)
    {
        _devconPath = Path.Combine(root, "devcon.exe");
    }

    /// <summary>Each device is a line "instance id : name" of the listing.</summary>
    public async Task<List<Device>> GetDevicesAsync(string pattern) =>
        (await RunAsync("find", pattern)).Split('\n').Where(line => line.Contains(" : "))
            .Select(line => new Device { Id = line[..line.IndexOf(" : ")].Trim() }).ToList();

    public Task DisableAsync(Device device) => RunAsync("disable", "@" + device.Id);

    public Task EnableAsync(Device device) => RunAsync("enable", "@" + device.Id);

    /// <summary>Returns devcon's output; throws when it fails.</summary>
    private async Task<string> RunAsync(params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(_devconPath, args) { RedirectStandardOutput = true });
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"devcon {string.Join(' ', args)} failed: {output}");
        return output;
    }

    public class Device
    {
        public string Id { get; set; }
    }
}
