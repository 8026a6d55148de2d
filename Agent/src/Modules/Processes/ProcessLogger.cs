/*
 * Writes one Serilog information line per process action; a null result or descriptor shows its
 * fields as null rather than throwing.
 */
using Agent.Models;
using Serilog;

namespace Agent.Modules.Processes;

public static class ProcessLogger
{
    private static readonly ILogger log = Log.ForContext(typeof(ProcessLogger));

    public static void LogProcess(string action, StartProcessResult result)
    {
        var pd = result?.ProcessDescriptor;
        log.Information("{Action}: {Name} {Path} PID {PID} GUID {GUID}, error {Error} {ErrorText}",
            action, pd?.Name, pd?.Path, pd?.PID, pd?.GUID, result?.Error, result?.ErrorText);
    }
}
