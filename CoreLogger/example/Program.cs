/*
 * Top-level statements drive the static LoggerService; ConsoleLogger turns each entry into one
 * console line, and ConsoleLoggerProvider creates it in Init.
 */
using System;
using Core.Logger;

// CoreLogger's short example: one console provider registered, then Info, Error and Fatal reach
// it with the caller's member, file and line.
LoggerService.AddLoggerProvider<ConsoleLoggerProvider>();
LoggerService.Info("Station started");
LoggerService.Error(new InvalidOperationException("SteamVR is not running"), "Start failed");
LoggerService.Fatal(new LoggerException("Out of disk space"));
LoggerService.RemoveLoggerProvider<ConsoleLoggerProvider>();
LoggerService.Info("Nobody hears this");

internal class ConsoleLogger : ILogger
{
    public void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
        Console.WriteLine($"FATAL {exception.Message} at {memberName} {sourceFilePath}:{sourceLineNumber}");

    /// <summary>
    /// The caller's message comes before the exception's: "ERROR Start failed: SteamVR is not
    /// running at ...".
    /// </summary>
    public void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
        Console.WriteLine($"ERROR {message}: {exception.Message} at {memberName} {sourceFilePath}:{sourceLineNumber}");

    public void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
        Console.WriteLine($"INFO {message} at {memberName} {sourceFilePath}:{sourceLineNumber}");

    public void Dispose()
    {
    }
}

internal class ConsoleLoggerProvider : LoggerProvider<ILogger, ILoggerConfiguration>
{
    /// <summary>
    /// Init fills this property and ignores the configuration it is given.
    /// </summary>
    protected override ILogger Logger { get; set; }

    public override void Init(ILoggerConfiguration configuration) => Logger = new ConsoleLogger();
}
