/*
 * One audio device, as reported and as chosen in the settings.
 */
namespace HTTPProtocol.Models;

public class AudioDeviceInfo
{
    public Guid Id { get; set; }
    public string FullName { get; set; }
    public ushort Volume { get; set; }
    public bool IsMuted { get; set; }
    public bool IsDefaultDevice { get; set; }
}
