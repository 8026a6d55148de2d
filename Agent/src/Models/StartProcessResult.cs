/*
 * The process that a start, stop or restart acted on, with an error kind and its text.
 */
namespace Agent.Models;

public class StartProcessResult
{
    public ProcessDescriptor ProcessDescriptor { get; set; }
    public StartProcessError Error { get; set; }
    public string ErrorText { get; set; }
}

public enum StartProcessError
{
    None,
    ProcessRunningError,
    UnhandledError,
    StartTimeoutExpired,
    ProcessNotFound
}
