/*
 * Maps Processes/ routes onto ProcessesService: a posted descriptor starts a process, a Guid stops
 * or restarts one, a name kills one, a path starts a game, and three routes restart the agent,
 * restart the machine or shut it down.
 */
using System;
using Agent.Models;
using Agent.Modules;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Web;

[ApiController]
[Route("Processes/")]
public class ProcessesController : ControllerBase
{
    private readonly ProcessesService _processesService;

    public ProcessesController(ProcessesService processesService)
    {
        _processesService = processesService;
    }

    [HttpPost]
    [Route("Start")]
    public StartProcessResult StartProcess(ProcessDescriptor processDescriptor)
    {
        return _processesService.StartProcess(processDescriptor);
    }

    [HttpGet]
    [Route("Stop/{guid}")]
    public StartProcessResult StopProcess(Guid guid)
    {
        // The Guid is first resolved to a tracked descriptor, and StopProcess gets whatever ByGUID
        // returns.
        return _processesService.StopProcess(_processesService.ByGUID(guid));
    }

    [HttpGet]
    [Route("Restart/{guid}")]
    public StartProcessResult RestartProcess(Guid guid)
    {
        return _processesService.RestartProcess(_processesService.ByGUID(guid));
    }

    /// <summary>
    /// {path} matches a single URL segment, so a path containing an unencoded slash never reaches
    /// this action.
    /// </summary>
    [HttpGet]
    [Route("Startgame/{path}")]
    public void StartGameByPath(string path)
    {
        _processesService.StartGameByPath(path);
    }

    [HttpGet]
    [Route("Kill/{name}")]
    public StartProcessResult KillProcessByName(string name)
    {
        return _processesService.KillProcessByName(name);
    }

    [HttpGet]
    [Route("Restartagent")]
    public void RestartAgent()
    {
        _processesService.RestartAgent();
    }

    [HttpGet]
    [Route("Restartmachine")]
    public void RestartMachine()
    {
        _processesService.RestartMachine();
    }

    [HttpGet]
    [Route("Shutdown")]
    public void ShutDown()
    {
        _processesService.ShutDown();
    }
}
