/*
 * The station's status report as one object: SteamVR, Virtual Desktop, bHaptics Player and game
 * processes, installed versions, hardware, audio and download state.
 */
using Agent.Models;

namespace HTTPProtocol.Models;

public class AgentInfo
{
    public OpenVrInfo OpenVrInfo { get; set; }
    public Dictionary<string, List<string>> InstalledVersions { get; set; }
    public ProcessDescriptor VirtualDesktopProcess { get; set; }
    public ProcessDescriptor BhapticsPlayerProcess { get; set; }
    public HardwareInfo HardwareInfo { get; set; }
    public MediaInfo MediaInfo { get; set; }
    public DownloadInfo DownloadInfo { get; set; }
    public List<ProcessDescriptor> GameProcesses { get; set; }
}
