/*
 * Starts real native processes through the agent's routes and ProcessesService, built by
 * MakeExecutable under Root/bin, and checks the agent's view through Agentinfo and its registry.
 * Alive counts a pid as running only while /proc lists it and its stat does not show state Z,
 * since a killed child stays listed until reaped. Dispose kills every process whose command line
 * holds Root/bin, so a failed test leaves none behind.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class ProcessTests(AgentFixture agent) : IDisposable
{
    private ProcessesService Processes => agent.Service<ProcessesService>();

    private ProcessDescriptor Descriptor(string name, bool session = false) => new()
    {
        Name = name, Path = AgentFixture.MakeExecutable(Path.Combine(agent.Root, "bin", name)), Args = "", IsSessionInstance = session
    };

    private static bool Alive(int pid) => AgentFixture.Pids("").Contains(pid) && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z");

    [Fact]
    public async Task BhapticsPlayerStartsShowsInAgentinfoAndStops()
    {
        // The backslash is an ordinary character on Linux, so this is one folder named
        // appdata\bHapticsPlayer directly under Root.
        AgentFixture.MakeExecutable(Path.Combine(agent.Root, "appdata\\bHapticsPlayer", "BhapticsPlayer.exe"));
        var started = await agent.Client.GetFromJsonAsync<StartProcessResult>("Bhapticsplayer/Start");
        Assert.True(Alive(started!.ProcessDescriptor.PID));
        // Until takes a plain Func<bool>, so the condition blocks on .Result.
        await AgentFixture.Until(() => agent.AgentInfo().Result.BhapticsPlayerProcess?.PID == started.ProcessDescriptor.PID);

        await agent.Client.GetAsync("Bhapticsplayer/Stop");
        // Alive ignores zombies, so this passes once the process exits, even before it is reaped.
        await AgentFixture.Until(() => !Alive(started.ProcessDescriptor.PID));
        await AgentFixture.Until(() => agent.AgentInfo().Result.BhapticsPlayerProcess == null);
    }

    [Fact]
    public async Task AlvrStartAnswersTheLauncherErrorAndStopAnswers()
    {
        var result = await agent.Client.GetFromJsonAsync<StartProcessResult>("Alvr/Start");
        // No ALVR launcher exists here, so starting answers UnhandledError with text naming the
        // launcher.
        Assert.Equal(StartProcessError.UnhandledError, result!.Error);
        Assert.Contains("ALVR Launcher.exe", result.ErrorText);
        Assert.True((await agent.Client.GetAsync("Alvr/Stop")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task TheWatcherMarksAnExitedSessionInstanceStoppedAndANewOneReplacesIt()
    {
        var started = await agent.Client.PostAsJsonAsync("Processes/Start", Descriptor("session", true));
        var first = (await started.Content.ReadFromJsonAsync<StartProcessResult>())!.ProcessDescriptor;
        await Task.Delay(1500);
        Process.GetProcessById(first.PID).Kill();
        await AgentFixture.Until(() => agent.AgentInfo().Result.GameProcesses.Single(p => p.GUID == first.GUID).IsRun == false);

        // Starting another session instance drops the first from Processes.
        var third = Processes.StartProcess(Descriptor("session", true));
        Assert.Equal(StartProcessError.None, third.Error);
        Assert.False(Processes.Processes.ContainsKey(first.GUID));
        await Task.Delay(1500);
        Processes.StopProcess(third.ProcessDescriptor);
        // The first one's watcher went with it: it does not add the first back when this one ends.
        await Task.Delay(1500);
        Assert.False(Processes.Processes.ContainsKey(first.GUID));
    }

    [Fact]
    public void RegistryRestoresSavedDescriptorsOfLiveProcessesOnly()
    {
        // One process stays alive and one is killed and waited on, so only the live one's saved
        // descriptor may come back.
        var live = Processes.StartProcess(Descriptor("restored"), false).ProcessDescriptor;
        var dead = Processes.StartProcess(Descriptor("gone"), false).ProcessDescriptor;
        Process.GetProcessById(dead.PID).Kill();
        Process.GetProcessById(dead.PID).WaitForExit();

        // A fresh registry built from the same SettingsService must restore what the service
        // saved.
        var registry = new ProcessRegistry(agent.Service<SettingsService>());
        Assert.Equal(live.PID, registry.ByGUID(live.GUID).PID);
        // An unrestored GUID gives a descriptor with no Name, not null.
        Assert.Null(registry.ByGUID(dead.GUID).Name);
        Processes.StopProcess(live);
    }

    public void Dispose()
    {
        foreach (var pid in AgentFixture.Pids(Path.Combine(agent.Root, "bin")))
            Process.GetProcessById(pid).Kill();
    }
}
