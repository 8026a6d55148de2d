/*
 * Maps SteamVR/ routes onto SteamVRService: start and stop SteamVR, set the zero pose and play
 * area from one device or from the controllers, write or reset the calibration files, and restart
 * or power off a device by serial.
 */
using System.Threading.Tasks;
using Agent.Models;
using Agent.Models.SteamVR;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models.SteamVR;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Web;

[ApiController]
[Route("SteamVR/")]
public class SteamVRController : ControllerBase
{
    private readonly SteamVRService _vrService;

    public SteamVRController(SteamVRService vrService)
    {
        _vrService = vrService;
    }

    [HttpGet]
    [Route("Start")]
    public StartProcessResult Start() => _vrService.StartSteamVRProc();

    [HttpGet]
    [Route("Stop")]
    public void Stop() => _vrService.StopSteamVRProc();

    /// <summary>
    /// The serial comes from the route and the ZeroPoseData from the JSON body; the reply is the
    /// resulting pose as an HmdMatrix34.
    /// </summary>
    [HttpPost]
    [Route("Zeropose/{serial}")]
    public Task<HmdMatrix34> Zeropose(string serial, ZeroPoseData data) => _vrService.SetZeroPoseAndPlayAreaAsync(data, serial);

    /// <summary>
    /// Needs no serial, because the controllers on the floor fix the pose.
    /// </summary>
    [HttpPost]
    [Route("Zeroposecontrollers")]
    public Task<HmdMatrix34> ZeroposeControllers(ZeroPoseData data) => _vrService.SetZeroPoseAndPlayAreaWithControllersAsync(data);

    [HttpPost]
    [Route("Multiverse")]
    public Task<bool> Multiverse(MultiverseData data) => _vrService.SetMultiverseDataAsync(data);

    [HttpGet]
    [Route("Resetmultiverse")]
    public Task<bool> ResetMultiverse() => _vrService.ResetMultiverseData();

    [HttpGet]
    [Route("Restartdevice/{serial}")]
    public Task<bool> RestartDevice(string serial) => _vrService.RestartDevice(serial);

    [HttpGet]
    [Route("Shutdowntracker/{serial}")]
    public Task<bool> ShutdownTracker(string serial) => _vrService.ShutdownTracker(serial);
}
