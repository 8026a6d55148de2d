/*
 * Reports and changes the Windows audio devices and plays one background track. The constructor
 * runs Init on a worker thread, which creates the CoreAudioController and fills
 * AgentInfoService.CurrentMediaInfo. Until that finishes, the device queries return null. Play
 * runs the track on a worker thread while _isPlaying is set, and Stop clears that flag so the loop
 * fades out. UpdateAudioProperties applies volume, mute and default-device requests under
 * _updateLock and the shared UpdatingAudio flag, then rebuilds the snapshot. A newly chosen
 * default device is also saved to settings, and the "Default" fields of the snapshot are read back
 * from those settings.
 */
using AudioSwitcher.AudioApi;
using Agent.Modules.Settings;
using AudioSwitcher.AudioApi.CoreAudio;
using HTTPProtocol.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Serilog;

namespace Agent.Modules;

public class AudioService
{
    private readonly ILogger log = Log.ForContext(typeof(AudioService));

    /// <summary>
    /// Stays null until Init runs on the worker thread, so every reader checks it before use.
    /// </summary>
    CoreAudioController _controller;

    object _playLock = new object();
    object _updateLock = new object();
    /// <summary>
    /// Play sets this inside _playLock, and both Stop and Play's finally block clear it; the play
    /// loop treats a cleared flag as a request to fade out.
    /// </summary>
    bool _isPlaying = false;
    readonly SettingsService _settingsService;
    private readonly AgentInfoService _agentInfoService;

    public AudioService(SettingsService settingsService, AgentInfoService agentInfoService)
    {
        _settingsService = settingsService;
        _agentInfoService = agentInfoService;
        // The constructor returns before the controller exists, so early callers see null device
        // data.
        Task.Run(() =>
        {
            Init();
        });
    }

    /// <summary>
    /// Contains no await, so it runs to completion on the worker thread that calls it.
    /// </summary>
    public async void Init()
    {
        _controller = new CoreAudioController();
        
        SetDevices();
    }

    void SetDevices()
    {
        // Blocking on Result is immediate here because none of these async methods awaits
        // anything. The Current* fields are the system defaults, while the Default* fields are the
        // devices saved in settings.
        _agentInfoService.CurrentMediaInfo = new MediaInfo()
        {
            CurrentPlaybackDevice = GetCurrentDevice().Result,
            DefaultPlaybackDevice = GetDefaultAudioDevice().Result,
            PlaybackDevices = GetDevices(DeviceType.Playback).Result,
            CurrentCaptureDevice = GetCurrentDevice(DeviceType.Capture).Result,
            DefaultCaptureDevice = GetDefaultCaptureDevice().Result,
            CaptureDevices = GetDevices(DeviceType.Capture).Result
        };
    }

    /// <summary>
    /// Only requests the stop. Play's loop sees the cleared flag within 500 ms, then plays 10 s
    /// more and fades for 5 s, so the sound ends about 15 s later.
    /// </summary>
    public void Stop()
    {
        if (_isPlaying == false)
            return;
        _isPlaying = false;
    }

    /// <summary>
    /// The check outside the lock returns at once while a track plays; the repeat check inside the
    /// lock covers two calls that both passed the first one.
    /// </summary>
    public Task Play()
    {
        if (_isPlaying == true)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            lock (_playLock)
            {
                if (_isPlaying == true)
                    return;

                try
                {
                    _isPlaying = true;
                    using (var audioFile =
                           new AudioFileReader(string.Join(Path.DirectorySeparatorChar, "Resources", "Audio", "Talmetia_TransitionMusic.wav")))
                    {
                        using (var outputDevice = new WaveOutEvent())
                        {
                            // The true argument starts the provider silent, and BeginFadeIn(3000)
                            // ramps it to full volume over 3 seconds.
                            var fadeInOut = new FadeInOutSampleProvider(audioFile, true);
                            fadeInOut.BeginFadeIn(3000);
                            outputDevice.Init(fadeInOut);
                            outputDevice.Play();
                            // Polls every 500 ms. The track plays once, and the loop ends either
                            // when playback finishes or after a stop request.
                            while (outputDevice.PlaybackState == PlaybackState.Playing)
                            {
                                if (!_isPlaying)
                                {
                                    // These waits block the pool thread while it holds _playLock,
                                    // so another Play waits until the fade-out ends.
                                    Task.Delay(10000).Wait();
                                    fadeInOut.BeginFadeOut(5000);
                                    Task.Delay(5000).Wait();
                                    outputDevice.Stop();
                                    break;
                                }

                                Task.Delay(500).Wait();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A missing or unreadable file is only logged; finally clears the flag so a
                    // later Play can start again.
                    log.Error(ex.Message);
                }
                finally
                {
                    _isPlaying = false;
                }
            }
        });
    }
    /// <summary>
    /// Returns null rather than an empty list when the controller is not ready. The cast to ushort
    /// truncates the volume, so 57.8 becomes 57.
    /// </summary>
    public async Task<List<AudioDeviceInfo>> GetDevices(DeviceType type)
    {
        return _controller?.GetDevices(type, DeviceState.Active)
            ?.Select((device) =>
            {
                return new AudioDeviceInfo()
                {
                    IsMuted = device.IsMuted,
                    IsDefaultDevice = device.IsDefaultDevice,
                    Volume = (ushort)device.Volume,
                    FullName = device.FullName,
                    Id = device.Id
                };
            })
            .ToList();
    }
    /// <summary>
    /// Returns null when the controller is not ready, when no default device exists for the type,
    /// or when reading the device throws.
    /// </summary>
    public async Task<AudioDeviceInfo?> GetCurrentDevice(DeviceType type = DeviceType.Playback)
    {
        if (_controller == null) return null;
        try
        {
            var device = _controller.DefaultPlaybackDevice;
            if (type == DeviceType.Capture)
            {
                device = _controller.DefaultCaptureDevice;
            }
            
            if (device == null) return null;

            return new AudioDeviceInfo()
            {
                IsMuted = device.IsMuted,
                IsDefaultDevice = device.IsDefaultDevice,
                Volume = (ushort)device.Volume,
                FullName = device.FullName,
                Id = device.Id
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting default audio device");
            return null;
        }
    }
    
    /// <summary>
    /// This is the device last saved by SetDevice, not the one Windows currently uses.
    /// </summary>
    public async Task<AudioDeviceInfo?> GetDefaultAudioDevice()
    {
        return _settingsService.Settings.Item().AudioDevice;
    }
    
    public async Task<AudioDeviceInfo?> GetDefaultCaptureDevice()
    {
        return _settingsService.Settings.Item().CaptureDevice;
    }

    /// <summary>
    /// Matches the live device by adi.Id. It returns false without waiting if another update has
    /// set UpdatingAudio, and it also returns false for a null adi or an unknown Id. The finally
    /// block runs on those early returns too, so it always clears the flag and rebuilds the
    /// snapshot.
    /// </summary>
    public bool UpdateAudioProperties(AudioDeviceInfo adi, bool isPlayback)
    {
        if (_agentInfoService.UpdatingAudio == true) return false;
        lock (_updateLock)
        {
            try
            {
                _agentInfoService.UpdatingAudio = true;
                if (adi == null) return false;
                // Both flags start true, so a change that was not requested cannot make the result
                // false.
                bool muted = true;
                bool setDevice = true;

                var device = _controller?.GetDevice(adi.Id);

                if (device == null) return false;

                // Compares the truncated volume: a device at 57.8 with a request of 57 is left
                // unchanged.
                if ((ushort) device.Volume != adi.Volume)
                {
                    device.Volume = adi.Volume;
                }

                if (device.IsMuted != adi.IsMuted)
                {
                    // MuteAsync yields the resulting mute state, which is compared with the
                    // requested one.
                    muted = device.MuteAsync(adi.IsMuted).Result == adi.IsMuted;
                }

                // Only promotes a device that is not yet the default; an adi with IsDefaultDevice
                // false never clears a default. The two branches differ only in the flag they
                // pass.
                if (adi.IsDefaultDevice && device.IsDefaultDevice == false && isPlayback == true)
                {
                    setDevice = this.SetDevice(device, adi, isPlayback);
                }
                else if(adi.IsDefaultDevice && device.IsDefaultDevice == false && isPlayback == false){
                    setDevice = this.SetDevice(device, adi, false);
                }

                // This is true unless a mute or default-device change that was asked for failed.
                return muted && setDevice;
            }
            finally
            {
                _agentInfoService.UpdatingAudio = false;
                SetDevices();
            }
        }
    }

    /// <summary>
    /// Marks adi as current in the snapshot and flags only the entry with the same Id as default,
    /// then asks Windows to switch. It waits settings.AudioDeviceChangeDelay and saves adi to
    /// settings. The snapshot and settings change whatever SetAsDefault returns, and that result is
    /// what this method returns.
    /// </summary>
    private bool SetDevice(CoreAudioDevice device, AudioDeviceInfo adi, bool isPlayback)
    {

        if (isPlayback)
        {
            _agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice = adi;
            _agentInfoService.CurrentMediaInfo.PlaybackDevices.ForEach(d => d.IsDefaultDevice = (d.Id == adi.Id));
        }
        else
        {
            _agentInfoService.CurrentMediaInfo.CurrentCaptureDevice = adi;
            _agentInfoService.CurrentMediaInfo.CaptureDevices.ForEach(d => d.IsDefaultDevice = (d.Id == adi.Id));
        }

        var settings = _settingsService.Settings.Item();
        var res = device.SetAsDefault();
        Task.Delay(settings.AudioDeviceChangeDelay).Wait();
        if (isPlayback)
            settings.AudioDevice = adi;
        else
            settings.CaptureDevice = adi;
        _settingsService.UpdateSettings(settings);
        return res;
    }
}
