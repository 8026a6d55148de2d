/*
 * Exposes the audio service over HTTP. The GET routes play and stop audio. The two POST routes
 * pass a device description to UpdateAudioProperties, with the flag true for the playback device
 * route and false for the capture route. A missing body returns false without calling the service.
 */
using System.Threading.Tasks;
using Agent.Modules;
using HTTPProtocol.Models;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace Agent.Web;

[ApiController]
[Route("Audio/")]
public class AudioController : ControllerBase
{
    private readonly AudioService _audioService;

    public AudioController(AudioService audioService)
    {
        _audioService = audioService;
    }
    [HttpGet]
    [Route("Play")]
    public void Play()
    {
        _audioService.Play();
    }
    [HttpGet]
    [Route("Stop")]
    public void Stop()
    {
        _audioService.Stop();
    }
    [HttpPost]
    [Route("Updateaudiodevie")]
    public async Task<bool> UpdateAudioDevice(AudioDeviceInfo device)
    {
        if (device == null)
        {
            return false;
        }

        return _audioService.UpdateAudioProperties(device, true);
    }
    [HttpPost]
    [Route("Updatecapturedevice")]
    public async Task<bool> UpdateCaptureDevice(AudioDeviceInfo device)
    {
        if (device == null)
        {
            return false;
        }

        return _audioService.UpdateAudioProperties(device, false);
    }    
}
