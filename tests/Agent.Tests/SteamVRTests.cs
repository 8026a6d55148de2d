/*
 * Drives the agent's SteamVR routes over HTTP against a fake runtime under Root/vr. The
 * constructor points OpenVR's path file at that runtime and writes the device poses and the USB
 * device list each time, so every test starts from the same data. The stub executables write logs
 * that the tests read back. Tests that start SteamVR wait until the agent's process watcher sees
 * the tracked process, and only then stop or restart it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Modules;
using Agent.Modules.SteamVR;
using Xunit;

namespace Agent.Tests;

/// <summary>A SteamVR runtime of stand-ins under Root/vr: a tracker T and controllers A, B.</summary>
[Collection("Agent")]
public class SteamVRTests
{
    private readonly AgentFixture agent;
    private readonly string vr, tools, monitor;
    /// <summary>
    /// Request body for the zero-pose routes: a 2 by 3 play area and one collision bound of four
    /// corners, which the chaperone file must echo back.
    /// </summary>
    private readonly object zeroPose = new { area = new[] { 2, 3 }, bounds = new[] { new[] { 0, 0, 0, 0, 2, 0, 1, 2, 0, 1, 0, 0 } } };
    /// <summary>
    /// The two strings are expected to be written verbatim into the lighthouse database and
    /// chaperone file.
    /// </summary>
    private readonly object multiverse = new { lighthouseDb = "{\"db\":1}", chaperoneInfo = "{\"ch\":1}" };

    public SteamVRTests(AgentFixture agent)
    {
        this.agent = agent;
        vr = Path.Combine(agent.Root, "vr");
        tools = Path.Combine(agent.Root, "appdata", "tools");
        monitor = $"{vr}/rt/bin/win64/vrmonitor.exe";
        Directory.CreateDirectory(Path.Combine(agent.Root, "appdata", "openvr"));
        File.WriteAllText(Path.Combine(agent.Root, "appdata", "openvr", "openvrpaths.vrpath"), $$"""{"runtime":["{{vr}}/rt"],"config":["{{vr}}/cfg"]}""");
        // The stubs survive between test instances, so they are created only once and the symbolic
        // link is never made a second time.
        if (!File.Exists(monitor))
        {
            AgentFixture.MakeExecutable(monitor);
            Directory.CreateDirectory($"{vr}/rt/tools/lighthouse/bin/win64");
            File.CreateSymbolicLink($"{vr}/rt/tools/lighthouse/bin/win64/lighthouse_console.exe", $"{AgentFixture.SourceRoot}/stubs/tools/lighthouse_console.exe");
        }
        // Each line gives a serial and a 3x4 row-major pose: T has identity rotation at
        // translation (5, 6, 7), A sits at the origin and B at (2, 0, 0).
        File.WriteAllText($"{vr}/rt/devices.txt", "GenericTracker T 1 0 0 5 0 1 0 6 0 0 1 7\nController A 1 0 0 0 0 1 0 0 0 0 1 0\nController B 1 0 0 2 0 1 0 0 0 0 1 0\n");
        Directory.CreateDirectory(tools);
        // Maps serial T to the USB instance ID that devcon is expected to act on.
        File.WriteAllText($"{tools}/devices.txt", "USB\\VID_28DE\\T : Tracker\n");
    }

    /// <summary>
    /// Turns the answered JSON object into its property values, read as floats in property order.
    /// </summary>
    private static async Task<float[]> Pose(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).EnumerateObject().Select(p => p.Value.GetSingle()).ToArray();

    private async Task StartSteamVR()
    {
        await agent.Client.GetAsync("SteamVR/Start");
        await AgentFixture.Until(Watched);
    }

    private int SteamVRPid() => agent.Service<ProcessesService>().ByName(SteamVRService.SteamVRProcessName).PID;

    /// <summary>SteamVR/Stop acts only on what the watcher sees, so a test waits for it to see the tracked SteamVR.</summary>
    private bool Watched() => agent.Service<SteamVRProcessInfo>().Watcher.Model.ProcessId == SteamVRPid();

    [Fact]
    public async Task SteamVRJobsOverHttp()
    {
        var c = agent.Client;
        await StartSteamVR();
        var info = await (await c.PostAsJsonAsync("Echo/Agentinfo", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(SteamVRPid(), info.GetProperty("openVrInfo").GetProperty("steamVrProcess").GetProperty("pid").GetInt32());
        await c.GetAsync("SteamVR/Stop");
        await AgentFixture.Until(() => AgentFixture.Pids(monitor).Count == 0);

        // The answer keeps T's translation (5, 6, 7) and changes only the rotation part.
        float[] rotated = [1, 0, 0, 5, 0, 0, -1, 6, 0, 1, 0, 7];
        Assert.Equal(rotated, await Pose(await c.PostAsJsonAsync("SteamVR/Zeropose/T", zeroPose)));
        var chaperone = JsonNode.Parse(File.ReadAllText($"{vr}/cfg/chaperone_info.vrchap"))!;
        Assert.Equal(rotated, chaperone["standing_zero_pose"].Deserialize<float[]>());
        Assert.Equal([2, 3], chaperone["play_area"].Deserialize<float[]>());
        Assert.Equal([[0, 0, 0, 0, 2, 0, 1, 2, 0, 1, 0, 0]], chaperone["collision_bounds"].Deserialize<float[][]>());
        // The expected translation (1, 0, 0) is the midpoint of A at 0 and B at 2, with identity
        // rotation.
        Assert.Equal(new float[] { 1, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0 }, await Pose(await c.PostAsJsonAsync("SteamVR/Zeroposecontrollers", zeroPose)));

        var db = $"{vr}/cfg/lighthouse/lighthousedb.json";
        Assert.Equal("true", await (await c.PostAsJsonAsync("SteamVR/Multiverse", multiverse)).Content.ReadAsStringAsync());
        Assert.Equal(("{\"db\":1}", "{\"ch\":1}"), (File.ReadAllText(db), File.ReadAllText($"{vr}/cfg/chaperone_info.vrchap")));
        // The database is left read-only after the write.
        Assert.True(File.GetAttributes(db).HasFlag(FileAttributes.ReadOnly));
        Assert.Equal("true", await c.GetStringAsync("SteamVR/Resetmultiverse"));
        // Resetting removes both files that Multiverse wrote.
        Assert.False(File.Exists(db) || File.Exists($"{vr}/cfg/chaperone_info.vrchap"));

        Assert.Equal("true", await c.GetStringAsync("SteamVR/Restartdevice/T"));
        // Only the last two lines are checked, because the log may hold lines from earlier runs.
        Assert.Equal(["disable @USB\\VID_28DE\\T", "enable @USB\\VID_28DE\\T"], File.ReadAllLines($"{tools}/devcon.log")[^2..]);
        Assert.Equal("true", await c.GetStringAsync("SteamVR/Shutdowntracker/T"));
        Assert.Equal("/serial T poweroff", File.ReadAllLines($"{tools}/lighthouse_console.log")[^1]);
    }

    [Fact]
    public async Task OnlyTrackerPoseRotatedUnknownSerialsFailAndDbReadOnlyAgain()
    {
        var db = $"{vr}/cfg/lighthouse/lighthousedb.json";
        Directory.CreateDirectory(Path.GetDirectoryName(db)!);
        File.WriteAllText(db, "{}");
        // Controller A's pose comes back unchanged, since only a tracker's pose is rotated.
        Assert.Equal(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 }, await Pose(await agent.Client.PostAsJsonAsync("SteamVR/Zeropose/A", zeroPose)));
        // A database that already exists is made read-only again as well.
        Assert.True(File.GetAttributes(db).HasFlag(FileAttributes.ReadOnly));
        // An unknown serial answers 204 with no body instead of a pose.
        Assert.Equal(HttpStatusCode.NoContent, (await agent.Client.PostAsJsonAsync("SteamVR/Zeropose/X", zeroPose)).StatusCode);
        Assert.Equal("false", await agent.Client.GetStringAsync("SteamVR/Restartdevice/X"));
    }

    [Fact]
    public async Task MultiverseRestartsSteamVROnlyWhenTracked()
    {
        await StartSteamVR();
        var pid = SteamVRPid();
        await agent.Client.PostAsJsonAsync("SteamVR/Multiverse", multiverse);
        // Multiverse restarts the tracked SteamVR, so the PID changes.
        Assert.NotEqual(pid, SteamVRPid());
        // Waits until only the new monitor runs and the watcher follows it; otherwise the stop
        // below could miss it.
        await AgentFixture.Until(() => AgentFixture.Pids(monitor).SequenceEqual([SteamVRPid()]) && Watched());

        await agent.Client.GetAsync("SteamVR/Stop");
        await AgentFixture.Until(() => AgentFixture.Pids(monitor).Count == 0);
        await agent.Client.PostAsJsonAsync("SteamVR/Multiverse", multiverse);
        // With no tracked SteamVR, Multiverse starts nothing.
        Assert.Empty(AgentFixture.Pids(monitor));
    }
}
