/*
 * Each call re-reads openvrpaths.vrpath and builds the path under the first folder listed for its
 * key.
 */
using Newtonsoft.Json.Linq;

namespace Valve.VR.Extensions;

/// <summary>
/// SteamVR's folders, as OpenVR's paths file (LocalApplicationData/openvr/openvrpaths.vrpath)
/// names them: "runtime" holds the SteamVR install, "config" its configuration.
/// </summary>
public static class OpenVrPathHelper
{
    private static string PathsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvrpaths.vrpath");

    /// <summary>
    /// For example, {"config": ["D:\\VR\\config"]} gives D:\VR\config; a missing key or an empty
    /// array throws, and a missing paths file fails in File.ReadAllText.
    /// </summary>
    private static string FirstFolder(string key) =>
        (string)JObject.Parse(File.ReadAllText(PathsFile))[key]?.First ?? throw new InvalidOperationException($"No {key} folder in {PathsFile}");

    public static string GetVrMonitorPath() => Path.Combine(FirstFolder("runtime"), "bin", "win64", "vrmonitor.exe");

    public static string GetLighthouseDbPath() => Path.Combine(FirstFolder("config"), "lighthouse", "lighthousedb.json");

    public static string GetChaperoneInfoPath() => Path.Combine(FirstFolder("config"), "chaperone_info.vrchap");

    public static string GetLighthouseToolPath() =>
        Path.Combine(FirstFolder("runtime"), "tools", "lighthouse", "bin", "win64", "lighthouse_console.exe");
}
