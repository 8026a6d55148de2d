/*
 * The agent's settings, which SettingsService reads from and saves as JSON: the callback URL, the
 * chosen playback and capture devices, the builds folder, the VNC and websocket ports, and delays.
 */
namespace HTTPProtocol.Models.Settings;

public class AgentSettings
{
    public string AmsCallbackUrl { get; set; }
    public AudioDeviceInfo AudioDevice { get; set; }
    public AudioDeviceInfo CaptureDevice { get; set; }
    public int AudioDeviceChangeDelay { get; set; }
    public string BuildsPath { get; set; }
    /// <summary>
    /// Starts as an empty object, so it stays non-null when the JSON leaves it out.
    /// </summary>
    public BuildSynchSettings BuildSynchSettings { get; set; } = new();
    public bool UseShellExecute { get; set; }
    public string WebSockifyPath { get; set; }
    public int VNCPort { get; set; }
    public int VNCWebSocketPortPermanent { get; set; }
    public int VNCWebSocketPortTemporary { get; set; }
    public int MultiverseUpdateLatency { get; set; }
    public int RestartTrackerDelay { get; set; }
    public int ServicePort { get; set; }
}

public class BuildSynchSettings
{
    public string DownPath { get; set; }
}
