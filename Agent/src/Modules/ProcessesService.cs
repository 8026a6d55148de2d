/*
 * Receives process commands, picks an IProcessBehaviour by descriptor Name and falls back to
 * DefaultBehavior, then delegates start, stop and restart to it and logs each result through
 * ProcessLogger. StartProcess allows at most one live session instance per name. After each start
 * it writes the descriptor to LastProcessResult<Name>.json in the config root, where
 * ProcessRegistry reloads it. The class also restarts the agent or the machine, shuts down,
 * launches files inside the builds folder and kills processes by name or id.
 */
using System.Diagnostics;
using Agent.Modules.Settings;
using Agent.Modules.Processes;
using Agent.Models;
using ProcessLogger = Agent.Modules.Processes.ProcessLogger;
using Newtonsoft.Json;
using Serilog;
using Swan;

namespace Agent.Modules;

public class ProcessesService
{
    private readonly ILogger log = Log.ForContext(typeof(ProcessesService));
    private readonly SettingsService _settingsService;
    private readonly ProcessRegistry _registry;
    private readonly IDictionary<string, IProcessBehaviour> _behaviors = new Dictionary<string, IProcessBehaviour>();
    private IProcessBehaviour _defaultBehaviour;

    public ProcessesService(SettingsService settingsService, ProcessRegistry processRegistry)
    {
        _settingsService = settingsService;
        _registry = processRegistry;
    }

    public IProcessBehaviour DefaultBehavior { get => _defaultBehaviour; set => _defaultBehaviour = value; }
    public event EventHandler? RestartRequired;

    /// <summary>
    /// DefaultBehavior must be set before any start, stop or restart; otherwise an unlisted name
    /// yields null and the call throws.
    /// </summary>
    IProcessBehaviour GetProcessBehaviour(ProcessDescriptor pd)
    {
        return _behaviors.GetValueOrDefault(pd.Name, _defaultBehaviour);
    }

    public ProcessDescriptor ByName(string name)
    {
        return _registry.ByName(name);
    }

    public ProcessDescriptor ByGUID(Guid guid)
    {
        return _registry.ByGUID(guid);
    }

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

    public IDictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;
    


    /// <summary>
    /// For a session instance, a registered instance of the same name whose PID is still alive
    /// stops the start, and its descriptor is returned with an error; instances whose PIDs have
    /// died are removed first.
    /// </summary>
    public StartProcessResult StartProcess(ProcessDescriptor pd, bool startWatcher = true)
    {
        log.Information($"Prepare to start new process {pd.AppName} {pd.Path}");
        if (pd.IsSessionInstance)
        {
            var sessionInstances = _registry.Processes.Values.Where((ProcessDescriptor pr) => pr.IsSessionInstance && pr.Name == pd.Name).ToList();
            log.Information("Check launched processes");
            foreach (var processDescriptor in sessionInstances)
            {
                if (IsRunning(processDescriptor.PID))
                {
                    var res = new StartProcessResult()
                    {
                        Error = StartProcessError.UnhandledError,
                        ProcessDescriptor = processDescriptor,
                        ErrorText = "Agent has launched another session instance "
                    };
                    log.Information("Agent has launched another session instance");
                    return res;
                }
                log.Information("Remove old sesion instance from registry");
                _registry.Remove(processDescriptor);
            }
            
        }
        
        log.Information("Get process behaviour and start");
        var startResult = GetProcessBehaviour(pd).Start(pd, startWatcher);
        log.Information("Behaviour started");
       
        // Runs for failed starts too, because the behaviour's result always carries the
        // descriptor.
        SaveProcessDescriptor(startResult);
        ProcessLogger.LogProcess("StartProcess", startResult);
        return startResult;
    }

    /// <summary>
    /// Overwrites one file per name: Name "App" gives LastProcessResultApp.json. A name with
    /// invalid path characters makes the StreamWriter constructor throw before the try.
    /// </summary>
    private void SaveProcessDescriptor(StartProcessResult res)
    {
        var json = JsonConvert.SerializeObject(res.ProcessDescriptor, Formatting.Indented);
        var sw = new StreamWriter(Path.Combine(_settingsService.ConfigRoot, "LastProcessResult" + res.ProcessDescriptor.Name + ".json"));
        try
        {
            sw.Write(json);
        }
        catch (Exception e)
        {
            log.Error(e.Message);
        }
        finally
        {
            sw.Close();
        }
    }

    /// <summary>
    /// Any exception becomes UnhandledError with no descriptor attached.
    /// </summary>
    public StartProcessResult StopProcess(ProcessDescriptor pd)
    {
        try
        {
            log.Information($"Get process behaviour and stop {pd.AppName} {pd.Name} {pd.Path}");
            var resStop = GetProcessBehaviour(pd).Stop(pd);
            log.Information($"Behaviour stopped {pd.AppName} {pd.Name} {pd.Path}");
            ProcessLogger.LogProcess("StopProcess", resStop);
            return resStop;
        }
        catch (Exception e)
        {
            return new StartProcessResult() { Error = StartProcessError.UnhandledError, ErrorText = e.Message };
        }
    }

    /// <summary>
    /// Unlike StartProcess, writes no descriptor file.
    /// </summary>
    public StartProcessResult RestartProcess(ProcessDescriptor pd, bool startWatcher = true)
    {
        var res = GetProcessBehaviour(pd).Restart(pd);
        ProcessLogger.LogProcess("RestartProcess", res);
        return res;
    }


    /// <summary>
    /// Raises RestartRequired first, then launches a new process by the app domain's friendly name
    /// and exits with code 0.
    /// </summary>
    internal void RestartAgent()
    {
        RestartRequired?.Invoke(this, EventArgs.Empty);
        Process.Start(AppDomain.CurrentDomain.FriendlyName);
        Environment.Exit(0);
    }

    internal void RestartMachine()
    {
        // -f forces applications closed, -r reboots and -t 0 removes the delay.
        Process.Start("shutdown.exe", "-f -r -t 0");
    }

    internal void ShutDown()
    {
        // /s shuts down and /t 0 removes the delay.
        Process.Start("shutdown", "/s /t 0");
    }

    /// <summary>
    /// '*' stands for '/', so a nested path can travel as one segment. The path is resolved against
    /// BuildsPath, or the current directory when that is empty. With base C:\Builds, "Demo*run.exe"
    /// becomes C:\Builds\Demo\run.exe and is accepted, while "..*x.exe" gives the relative path
    /// "..\x.exe" and is rejected. The rooted check catches a target on another drive, for which
    /// GetRelativePath returns an absolute path.
    /// </summary>
    public void StartGameByPath(string path)
    {
        var buildPath = _settingsService.Settings.Item().BuildsPath;
        path = path.Replace("*", "/");
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(buildPath) ? Directory.GetCurrentDirectory() : buildPath);
        path = Path.GetFullPath(Path.Combine(basePath, path));
        var relativePath = Path.GetRelativePath(basePath, path);
        if (relativePath == ".."
            || relativePath.StartsWith(".." + Path.DirectorySeparatorChar)
            || Path.IsPathRooted(relativePath))
        {
            throw new ArgumentException("Path must be located inside the builds folder", nameof(path));
        }

        Process.Start(new ProcessStartInfo()
        {
            FileName = path
        });
    }

    /// <summary>
    /// Kills only the first process whose name (without extension) matches, then returns; an empty
    /// ErrorText marks success.
    /// </summary>
    public StartProcessResult KillProcessByName(string name)
    {
        var processes = Process.GetProcesses();
        foreach (var process in processes)
        {
            if (process.ProcessName == name)
            {
                try
                {
                    process.Kill();
                    return new StartProcessResult()
                    {
                        ErrorText = ""
                    };
                }
                catch (Exception ex)
                {
                    return new StartProcessResult()
                    {
                        ErrorText = ex.Message
                    };
                }
            }
        }

        return new StartProcessResult()
        {
            ErrorText = $"process {name} not found"
        };
    }

    #region Instances
    /// <summary>
    /// A full path into the system directory, so taskkill is not looked up through PATH.
    /// </summary>
    static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
    
    /// <summary>
    /// Returns at once while the kill runs on a background task. If Process.Kill throws for any
    /// reason, taskkill /F /T force-ends the process and its tree. Errors are logged only when
    /// taskkill itself cannot be started.
    /// </summary>
    public void KillProcessById(int processId)
    {
        Task.Factory.StartNew(() =>
        {
            try
            {
                // Are you running as admin? Is it a 64-bit proccess?
                Process.GetProcessById(processId).Kill();
            }
            catch (Exception wex) // Win32Exception
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        TaskKillPath,
                        $"/F /pid {processId} /T")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                    });
                }
                catch (Exception e)
                {
                    log.Error(wex.Message);
                    log.Error(e.Message);
                }
            }
        });
    }

    #endregion
}
