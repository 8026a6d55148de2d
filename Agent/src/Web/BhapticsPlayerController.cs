/*
 * Starts, stops and restarts the haptics player, using the shared watcher to tell whether it is
 * running. Start stops a running player first, then launches the executable at the resolved path.
 * Stop prefers to stop the player through ProcessesService and otherwise kills it by the watcher's
 * process id.
 */
using System.IO;
using System.Linq;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.bHaptics;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Agent.Web;

[ApiController]
[Route("Bhapticsplayer/")]
public class BhapticsPlayerController : ControllerBase
{
    private readonly ProcessesService _processesService;
    private readonly ILogger log = Log.ForContext(typeof(BhapticsPlayerController));

    public BhapticsPlayerController(ProcessesService processesService)
    {
        _processesService = processesService;
    }

    [HttpGet]
    [Route("Start")]
    public StartProcessResult StartBhapticsPlayer()
    {
        if (BhapticsPlayerProcessInfo.Instance.Model.ProcessId != null)
        {
            StopBhapticsPlayer();
        }

        var proc = new ProcessDescriptor()
        {
            Name = BhapticsPlayerProcessInfo.BhapticsPlayerName,
            Path = BhapticsPlayerProcessInfo.GetBhapticsPlayerPath(),
            Args = "",
        };

        return _processesService.StartProcess(proc, false);
    }

    [HttpGet]
    [Route("Stop")]
    public StartProcessResult StopBhapticsPlayer()
    {
        if (BhapticsPlayerProcessInfo.Instance.Model.ProcessId != null)
        {
            // The player may be running without having been started through ProcessesService. In
            // that case only its id is known, so it is killed and null is returned.
            if (_processesService.Processes.Values.Any(pd => pd.Name == BhapticsPlayerProcessInfo.BhapticsPlayerName))
            {
                var player = _processesService.ByName(BhapticsPlayerProcessInfo.BhapticsPlayerName);
                return _processesService.StopProcess(player);
            }
            else
            {
                _processesService.KillProcessById(BhapticsPlayerProcessInfo.Instance.Model.ProcessId.Value);
                return null;
            }
        }
        // Null also means that nothing was running.
        return null;
    }

    [HttpGet]
    [Route("Restart")]
    public StartProcessResult RestartBhapticsPlayer()
    {
        StopBhapticsPlayer();
        // Start checks the watcher again and stops any player still reported as running.
        return StartBhapticsPlayer();
    }
}
