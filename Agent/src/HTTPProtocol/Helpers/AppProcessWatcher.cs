/*
 * Keeps Model.ProcessId pointing at a running process whose main module file matches the full path
 * from the path function. The constructor checks once, then a timer repeats the check every
 * second; the lock makes checks run one at a time. Each check first re-tests the known id and
 * scans every process only if that fails.
 */
using System.Diagnostics;

namespace HTTPProtocol.Helpers;

/// <summary>
/// Watches in the background for a running process whose main module is the given executable.
/// Model.ProcessId holds its id while it runs, else null; OnProcessStopped fires when it exits.
/// A path function that throws (nothing installed) leaves nothing to watch.
/// </summary>
public class AppProcessWatcher : IDisposable
{
    private const int CheckInterval = 1000;
    private readonly Func<string> _getExePath;
    private readonly Timer _timer;
    private readonly object _lock = new();

    public AppProcessWatcher(string exePath) : this(() => exePath)
    {
    }

    public AppProcessWatcher(Func<string> getExePath)
    {
        _getExePath = getExePath;
        // Runs once before the timer starts, so Model is filled when the constructor returns.
        Check();
        _timer = new Timer(_ => Check(), null, CheckInterval, CheckInterval);
    }

    public AppProcessModel Model { get; } = new();

    public event EventHandler OnProcessStopped;

    private void Check()
    {
        lock (_lock)
        {
            try
            {
                // The path is read again on each check, so a changed path is picked up on the next
                // tick.
                Model.ExePath = Path.GetFullPath(_getExePath());
            }
            catch (Exception)
            {
                Model.ExePath = null;
            }

            if (Model.ProcessId is { } id && IsRunning(id, Model.ExePath))
                return;
            var found = Model.ExePath == null ? null : FindProcessId(Model.ExePath);
            // The event fires only when a tracked id is lost and nothing replaces it. For example,
            // if id 4120 exits and a new instance 5000 is found, stopped is false and the id
            // becomes 5000 without an event.
            var stopped = Model.ProcessId != null && found == null;
            Model.ProcessId = found;
            // Handlers run inside the lock, so any other check waits for them to finish.
            if (stopped)
                OnProcessStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    private static int? FindProcessId(string exePath)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (IsMainModule(process, exePath))
                    return process.Id;
            }
        }

        return null;
    }

    private static bool IsRunning(int pid, string exePath)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return IsMainModule(process, exePath);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false;
        }
    }

    private static bool IsMainModule(Process process, string exePath)
    {
        try
        {
            return string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Exited meanwhile, or not ours to read.
            return false;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }

    public class AppProcessModel
    {
        public string ExePath { get; set; }
        public int? ProcessId { get; set; }
    }
}
