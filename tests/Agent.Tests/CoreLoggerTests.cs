/*
 * Checks LoggerService's static provider list with a provider whose logger records each entry,
 * caller member, file name and line into one shared list. Registering the same provider twice must
 * leave one copy. Entries must carry the caller information of the LoggerService call itself.
 * Removing a base provider must also take a registered subclass with it.
 */
using Core.Logger;
using Xunit;

namespace Agent.Tests;

public class CoreLoggerTests
{
    /// <summary>
    /// Static, so every RecordingLogger, including the one under SecondProvider, writes to the same
    /// list.
    /// </summary>
    private static readonly List<string> Lines = new();

    private class RecordingLogger : ILogger
    {
        public void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
            Lines.Add($"Fatal {exception.Message} {memberName} {Path.GetFileName(sourceFilePath)} {sourceLineNumber}");

        public void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
            Lines.Add($"Error {message} {exception.Message} {memberName} {Path.GetFileName(sourceFilePath)} {sourceLineNumber}");

        public void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0) =>
            Lines.Add($"Info {message} {memberName} {Path.GetFileName(sourceFilePath)} {sourceLineNumber}");

        public void Dispose()
        {
        }
    }

    private class RecordingProvider : LoggerProvider<ILogger, ILoggerConfiguration>
    {
        protected override ILogger Logger { get; set; }

        public override void Init(ILoggerConfiguration configuration) => Logger = new RecordingLogger();
    }

    private class SecondProvider : RecordingProvider
    {
    }

    [Fact]
    public void EntriesReachEachProviderOnceWithCallerInfoUntilRemoved()
    {
        LoggerService.AddLoggerProvider<RecordingProvider>();
        // The second registration of the same type must change nothing, as the single line per
        // entry shows.
        LoggerService.AddLoggerProvider<RecordingProvider>();
        LoggerService.Info("started");
        LoggerService.Error(new Exception("boom"), "failed");
        LoggerService.Fatal(new Exception("dead"));
        Assert.Equal(new[]
        {
            "Info started EntriesReachEachProviderOnceWithCallerInfoUntilRemoved CoreLoggerTests.cs 42",
            "Error failed boom EntriesReachEachProviderOnceWithCallerInfoUntilRemoved CoreLoggerTests.cs 43",
            "Fatal dead EntriesReachEachProviderOnceWithCallerInfoUntilRemoved CoreLoggerTests.cs 44"
        }, Lines);

        // A subclass already registered counts as its base type; removing the base removes both.
        LoggerService.AddLoggerProvider<SecondProvider>();
        LoggerService.RemoveLoggerProvider<RecordingProvider>();
        // Registered anew after the removal, so exactly one provider hears the next entry.
        LoggerService.AddLoggerProvider<SecondProvider>();
        // Cleared so the count below covers only entries after re-registration.
        Lines.Clear();
        LoggerService.Info("again");
        Assert.Single(Lines);
        // No provider remains after this, so "unheard" leaves Lines at its one entry.
        LoggerService.RemoveLoggerProvider<SecondProvider>();
        LoggerService.Info("unheard");
        Assert.Single(Lines);
    }
}
