/*
 * Maps GET routes under Virtualdesktop/ onto VirtualDesktopProcessInfo and returns each start,
 * stop or restart outcome as a StartProcessResult.
 */
using Agent.Models;
using Agent.Modules.VirtualDesktop;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Web;

[ApiController]
[Route("Virtualdesktop/")]
public class VirtualDesktopController : ControllerBase
{
    /// <summary>
    /// The same singleton that Program resolves at startup.
    /// </summary>
    private readonly VirtualDesktopProcessInfo _virtualDesktopProcessInfo;

    public VirtualDesktopController(VirtualDesktopProcessInfo virtualDesktopProcessInfo)
    {
        _virtualDesktopProcessInfo = virtualDesktopProcessInfo;
    }

    [HttpGet]
    [Route("Start")]
    public StartProcessResult Start()
    {
        return _virtualDesktopProcessInfo.StartVirtualDesktop();
    }

    [HttpGet]
    [Route("Stop")]
    public StartProcessResult Stop()
    {
        return _virtualDesktopProcessInfo.StopVirtualDesktop();
    }

    [HttpGet]
    [Route("Restart")]
    public StartProcessResult Restart()
    {
        return _virtualDesktopProcessInfo.RestartVirtualDesktop();
    }
}
