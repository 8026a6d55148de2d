/*
 * Keeps two websockify processes running, each bridging a WebSocket port (permanent or temporary)
 * to the local VNC port; the paths and ports are read from settings once, at construction.
 * StartProxy launches both and starts a repeating 15-second check. On each check, if either PID no
 * longer exists, both are killed through ProcessesService, their PIDs are zeroed and StartProxy
 * launches them again. A PID of zero means not launched, and StartProxy does nothing while both
 * are non-zero.
 */
using System.Diagnostics;
using HTTPProtocol.Models;
using Serilog;
using Timer = System.Timers.Timer;
using ILogger = Serilog.ILogger;
using Agent.Modules.Settings;

namespace Agent.Modules.VNC;

public class VNCStreamer
{
    private readonly ILogger log = Log.ForContext(typeof(VNCStreamer));
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Static, so it is shared by every instance; SetTimer disposes the previous timer before
    /// creating a new one.
    /// </summary>
    private static Timer _timer;
    private readonly ProcessesService _processesService;
    
    private string _websockifyPath;
    private int _vncPort;
    
    private int _webSocketPortPermanent;
    private int _webSocketPortTemporary;
    
    private int _webSocketPortPermanentPID = 0;
    private int _webSocketPortTemporaryPID = 0;
    private const int TIME_BTW_PROC_CHECK = 15000;
    
    public VNCStreamer(SettingsService settingsService, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _websockifyPath = _settingsService.Settings.Item().WebSockifyPath;
        _webSocketPortPermanent = _settingsService.Settings.Item().VNCWebSocketPortPermanent;
        _webSocketPortTemporary = _settingsService.Settings.Item().VNCWebSocketPortTemporary;
        _processesService = processesService;
        _vncPort = _settingsService.Settings.Item().VNCPort;
    }

    public void StartProxy()
    {
        // Both PIDs set means already running; if only one is set, both are launched again and the
        // stored PID is overwritten.
        if (_webSocketPortPermanentPID != 0 && _webSocketPortTemporaryPID != 0)
        {
            return;
        }
        try
        {
            // The temporary instance starts first. If a launch throws, the error is logged and no
            // timer is set, and a PID already stored for the temporary instance is kept.
            _webSocketPortTemporaryPID = CreateProgramInstance(_webSocketPortTemporary);
            _webSocketPortPermanentPID = CreateProgramInstance(_webSocketPortPermanent);
            SetTimer();
        }
        catch (Exception e)
        {
            log.Error(e.Message);
        }
    }
    
    public int CreateProgramInstance(int port)
    {
        using var proc = new Process
        {
            StartInfo = { FileName = _websockifyPath, Arguments = $"{port} 127.0.0.1:{_vncPort}"}
        };
        proc.Start();
        return proc.Id;
    }

    private void SetTimer()
    {
        _timer?.Dispose();
        _timer = new Timer(TIME_BTW_PROC_CHECK);
        _timer.Elapsed += OnTimedEvent;
        // Keeps firing every 15000 ms until the timer is disposed.
        _timer.AutoReset = true;
        _timer.Enabled = true;
    }

    private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
    {
        CheckProcesses();
    }

    /// <summary>
    /// Restarts if either process is missing; both must exist for the check to pass.
    /// </summary>
    private void CheckProcesses()
    {
        if (IsRunning(_webSocketPortPermanentPID))
        {
            if (IsRunning(_webSocketPortTemporaryPID))
            {
                return;
            }
            Restart();
            return;
        }
        Restart();
    }

    /// <summary>
    /// Both processes are killed even if only one died, so the pair is relaunched together;
    /// StartProxy then sees both PIDs zero and also replaces the timer.
    /// </summary>
    private void Restart()
    {
        _processesService.KillProcessById(_webSocketPortPermanentPID);
        _webSocketPortPermanentPID = 0;
        _processesService.KillProcessById(_webSocketPortTemporaryPID);
        _webSocketPortTemporaryPID = 0;
        StartProxy();
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, and any process now
    /// holding the id counts as running.
    /// </summary>
    private bool IsRunning(int pid)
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
}
