/*
 * Checks the agent's process routes over HTTP, one test per route, against the shared agent
 * fixture's client and its Root folder of generated executables. Start posts a descriptor and Get
 * reads a route's StartProcessResult, and each test that leaves a process running stops it by GUID
 * at its end. Where a route's effect shows up only later, the tests poll the fixture's Pids with
 * SpinWait for up to 5 s.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Agent.Models;
using Agent.Modules.Settings;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class ProcessesTests(AgentFixture agent)
{
    /// <summary>
    /// Reads a GET route's body as a StartProcessResult; the null-forgiving operator asserts that a
    /// body is always returned.
    /// </summary>
    private async Task<StartProcessResult> Get(string url) => (await agent.Client.GetFromJsonAsync<StartProcessResult>(url))!;

    /// <summary>
    /// Unless exe is given, a fresh executable named after the process is made under Root, so each
    /// test runs its own binary. IsSessionInstance is always set, which is the case the
    /// second-start check relies on.
    /// </summary>
    private async Task<StartProcessResult> Start(string name, string? exe = null, string args = "")
    {
        var pd = new ProcessDescriptor { Name = name, Path = exe ?? AgentFixture.MakeExecutable(Path.Combine(agent.Root, name)), Args = args, IsSessionInstance = true };
        return (await (await agent.Client.PostAsJsonAsync("Processes/Start", pd)).Content.ReadFromJsonAsync<StartProcessResult>())!;
    }

    [Fact]
    public async Task StartRunsRecordsAndRefusesASecondSessionInstance()
    {
        var pd = (await Start("pstart")).ProcessDescriptor;
        // The PID in the answer must belong to a live process running exactly that file.
        Assert.Equal(Path.Combine(agent.Root, "pstart"), Process.GetProcessById(pd.PID).MainModule!.FileName);
        Assert.True(File.Exists(Path.Combine(agent.Service<SettingsService>().ConfigRoot, "LastProcessResultpstart.json")));
        var info = JObject.Parse(await (await agent.Client.PostAsJsonAsync("Echo/Agentinfo", new { })).Content.ReadAsStringAsync());
        Assert.Contains(info["gameProcesses"]!, p => (int)p["pid"]! == pd.PID);
        // A second start of the same session instance name is refused with UnhandledError rather
        // than run twice.
        Assert.Equal(StartProcessError.UnhandledError, (await Start("pstart")).Error);
        await Get($"Processes/Stop/{pd.GUID}");
    }

    [Fact]
    public async Task StopEndsTheProcessWithItsChildrenAndAnUnknownGuidIsAnError()
    {
        var child = AgentFixture.MakeExecutable(Path.Combine(agent.Root, "pchild"));
        // The shell starts the child in the background and waits on it, so the started process has
        // a child of its own.
        var pd = (await Start("pstop", "/bin/sh", $"-c \"{child} & wait\"")).ProcessDescriptor;
        // Waits for the expected count of matching processes before stopping, so the stop is not
        // checked against a tree that is still starting.
        Assert.True(SpinWait.SpinUntil(() => AgentFixture.Pids(child).Count == 2, 5000));
        await Get($"Processes/Stop/{pd.GUID}");
        // No match is left after the stop, showing the children ended with the shell.
        Assert.True(SpinWait.SpinUntil(() => AgentFixture.Pids(child).Count == 0, 5000));
        Assert.Equal(StartProcessError.UnhandledError, (await Get($"Processes/Stop/{Guid.NewGuid()}")).Error);
    }

    [Fact]
    public async Task RestartAnswersANewPidUnderTheSameGuid()
    {
        var pd = (await Start("prestart")).ProcessDescriptor;
        var res = (await Get($"Processes/Restart/{pd.GUID}")).ProcessDescriptor;
        Assert.Equal(pd.GUID, res.GUID);
        Assert.NotEqual(pd.PID, res.PID);
        // Only the new PID may still run the executable, so the old process must have ended.
        Assert.True(SpinWait.SpinUntil(() => AgentFixture.Pids(pd.Path).SequenceEqual(new[] { res.PID }), 5000));
        await Get($"Processes/Stop/{pd.GUID}");
    }

    [Fact]
    public async Task StartGameRunsOnlyInsideTheBuildsFolder()
    {
        var game = AgentFixture.MakeExecutable(Path.Combine(agent.Root, "builds", "App", "1", "game"));
        var outside = AgentFixture.MakeExecutable(Path.Combine(agent.Root, "outside"));
        // '*' separates path segments in the route, and this one resolves to builds/App/1/game
        // under Root.
        Assert.True((await agent.Client.GetAsync("Processes/Startgame/App*1*game")).IsSuccessStatusCode);
        Assert.Single(AgentFixture.Pids(game));
        // A '..' segment would lead out of builds, so the request fails and nothing is started.
        Assert.False((await agent.Client.GetAsync("Processes/Startgame/..*outside")).IsSuccessStatusCode);
        Assert.Empty(AgentFixture.Pids(outside));
    }

    [Fact]
    public async Task KillEndsAProcessByNameOrSaysItIsNotFound()
    {
        using var p = Process.Start(AgentFixture.MakeExecutable(Path.Combine(agent.Root, "pkill5")));
        // An empty ErrorText means the kill found the process by its name.
        Assert.Equal("", (await Get("Processes/Kill/pkill5")).ErrorText);
        Assert.True(p.WaitForExit(5000));
        // Once the process has exited, the same name answers the not-found text.
        Assert.Equal("process pkill5 not found", (await Get("Processes/Kill/pkill5")).ErrorText);
    }

    [Fact]
    public async Task VirtualDesktopRoutesReachTheStreamer()
    {
        // The streamer's install path comes from Windows' registry: here a start answers an error.
        Assert.Equal(HttpStatusCode.InternalServerError, (await agent.Client.GetAsync("Virtualdesktop/Start")).StatusCode);
        // Stop succeeds even though no streamer was started.
        Assert.True((await agent.Client.GetAsync("Virtualdesktop/Stop")).IsSuccessStatusCode);
    }
}
