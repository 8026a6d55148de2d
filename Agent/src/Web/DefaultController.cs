/*
 * Serves the agent's general HTTP routes: liveness checks, a status snapshot, deletion of two
 * per-user game settings files, build and Tracking.ini downloads, and manifest operations that
 * pass through to SoftwareInfoService. The snapshot gathers cached hardware, OpenVR and media info
 * from AgentInfoService, the installed builds read from the builds folder, the two helper process
 * descriptors, the current download progress and the session game processes. The build download
 * routes block on BuildSyncService until the whole job ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.BuildSyncService;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.Settings;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Settings;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Agent.Web;

[ApiController]
[Route("Echo/")]
public class DefaultController : ControllerBase
{
    private readonly AgentInfoService _agentInfoService;
    private readonly SettingsService _settingsService;
    private readonly SoftwareInfoService _softwareInfoService;
    private readonly BuildSyncService _buildSyncService;
    private readonly ProcessRegistry _processRegistry;

    public DefaultController(AgentInfoService agentInfoService,
        SettingsService settingsService,
        SoftwareInfoService softwareInfoService,
        BuildSyncService buildSyncService,
        ProcessRegistry processRegistry)
    {
        _agentInfoService = agentInfoService;
        _settingsService = settingsService;
        _softwareInfoService = softwareInfoService;
        _buildSyncService = buildSyncService;
        _processRegistry = processRegistry;
    }

    [HttpGet]
    [Route("Hello")]
    public string Hello()
    {
        return "hello, world";
    }

    [HttpGet]
    [Route("Ping")]
    public bool Ping() => true;

    [HttpPost]
    [Route("Agentinfo")]
    public async Task<AgentInfo> AgentInfo(AgentSettings settings)
    {
        // An empty BuildsPath setting throws in GetInstalledVersions and, like any other failure
        // here, makes the route return null.
        try
        {
            var steamvrInfo = _agentInfoService.CurrentOpenVrInfo;
            var hardware = _agentInfoService.CurrentHardwareInfo;

            var installedVersions =
                GetInstalledVersions(_settingsService.Settings.Item().BuildsPath);

            var virtualDesktopProcess = _softwareInfoService.GetVirtualDesktopProcessDescriptor();
            var bHapticsPlayerProcess = _softwareInfoService.GetBhapticsPlayerProcessDescriptor();
            
            // GetCurrentDownload has no awaits, so Result does not block. The value is null when
            // no download is running.
            var downloadInfo = _buildSyncService.GetCurrentDownload().Result;

            // Only processes flagged as session instances are reported.
            var gameProcesses = _processRegistry.Processes.Values.Where(p => p.IsSessionInstance).ToList();
            
            return new AgentInfo
            {
                OpenVrInfo = steamvrInfo,
                InstalledVersions = installedVersions,
                VirtualDesktopProcess = virtualDesktopProcess,
                BhapticsPlayerProcess = bHapticsPlayerProcess,
                HardwareInfo = hardware,
                MediaInfo = _agentInfoService.CurrentMediaInfo,
                DownloadInfo = downloadInfo,
                GameProcesses = gameProcesses
            };
        }
        catch (Exception e)
        {
            Log.Error(e, "Error getting agentinfo");
            return null;
        }
    }


    [HttpGet]
    [Route("Deletecalibrationfile")]
    public bool DeleteCalibrationFile()
    {
        try
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var company = "Talmetia";
            var project = "Game";
            // File.Delete does not throw for a missing file, so that case still returns true. A
            // missing folder throws and returns false.
            System.IO.File.Delete(Path.Combine(path, company, project, "Calibrate.json"));
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error deleting Calibrate.json");
            return false;
        }
    }

    [HttpGet]
    [Route("Deletehubskinfile")]
    public bool DeleteHubSkinFile()
    {
        try
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var company = "Talmetia";
            var project = "Game";
            // Follows the same rules as DeleteCalibrationFile: true for a missing file, false if
            // the folder is missing.
            System.IO.File.Delete(Path.Combine(path, company, project, "HubSkin.json"));
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error deleting HubSkin.json");
            return false;
        }
    }

    [HttpGet]
    [Route("Downloadbuild/{app}/{build}/{hash}/{ip}")]
    public string DownloadBuild(string app, string build, string hash, string ip)
    {
        // The app name serves as both the server folder under builds/ and the local subfolder that
        // the zip is extracted into. Result blocks the request until the download, hash check and
        // extraction end, then returns Busy, Canceled, Error or Done.
        return _buildSyncService.Download(ip, "builds/" + app,build ?? "",
            _settingsService.Settings.Item().ServicePort, app, hash).Result;
    }
    [HttpGet]
    [Route("Downloadbuild/stop")]
    public bool StopDownloadBuild()
    {
        // Only signals cancellation; the blocked DownloadBuild request then reports the outcome.
        return _buildSyncService.Stop().Result;
    }
    
    [HttpGet]
    [Route("Downloadtrackingini/{ip}/{port}/{path}/{build}")]
    public void DownloadTrackingIni(string ip, string port, string path, string build)
    {
        // Wait blocks until the file is saved. A failure surfaces from this route as an
        // AggregateException.
        _buildSyncService.DownloadTrackingIni(ip, port, path, build).Wait();
    }

    /// <summary>
    /// Maps each app folder under the root to the names of its version subfolders. For example,
    /// App1 holding 1.0 and 1.1 plus an empty App2 give App1: [1.0, 1.1] and App2: []. Files at
    /// either level are ignored.
    /// </summary>
    private static Dictionary<string, List<string>> GetInstalledVersions(string rootFolder)
    {
        if (string.IsNullOrEmpty(rootFolder))
        {
            throw new ArgumentNullException(nameof(rootFolder));
        }

        var emptyResult = new Dictionary<string, List<string>>();

        // A missing root, or one without subfolders, yields an empty map rather than an exception.
        if (!Directory.Exists(rootFolder) || Directory.GetDirectories(rootFolder).Length == 0)
        {
            return emptyResult;
        }
        
        var appNames = Directory.EnumerateDirectories(rootFolder)
            .Select(r => new DirectoryInfo(r).Name);

        var result = new Dictionary<string, List<string>>();
        foreach (var appName in appNames)
        {
            var versions = Directory.GetDirectories(Path.Combine(rootFolder, appName))
                .Select(r => new DirectoryInfo(r).Name).ToList();

            result.Add(appName, versions);
        }

        return result;
    }
    [HttpGet]
    [Route("Gettrackingini/{app}/{build}/")]
    public string GetTrackingIniMd5(string app, string build)
    {
        return _softwareInfoService.GetTrackingIniMD5(app,build);
    }
    [HttpGet]
    [Route("GetGameManifest/{path}/{version}/")]
    public string GetGameManifest(string path, string version)
    {
        return _softwareInfoService.GetGameManifest(path, version);
    }
    [HttpGet]
    [Route("GetGameManifestlist")]
    public List<string> GetGameManifestList()
    {
        return _softwareInfoService.GetGameManifestList();
    }
    [HttpGet]
    [Route("GetIpAddress")]
    public string GetIpAddress() => _softwareInfoService.GetIpAddress();
    [HttpPost]
    [Route("BackupManifest")]
    public void BackupManifest([FromBody]string path) => _softwareInfoService.BackupManifest(path);
    [HttpPost]
    [Route("UploadManifest")]
    public bool UploadManifest([FromBody]ManifestInfo manifestInfo) => _softwareInfoService.UploadManifest(manifestInfo);
}
