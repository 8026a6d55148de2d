namespace HTTPProtocol.Models;

/// <summary>A build's game manifest: Path is the app's folder under BuildsPath, Version the build's.</summary>
public class ManifestInfo
{
    public string Path { get; set; }
    public string Version { get; set; }
    public string Manifest { get; set; }
}
