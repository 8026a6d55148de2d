/*
 * Start, stop and restart for a process, each returning a StartProcessResult.
 */
using Agent.Models;

namespace Agent.Modules;

public interface IProcessBehaviour
{
    StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);
    StartProcessResult Stop(ProcessDescriptor pd);
    StartProcessResult Restart(ProcessDescriptor pd);
}
