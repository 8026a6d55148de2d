/*
 * Keeps running ProcessDescriptors indexed both by GUID and by Name, changing the two dictionaries
 * together under one lock. The constructor reloads descriptors saved as LastProcessResult files in
 * the settings' config root and keeps only those whose PID still belongs to a process named like
 * the executable. Processes hands out the live dictionary, and reads through it, ByName and ByGUID
 * take no lock.
 */
using Agent.Modules.Settings;
using Agent.Models;
using Newtonsoft.Json;
using Serilog;
using System.Diagnostics;

namespace Agent.Modules;

public class ProcessRegistry
{
    // dictionary with guid as a key and process as value
    public IDictionary<Guid, ProcessDescriptor> Processes { get; } =
        new Dictionary<Guid, ProcessDescriptor>();

    /// <summary>
    /// Holds one descriptor per Name; Add throws on a repeated name, so callers remove the old
    /// entry first.
    /// </summary>
    private readonly Dictionary<string, ProcessDescriptor> _processesByName =
        new Dictionary<string, ProcessDescriptor>();

    private readonly SettingsService _settingsService;
    private readonly object _lock = new ();

    private readonly ILogger log = Log.ForContext(typeof(ProcessRegistry));

    public ProcessRegistry(SettingsService settingsService)
    {
        _settingsService = settingsService;
        // Dictionary.Add throws here if two saved files that are still active share a GUID or a
        // Name.
        var pds = this.FindPdInSavedFiles();
        foreach (var pd in pds)
        {
            if (this.CheckProcessIsActive(pd.PID, pd.Path))
            {
                this.Processes.Add(pd.GUID,pd);
                this._processesByName.Add(pd.Name, pd);
            }
        }
    }

    public void Add(ProcessDescriptor pd)
    {
        lock (_lock)
        {
            this.Processes.Add(pd.GUID, pd);
            this._processesByName.Add(pd.Name,pd);
        }
    }

    public void Remove(ProcessDescriptor pd)
    {
        lock (_lock)
        {
            this.Processes.Remove(pd.GUID);
            this._processesByName.Remove(pd.Name);
        }
    }

    /// <summary>
    /// Indexer assignment adds or replaces, so this also re-adds a descriptor that was removed.
    /// </summary>
    public void Update(ProcessDescriptor pd)
    {
        lock (_lock)
        {
            this._processesByName[pd.Name] = pd;
            this.Processes[pd.GUID] = pd;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name; CommonProcessBehaviour.Start catches it.
    /// </summary>
    public ProcessDescriptor ByName(string name)
    {
        return this._processesByName[name];
    }

    /// <summary>
    /// Returns a new empty descriptor, not null, for an unknown GUID.
    /// </summary>
    public ProcessDescriptor ByGUID(Guid guid)
    {
        if (!Processes.ContainsKey(guid))
            return new ProcessDescriptor();
        return Processes[guid];
    }

    private List<ProcessDescriptor> FindPdInSavedFiles()
    {
        var files = Directory.GetFiles(_settingsService.ConfigRoot);
        var pds = new List<ProcessDescriptor>();
        foreach (var file in files)
        {
            if (file.Contains("LastProcessResult"))
            {
                var reader = new StreamReader(file);
                var json = reader.ReadToEnd();
                try
                {
                    // Invalid JSON is logged and the file skipped.
                    var pd = JsonConvert.DeserializeObject<ProcessDescriptor>(json);
                    pds.Add(pd);
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
                finally
                {
                    reader.Close();
                }
            }
        }

        return pds;
    }

    /// <summary>
    /// Both the PID and the name must match: for a path ending in app.exe and PID 4200, this is
    /// true only if process 4200 is named "app", which rejects a PID reused by another program.
    /// </summary>
    private bool CheckProcessIsActive(int pid, string path)
    {
        var file = Path.GetFileNameWithoutExtension(path);
        foreach (var p in Process.GetProcesses())
        {
            if (p.Id == pid && p.ProcessName == file)
                return true;
        }

        return false;
    }
}
