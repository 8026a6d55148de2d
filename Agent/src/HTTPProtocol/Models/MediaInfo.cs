/*
 * The station's audio state: for playback and for capture, the device list plus the current and
 * default device, either of which may be null.
 */
namespace HTTPProtocol.Models;

public class MediaInfo
{
    public AudioDeviceInfo? CurrentPlaybackDevice { get; set; }
    public AudioDeviceInfo? DefaultPlaybackDevice { get; set; }
    public List<AudioDeviceInfo> PlaybackDevices { get; set; }
    public AudioDeviceInfo? CurrentCaptureDevice { get; set; }
    public AudioDeviceInfo? DefaultCaptureDevice { get; set; }
    public List<AudioDeviceInfo> CaptureDevices { get; set; }
}
