/*
 * A download's file name, status and progress, which may be absent.
 */
namespace HTTPProtocol.Models;

public class DownloadInfo
{
    public string FileName { get; set; }
    public double? ProgressPercentage { get; set; }
    public string Status { get; set; }
}
