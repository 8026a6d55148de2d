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

    public string PathToTrackingIni(string app, string build) => throw new NotImplementedException();

    public string GetTrackingIniMD5(string app, string build) => throw new NotImplementedException();

    public List<string> GetGameManifestList() => throw new NotImplementedException();

    public string GetGameManifest(string path, string version) => throw new NotImplementedException();

    public void BackupManifest(string path) => throw new NotImplementedException();

    public bool UploadManifest(ManifestInfo manifestInfo) => throw new NotImplementedException();
}
