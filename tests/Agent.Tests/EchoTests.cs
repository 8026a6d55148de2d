/*
 * Checks the agent's Echo routes and its startup work against the shared fixture. The startup test
 * waits for the agent's first call to /ams, then checks that the SteamVR watcher, the default
 * process behaviour and the Virtual Desktop instance exist and that media info arrives. Other
 * tests read installed builds and media through Agentinfo, delete files under the faked
 * LocalApplicationData, and watch the two websocket proxies through /proc.
 */
using System.Net;
using Agent.Modules;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class EchoTests(AgentFixture agent)
{
    [Fact]
    public async Task StartJoinsTheServices()
    {
        // Serve fills Requests from its own loop, so the list is read under the lock Serve takes.
        await AgentFixture.Until(() => { lock (agent.Requests) return agent.Requests.Contains("/ams"); });
        Assert.NotNull(agent.Service<SteamVRProcessInfo>().Watcher);
        Assert.NotNull(agent.Service<ProcessesService>().DefaultBehavior);
        Assert.NotNull(VirtualDesktopProcessInfo.Instance);
        await AgentFixture.Until(() => agent.Service<AgentInfoService>().CurrentMediaInfo != null);
    }

    [Fact]
    public async Task HelloAndPingAnswer()
    {
        Assert.Equal("hello, world", await agent.Client.GetStringAsync("Echo/Hello"));
        Assert.Equal("true", await agent.Client.GetStringAsync("Echo/Ping"));
    }

    [Fact]
    public async Task AgentinfoReportsBuildsMediaAndProcesses()
    {
        // Folders under builds are read as app then version: here Arena with version 1.2.
        Directory.CreateDirectory(Path.Combine(agent.Root, "builds", "Arena", "1.2"));
        await AgentFixture.Until(() => agent.Service<AgentInfoService>().CurrentMediaInfo != null);
        var info = await agent.AgentInfo();
        Assert.Equal(new[] { "1.2" }, info.InstalledVersions["Arena"]);
        Assert.Equal(2, info.MediaInfo.PlaybackDevices.Count);
        Assert.True(info.MediaInfo.CurrentCaptureDevice.IsDefaultDevice);
        Assert.NotNull(info.OpenVrInfo);
        Assert.NotNull(info.GameProcesses);
    }

    [Fact]
    public async Task DeletesCalibrationAndHubSkinFiles()
    {
        // Root/appdata is XDG_DATA_HOME, so this is the Talmetia/Game folder under
        // LocalApplicationData as the agent sees it.
        var folder = Directory.CreateDirectory(Path.Combine(agent.Root, "appdata", "Talmetia", "Game")).FullName;
        foreach (var (route, file) in new[] { ("Deletecalibrationfile", "Calibrate.json"), ("Deletehubskinfile", "HubSkin.json") })
        {
            File.WriteAllText(Path.Combine(folder, file), "{}");
            Assert.Equal("true", await agent.Client.GetStringAsync("Echo/" + route));
            Assert.False(File.Exists(Path.Combine(folder, file)));
        }
    }

    [Fact]
    public async Task GetIpAddressAnswersAnIPv4Address()
    {
        var ip = IPAddress.Parse(await agent.Client.GetStringAsync("Echo/GetIpAddress"));
        Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, ip.AddressFamily);
    }

    [Fact]
    public async Task BothProxiesRunAndComeBackWhenOneExits()
    {
        // A proxy is found by its listen port followed by the VNC address in its command line.
        List<int> Proxy(int port) => AgentFixture.Pids($"{port} 127.0.0.1:{agent.VncPort}");
        await AgentFixture.Until(() => Proxy(agent.ProxyPermanent).Count == 1 && Proxy(agent.ProxyTemporary).Count == 1);
        var (permanent, temporary) = (Proxy(agent.ProxyPermanent)[0], Proxy(agent.ProxyTemporary)[0]);
        // Only the temporary proxy is killed. Both must still come back with new pids, the
        // temporary one within 20 seconds.
        System.Diagnostics.Process.GetProcessById(temporary).Kill();
        await AgentFixture.Until(() => Proxy(agent.ProxyTemporary) is [var restarted] && restarted != temporary, 20);
        await AgentFixture.Until(() => Proxy(agent.ProxyPermanent) is [var restarted] && restarted != permanent);
    }
}
