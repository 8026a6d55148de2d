namespace HTTPProtocol.Models;

public class ManifestInfo
{
    public string Path { get; set; }
    public string Version { get; set; }
    public string Manifest { get; set; }
}
