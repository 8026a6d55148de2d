using System.Diagnostics;

namespace TrackingDevicesController;

/// <summary>SteamVR's lighthouse console, run with a command line.</summary>
public class LighthouseConsole
{
    /// <summary>Powers off the tracker with that serial; true when the console exits cleanly.</summary>
    public async Task<bool> ShutdownTracker(string serialNumber, string toolPath)
    {
        using var process = Process.Start(toolPath, new[] { "/serial", serialNumber, "poweroff" });
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    }
}
