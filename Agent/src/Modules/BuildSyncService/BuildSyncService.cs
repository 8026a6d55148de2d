/*
 * Downloads a zipped build over HTTP into a staging folder, checks its MD5 against the expected
 * hash, extracts it into the builds folder under the game type, and then empties the staging
 * folder. Download runs one job at a time, guarded by the _isLoading flag. Its filename,
 * percentage and status fields feed GetCurrentDownload, and Stop cancels the job through the
 * shared token source. Each outcome comes back as a status string: Busy, Canceled, Error or Done.
 * A separate path fetches a Tracking.ini file into the folder that SoftwareInfoService chooses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.Settings;
using HTTPProtocol.Models;
using Serilog;

namespace Agent.Modules.BuildSyncService;

public class BuildSyncService
{
    private readonly Settings.SettingsService _settingsService;
    private readonly SoftwareInfoService _softwareInfoService;
    private readonly ILogger log = Serilog.Log.ForContext(typeof(BuildSyncService));
    /// <summary>
    /// Both folders are read from settings once in the constructor, so this instance does not see
    /// later settings changes.
    /// </summary>
    private readonly string _buildPath;
    private readonly string _downPath;
    private WebClient _myWebClient = new();
    private string _lastFilename;
    private double? _lastPercentage;
    private string _lastStatus;
    private bool _isLoading;
    private CancellationTokenSource _source;
    private CancellationToken _token;

    public BuildSyncService(Settings.SettingsService settingsService,
        SoftwareInfoService softwareInfoService)
    {
        _settingsService = settingsService;
        _softwareInfoService = softwareInfoService;
        _buildPath = _settingsService.Settings.Item().BuildsPath;
        _downPath = _settingsService.Settings.Item().BuildSynchSettings.DownPath;
    }

    public async Task<DownloadInfo> GetCurrentDownload()
    {
        // Returns null when no job is running, so callers see progress only while Download is in
        // progress.
        if (!_isLoading)
            return null;

        return new DownloadInfo
        {
            FileName = _lastFilename,
            ProgressPercentage = _lastPercentage,
            Status = _lastStatus
        };
    }

    public async Task<string> Download(string ip, string url, string filename, int port, string gameType, string hash)
    {
        // For example, url "builds/App" and filename "b.zip" give the path /builds/App/b.zip on
        // the given host and port.
        var address = $"http://{ip}:{port}/{url}/{filename}";
        if (!Directory.Exists(_downPath))
        {
            Directory.CreateDirectory(_downPath);
        }

        var pathToDown = Path.Combine(_downPath, filename);

        try
        {
            // Atomically sets the flag and returns its previous value. A second caller gets Busy
            // and returns without touching the running job's state or files.
            if (Interlocked.Exchange(ref _isLoading, true))
                return "Busy";

            _lastFilename = filename;
            _source = new CancellationTokenSource();
            _token = _source.Token;

            log.Information($"Downloading {address} to {pathToDown}");
            using (var client = new HttpClientDownloader(address, pathToDown))
            {
                client.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                {
                    _lastPercentage = progressPercentage;
                };
                _lastStatus = "Downloading";
                await client.StartDownload(_token);
            }

            // Reached when StartDownload returns after Stop. Clear then deletes the partial file.
            if (_token.IsCancellationRequested)
            {
                _lastStatus = "Canceled";
                Clear();
                _isLoading = false;
                return "Canceled";
            }

            _lastStatus = "Checking hash";
            // A missing file or a null expected hash also fails the check.
            if (!CheckHash(pathToDown, hash))
            {
                log.Error($"Hash check failed for {pathToDown}");
                Clear();
                _isLoading = false;
                return "Error";
            }

            _lastStatus = "Unzipping";
            // UnZip rethrows extraction errors, so they end in the catch below and return Error.
            await UnZip(gameType, filename);
            Clear();
            _isLoading = false;
            return "Done";
        }
        catch (Exception e)
        {
            // Every failure path empties the staging folder and clears the flag so that the next
            // Download can start.
            log.Error(e.Message);
            Clear();
            _isLoading = false;
            return "Error";
        }
    }

    private void Clear()
    {
        // Deletes everything in the staging folder, not only this job's zip.
        DeleteZip();
        _lastFilename = "";
        _lastPercentage = 0;
    }

    private bool CheckHash(string path, string hash)
    {
        if (!File.Exists(path))
            return false;

        using (var md5 = new MD5CryptoServiceProvider())
        {
            using (var stream = File.OpenRead(path))
            {
                // Produces hex without dashes; for example, bytes 0A FF become "0AFF". The
                // comparison ignores case, so the server may send either case.
                var fileHash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                log.Information("hash " + fileHash);
                if (!string.Equals(fileHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    log.Information($" this hash ({fileHash}) not equal server hash ({hash})");
                    return false;
                }
            }

            log.Information("Hashes equal");
        }

        return true;
    }

    public async Task<bool> Stop()
    {
        try
        {
            log.Information("Cancel request");
            // Only signals the token; Download itself reports Canceled and cleans up. Before any
            // job has run, _source is null and this still returns true.
            _source?.Cancel();
            log.Information("Tasl canceled");

            return true;
        }
        catch (Exception e)
        {
            log.Error(e.Message);
            return false;
        }
    }

    public async Task UnZip(string gameType, string filename)
    {
        var pathFileName = Path.Combine(_downPath, filename);
        if (!File.Exists(pathFileName))
            return;

        try
        {
            var extractPath = Path.Combine(_buildPath, gameType);

            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }

            // Existing files in the target are overwritten. Files that are not in the archive are
            // left in place.
            ZipFile.ExtractToDirectory(pathFileName, extractPath, overwriteFiles: true);
            log.Information(_lastFilename + " unzipping");
            log.Information($"UnZipped {filename}");
            Clear();
        }
        catch (Exception e)
        {
            log.Error(e, "Error Unzipping file");
            throw;
        }
    }

    public void DeleteZip()
    {
        var folder = new DirectoryInfo(_downPath);
        foreach (var file in folder.GetFiles())
        {
            file.Delete();
            log.Information("Deleted" + file.Name);
        }

        foreach (var subDirectory in folder.GetDirectories())
        {
            subDirectory.Delete(true);
        }
    }

    public async Task DownloadFile(string url, string pathToLoad, string fileName)
    {
        string filePath = Path.Combine(pathToLoad, fileName);
        // All calls share one WebClient instance, and a WebClient runs one operation at a time, so
        // calls must not overlap.
        await _myWebClient.DownloadFileTaskAsync(url, filePath);
    }

    public async Task DownloadTrackingIni(string ip, string port, string path, string build)
    {
        // The file is saved as Tracking.ini in the folder that SoftwareInfoService returns for
        // this path and build.
        string url = $"http://{ip}:{port}/downloadtrackingini/{path}/Tracking.ini";
        var pathToIni = _softwareInfoService.PathToTrackingIni(path, build);
        await DownloadFile(url, pathToIni, "Tracking.ini");
    }
}
