/*
 * One instance serves one file: subscribe to ProgressChanged, await StartDownload, then Dispose
 * the instance to release its own HttpClient.
 */
using System.Net.Http;

namespace Agent.Modules.BuildSyncService;

/// <summary>
/// Streams one file from a URL to disk, raising ProgressChanged as bytes arrive. A cancelled
/// download stops and returns; the caller reads the token to tell it apart.
/// </summary>
public class HttpClientDownloader : IDisposable
{
    private readonly string _downloadUrl;
    private readonly string _destinationFilePath;
    /// <summary>
    /// HttpClient's default 100-second timeout would cut off longer transfers; with no timeout,
    /// only the token ends a stalled one.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

    public event ProgressChangedHandler ProgressChanged;

    public HttpClientDownloader(string downloadUrl, string destinationFilePath)
    {
        _downloadUrl = downloadUrl;
        _destinationFilePath = destinationFilePath;
    }

    public async Task StartDownload(CancellationToken token)
    {
        // Other errors, such as a failed status or a disk failure, reach the caller.
        try
        {
            // This returns as soon as the headers arrive, so the body is streamed to disk rather
            // than buffered whole in memory.
            using var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            var totalFileSize = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            // Truncates any existing file; a cancelled or failed download leaves the partial file
            // in place.
            await using var destination = File.Create(_destinationFilePath);
            var buffer = new byte[81920];
            long totalBytesDownloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), token);
                totalBytesDownloaded += read;
                // For example, 40,960 of 163,840 bytes gives 25; a missing or zero size gives
                // null.
                ProgressChanged?.Invoke(totalFileSize, totalBytesDownloaded,
                    totalFileSize is > 0 ? Math.Round(100.0 * totalBytesDownloaded / totalFileSize.Value, 2) : null);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
