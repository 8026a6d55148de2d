/*
 * Start shuts down any running SteamVR, launches the ALVR launcher, then waits for the SteamVR
 * watcher to report a process id and returns the matching descriptor from ProcessesService. The
 * result distinguishes four cases: a launch failure, a timeout, a SteamVR process that runs but is
 * not tracked, and success. Stop only stops SteamVR.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.SteamVR;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Agent.Web;

[ApiController]
[Route("Alvr/")]
public class AlvrController : ControllerBase
{
    private readonly ProcessesService _processesService;
    private readonly SteamVRService _vrService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;
    private readonly ILogger log = Log.ForContext(typeof(AlvrController));
    private const string AlvrInstallLocation = "C:\\Program Files\\ALVR";
    private const string AlvrLauncherName = "ALVR Launcher.exe";
    private readonly string AlvrLauncherPath = Path.Combine(AlvrInstallLocation, AlvrLauncherName);
    /// <summary>
    /// Wait limit in milliseconds for SteamVR to appear after the launcher starts.
    /// </summary>
    private int startTimeout = 10000;

    public AlvrController(ProcessesService processesService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo)
    {
        _processesService = processesService;
        _vrService = vrService;
        _steamVRProcessInfo = steamVRProcessInfo;
    }

    [HttpGet]
    [Route("Start")]
    public async Task<StartProcessResult> Start()
    {
        if (_steamVRProcessInfo.Watcher.Model.ProcessId != null)
        {
            _vrService.StopSteamVRProc();
        }
        var proc = new ProcessDescriptor()
        {
            Name = AlvrLauncherName,
            Path = AlvrLauncherPath,
            Args = ""
        };
        var result = _processesService.StartProcess(proc, false);
        if (result.Error != StartProcessError.None)
        {
            log.Information("Error starting alvr launcher " + result.ErrorText);
            return result;
        }
        var sw = new System.Diagnostics.Stopwatch();
        sw.Start();
        // Polls every 500 ms, so about 20 checks fit in the 10000 ms limit.
        while (_steamVRProcessInfo.Watcher.Model.ProcessId == null)
        {
            if (sw.ElapsedMilliseconds >= startTimeout)
                break;
            await Task.Delay(500);
        }
        sw.Stop();
        ProcessDescriptor descriptor = null;
        // The watcher can see SteamVR even when ProcessesService has no descriptor for it. That
        // case becomes ProcessNotFound.
        if (_steamVRProcessInfo.Watcher.Model.ProcessId != null
            && _processesService.Processes.Values.Any(p => p.Name == SteamVRService.SteamVRProcessName))
        {
            descriptor = _processesService.ByName(SteamVRService.SteamVRProcessName);
        }

        // Elapsed time is tested first, so reaching 10000 ms reports StartTimeoutExpired even if
        // the id was seen on the last check.
        return sw.ElapsedMilliseconds >= startTimeout
            ? new StartProcessResult { Error = StartProcessError.StartTimeoutExpired, ErrorText = "Start steamvr timeout", ProcessDescriptor = null }
            : descriptor is null ? new StartProcessResult { Error = StartProcessError.ProcessNotFound, ErrorText = "Process not found", ProcessDescriptor = null } : new StartProcessResult { Error = StartProcessError.None, ErrorText = null, ProcessDescriptor = descriptor };
    }

    [HttpGet]
    [Route("Stop")]
    public void Stop() => _vrService.StopSteamVRProc();
}
