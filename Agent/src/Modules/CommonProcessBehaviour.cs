/*
 * Starts, stops and restarts external programs described by ProcessDescriptor, keeping
 * ProcessRegistry and one AppProcessWatcher per descriptor in step. Start launches the executable
 * and records its PID. It then replaces any registered descriptor of the same Name, together with
 * that name's watchers, registers the new descriptor and, by default, attaches a watcher whose
 * stop event marks it not running. Stop unregisters the descriptor and drops its watcher before
 * killing the process tree found through WMI, sparing the SteamVR process. Restart runs Stop and
 * then Start. Failures come back as StartProcessResult values with Error and ErrorText set rather
 * than as exceptions.
 */
using System.Diagnostics;
using Agent.Modules.Settings;
using Agent.Models;
using System.Management;
using System.Net;
using System.Net.Sockets;
using Agent.Modules.SteamVR;
using HTTPProtocol.Helpers;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Settings;
using Serilog;

namespace Agent.Modules;

internal class CommonProcessBehaviour : IProcessBehaviour
{
    private readonly ILogger log = Log.ForContext(typeof(CommonProcessBehaviour));
    private readonly ProcessRegistry _registry;
    private readonly SettingsService _settingsService;
    private readonly SteamVRService _vrService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;
    private readonly ProcessesService _processesService;
    /// <summary>
    /// Maps each started descriptor to its watcher; OnProcessStopped finds the descriptor by
    /// searching for the watcher among the values.
    /// </summary>
    readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers = new();

    public CommonProcessBehaviour(
        ProcessRegistry registry,
        SettingsService settingsService,
        SteamVRService vrService,
        SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
    {
        _settingsService = settingsService;

        _registry = registry;
        _vrService = vrService;
        _steamVRProcessInfo = steamVRProcessInfo;
        this._processesService = processesService;
    }

    /// <summary>
    /// Start runs only when Stop's result has Error None and an empty ErrorText. Stop merely logs a
    /// failed kill, so in that case the program is still started again.
    /// </summary>
    public StartProcessResult Restart(ProcessDescriptor pd)
    {
        var result = this.Stop(pd);
        if (result.Error == StartProcessError.None && string.IsNullOrEmpty(result.ErrorText))
            return this.Start(result.ProcessDescriptor);
        return result;
    }


    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id; a pid reused by another
    /// program still counts as running.
    /// </summary>
    public static bool IsRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return true;
    }

    public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true)
    {
        try
        {
            log.Information($"Prepare to start process {pd.AppName} {pd.Path}");
            var process = new Process();
            // Running from the executable's own folder makes relative paths used by the program
            // resolve there.
            process.StartInfo.UseShellExecute = _settingsService.Settings.Item().UseShellExecute;
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(pd.Path);
            process.StartInfo.FileName = pd.Path;
            process.StartInfo.Arguments = pd.Args;
            log.Information($"Starting process {pd.AppName} {pd.Path}");
            // The check opens the executable exclusively and only logs the result; the launch goes
            // ahead either way.
            if (this.IsFileLocked(pd.Path))
            {
                this.log.Error("FILE IS LOCKED");
            }

            process.Start();
            log.Information($"Process {pd.AppName} {pd.Path} started with {process.Id} PID");

            pd.PID = process.Id;
            // Checked straight after launch, so a program that exits at once can still be recorded
            // as running.
            pd.IsRun = IsRunning(process.Id);
            // A GUID supplied by the caller is kept; only an empty one is replaced.
            if (pd.GUID.Equals(Guid.Empty))
                pd.GUID = Guid.NewGuid();
            ProcessDescriptor previousProcessVersion = null;
            try
            {
                // ByName throws KeyNotFoundException for an unregistered name, which leaves the
                // value null.
                previousProcessVersion = _registry.ByName(pd.Name);
            }
            catch (Exception)
            {
                // Ignore key not found exception
            }

            if (previousProcessVersion != null)
                _registry.Remove(previousProcessVersion);
            // Watchers of earlier descriptors of this name go too, so none of them later marks a
            // stale descriptor stopped and adds it back to the registry.
            foreach (var stale in _processWatchers.Keys.Where(p => p.Name == pd.Name).ToList())
            {
                _processWatchers[stale].OnProcessStopped -= OnProcessStopped;
                _processWatchers[stale].Dispose();
                _processWatchers.Remove(stale);
            }

            log.Information($"Try add process {pd.AppName} {pd.Path} to registry");
            // Add can still throw if pd.GUID is registered under another name; that surfaces as
            // UnhandledError from the outer catch.
            _registry.Add(pd);
            log.Information($"Process {pd.AppName} {pd.PID} added to registry");
            if (startWatcher)
            {
                // The watcher is keyed by executable path, not by PID.
                var watcher = new AppProcessWatcher(pd.Path);
                watcher.OnProcessStopped += OnProcessStopped;
                _processWatchers[pd] = watcher;
            }

            return new StartProcessResult()
            {
                ProcessDescriptor = pd
            };
        }
        catch (FileNotFoundException e)
        {
            log.Error(e, "error starting process, file " + pd?.Path + " not found");
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = e.Message,
                Error = StartProcessError.ProcessRunningError
            };
        }
        catch (Exception e)
        {
            log.Error(e, "error starting process " + pd?.Path);
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = e.Message,
                Error = StartProcessError.UnhandledError
            };
        }
    }

    /// <summary>
    /// Opens the file with FileShare.None; any failure, including a missing file or denied access,
    /// counts as locked.
    /// </summary>
    private bool IsFileLocked(string path)
    {
        try
        {
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                this.log.Information("File is accesseble");
                return false;
            }
        }
        catch (Exception ex)
        {
                this.log.Error(ex.ToString());
                return true;
        }
    }

    /// <summary>
    /// Works depth-first, so grandchildren die before children and children before the parent. Each
    /// process is first passed to ProcessesService.KillProcessById, which works on a background
    /// task, so the IsRunning check that follows may still see it alive and call Kill directly.
    /// </summary>
    private void KillProcessAndChildren(Process process)
    {
        var children = GetChildProcesses(process);
        foreach (var child in children)
        {
            // Skipping the SteamVR process id also leaves that process's own children alive.
            if (child.Id != _steamVRProcessInfo.Watcher.Model.ProcessId)
            {
                KillProcessAndChildren(child);
                _processesService.KillProcessById(child.Id);
                if (IsRunning(child.Id))
                    child.Kill();
            }
        }

        _processesService.KillProcessById(process.Id);
        if (IsRunning(process.Id))
            process.Kill();
    }

    private static IList<Process> GetChildProcesses(Process process)
    {
        // The process list is read through WMI by parent process id. A child that exits between
        // the query and the lookup is left out.
        using var searcher = new ManagementObjectSearcher(
                $"Select * From Win32_Process Where ParentProcessID={process.Id}");
        using var children = searcher.Get();
        return children
            .Cast<ManagementObject>()
            .Select(mo =>
            {
                try
                {
                    // GetProcessById throws ArgumentException for a child that has exited; null
                    // marks it and OfType drops it.
                    return Process.GetProcessById(Convert.ToInt32(mo["ProcessID"]));
                }
                catch (ArgumentException)
                {
                    return null;
                }
            })
            .OfType<Process>()
            .ToList();
    }

    /// <summary>
    /// Clears the registry entry and unhooks the watcher before killing, so the watcher's stop
    /// event cannot write the descriptor back. A failed kill, such as for a PID that no longer
    /// runs, is only logged, and the result still reports success with IsRun false. UnhandledError
    /// comes only from the outer steps, such as a null pd.
    /// </summary>
    public StartProcessResult Stop(ProcessDescriptor pd)
    {
        try
        {
            log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
            _registry.Remove(pd);
            log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");
            if (_processWatchers.TryGetValue(pd, out var watcher) && watcher != null)
            {
                watcher.OnProcessStopped -= OnProcessStopped;
                watcher.Dispose();
                _processWatchers.Remove(pd);
            }

            try
            {
                log.Information($"Getting process by ID {pd.PID}");
                var proc = Process.GetProcessById(pd.PID);
                log.Information($"Try to kill process {proc.ProcessName} {pd.Name} {pd.Path}");
                KillProcessAndChildren(proc);
            }
            catch (Exception exception)
            {
                log.Error(exception, "error stopping process " + pd?.Path);
            }

            pd.IsRun = false;
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
            };
        }
        catch (Exception e)
        {
            log.Error(e, "error stopping process " + pd?.Path);
            return new StartProcessResult()
            {
                ProcessDescriptor = pd,
                ErrorText = e.ToString(),
                Error = StartProcessError.UnhandledError
            };
        }
    }

    /// <summary>
    /// Looks up the descriptor by watcher reference, marks it stopped and writes it back with
    /// Update. Any exception here is swallowed so the watcher's event raiser is not disturbed.
    /// </summary>
    private void OnProcessStopped(object sender, EventArgs e)
    {
        if (sender is AppProcessWatcher watcher)
        {
            if (watcher.Model?.ExePath != null)
            {
                var pd = _processWatchers.FirstOrDefault(pair => pair.Value == watcher).Key;
                if (pd != null)
                {
                    try
                    {
                        pd.IsRun = false;
                        _registry.Update(pd);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first IPv4 address DNS lists for this host, or an empty string when there is
    /// none.
    /// </summary>
    internal static string GetLocalIPAddress()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        return string.Empty;
    }
}
