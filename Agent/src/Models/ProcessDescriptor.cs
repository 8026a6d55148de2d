/*
 * A process the agent launches and tracks: its path and arguments, PID, running flag and Guid.
 */
namespace Agent.Models;

public class ProcessDescriptor
{
    public string Name { get; set; }
    public string AppName { get; set; }
    public string Path { get; set; }
    public string Args { get; set; }
    public int PID { get; set; }
    public bool IsRun { get; set; }
    public Guid GUID { get; set; }
    public bool IsSessionInstance { get; set; }
}
