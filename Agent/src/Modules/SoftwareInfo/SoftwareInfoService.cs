using System.Security.Cryptography;
using Agent.Models;
using Agent.Modules.bHaptics;
using Agent.Modules.Settings;
using Agent.Modules.VirtualDesktop;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;

namespace Agent.Modules.SoftwareInfo;

/// <summary>
/// What Echo reports of the station's software: the processes of Virtual Desktop and bHaptics
/// Player, the station's address, the builds' Tracking.ini and game manifests.
/// </summary>
public class SoftwareInfoService
{
    private const string ManifestName = "manifest.json";
    private readonly SettingsService _settingsService;
    private readonly ProcessesService _processesService;

    public SoftwareInfoService(SettingsService settingsService, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _processesService = processesService;
    }

    public ProcessDescriptor GetVirtualDesktopProcessDescriptor() =>
        GetWatchedProcessDescriptor(VirtualDesktopProcessInfo.Instance, VirtualDesktopProcessInfo.VirtualDesktopName);

    public ProcessDescriptor GetBhapticsPlayerProcessDescriptor() =>
        GetWatchedProcessDescriptor(BhapticsPlayerProcessInfo.Instance, BhapticsPlayerProcessInfo.BhapticsPlayerName);

    /// <summary>
    /// Returns null unless the watcher sees a process and ProcessesService also tracks one of that
    /// name.
    /// </summary>
    private ProcessDescriptor GetWatchedProcessDescriptor(AppProcessWatcher watcher, string name)
    {
        if (watcher?.Model.ProcessId is not null && _processesService.Processes.Values.Any(pd => pd.Name == name))
            return _processesService.ByName(name);
        return null;
    }

    public string GetIpAddress() => CommonProcessBehaviour.GetLocalIPAddress();

    /// <summary>The build's folder under BuildsPath, where its Tracking.ini and manifest live.</summary>
    public string PathToTrackingIni(string app, string build) =>
        Path.Combine(_settingsService.Settings.Item().BuildsPath, app, build);

    public string GetTrackingIniMD5(string app, string build)
    {
        var file = Path.Combine(PathToTrackingIni(app, build), "Tracking.ini");
        if (!File.Exists(file))
            return null;
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(MD5.HashData(stream));
    }

    /// <summary>"app/build" of each installed build that holds a manifest.</summary>
    public List<string> GetGameManifestList() =>
        (from app in Directory.GetDirectories(_settingsService.Settings.Item().BuildsPath)
            from build in Directory.GetDirectories(app)
            where File.Exists(Path.Combine(build, ManifestName))
            select Path.GetFileName(app) + "/" + Path.GetFileName(build)).ToList();

    public string GetGameManifest(string path, string version)
    {
        var file = Path.Combine(PathToTrackingIni(path, version), ManifestName);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    /// <summary>Copies the manifest of a listed "app/build" to manifest.json.bak beside it.</summary>
    public void BackupManifest(string path)
    {
        var file = Path.Combine(_settingsService.Settings.Item().BuildsPath, path, ManifestName);
        if (File.Exists(file))
            File.Copy(file, file + ".bak", true);
    }

    /// <summary>Writes the manifest of an installed build; false if that build is not installed.</summary>
    public bool UploadManifest(ManifestInfo manifestInfo)
    {
        var folder = PathToTrackingIni(manifestInfo.Path, manifestInfo.Version);
        if (!Directory.Exists(folder))
            return false;
        File.WriteAllText(Path.Combine(folder, ManifestName), manifestInfo.Manifest);
        return true;
    }
}
