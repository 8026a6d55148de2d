using HTTPProtocol.Models;

namespace Agent.Modules;

/// <summary>
/// The snapshots that Echo/Agentinfo reports: AudioService fills the media info, SteamVRService
/// the SteamVR process.
/// </summary>
public class AgentInfoService
{
    public MediaInfo CurrentMediaInfo { get; set; }
    public bool UpdatingAudio { get; set; }
    public OpenVrInfo CurrentOpenVrInfo { get; set; } = new();
    public HardwareInfo CurrentHardwareInfo { get; set; } = new();
}
