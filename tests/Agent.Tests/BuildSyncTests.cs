using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using Agent.Modules.Settings;
using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class BuildSyncTests(AgentFixture agent)
{
    Task<string> Get(string url) => agent.Client.GetStringAsync(url);
    string[] Down => Directory.GetFiles(Path.Combine(agent.Root, "down"));

    string ServeZip(string app)
    {
        // The zip's root holds folder b1, so its entry is b1/game.exe. The file's text is the app
        // name, so a later check can tell the served copy apart.
        var dir = Path.Combine(agent.Root, "zip", app);
        Directory.CreateDirectory(Path.Combine(dir, "b1"));
        File.WriteAllText(Path.Combine(dir, "b1", "game.exe"), app);
        var zip = Path.Combine(agent.Root, "www", "builds", app, "b1");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        ZipFile.CreateFromDirectory(dir, zip);
        return Convert.ToHexString(MD5.HashData(File.ReadAllBytes(zip)));
    }

    [Fact]
    public async Task DownloadbuildInstallsTheBuild()
    {
        var hash = ServeZip("sync");
        // The hash goes lowercase here and uppercase in the second sync, so both cases must be
        // accepted.
        Assert.Equal("Done", await Get($"Echo/Downloadbuild/sync/b1/{hash.ToLower()}/127.0.0.1"));
        Assert.True(File.Exists(Path.Combine(agent.Root, "builds", "sync", "b1", "game.exe")));
        var info = await agent.Client.PostAsJsonAsync("Echo/Agentinfo", new { });
        // Checks the raw JSON: the installed versions list b1 under the app name.
        Assert.Contains("\"sync\":[\"b1\"]", await info.Content.ReadAsStringAsync());
        Assert.Empty(Down);

        // Synced again over the files already there, the build is the served one.
        File.WriteAllText(Path.Combine(agent.Root, "builds", "sync", "b1", "game.exe"), "old");
        Assert.Equal("Done", await Get($"Echo/Downloadbuild/sync/b1/{hash}/127.0.0.1"));
        Assert.Equal("sync", File.ReadAllText(Path.Combine(agent.Root, "builds", "sync", "b1", "game.exe")));
    }

    [Fact]
    public async Task WrongHashAnswersErrorAndLeavesNoZip()
    {
        ServeZip("bad");
        // 00 matches no MD5 hash, so the route answers Error and nothing may be left installed.
        Assert.Equal("Error", await Get("Echo/Downloadbuild/bad/b1/00/127.0.0.1"));
        Assert.Empty(Down);
        Assert.False(Directory.Exists(Path.Combine(agent.Root, "builds", "bad")));
    }

    [Fact]
    public async Task RunningDownloadShowsProgressAnswersBusyAndStops()
    {
        var settings = agent.Service<SettingsService>().Settings.Item();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // Downloads go to ServicePort, so the agent connects to this raw listener instead of the
        // fixture's.
        settings.ServicePort = ((IPEndPoint)server.LocalEndpoint).Port;
        try
        {
            var first = Get("Echo/Downloadbuild/slow/b1/00/127.0.0.1");
            using var conn = await server.AcceptTcpClientAsync();
            // Reads the request so the reply is only sent once the agent has asked.
            await conn.GetStream().ReadAsync(new byte[4096]);
            // Promises 100000 bytes but sends 100, so progress holds at 100 / 100000 * 100 = 0.1
            // percent while the agent waits for the rest.
            await conn.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n"u8.ToArray().Concat(new byte[100]).ToArray());
            var info = "";
            // Polls up to 100 times, 50 ms apart (about 5 seconds), until that progress appears.
            for (var i = 0; i < 100 && !info.Contains("\"progressPercentage\":0.1,"); i++, await Task.Delay(50))
                info = await (await agent.Client.PostAsJsonAsync("Echo/Agentinfo", new { })).Content.ReadAsStringAsync();
            Assert.Contains("\"fileName\":\"b1\",\"progressPercentage\":0.1,\"status\":\"Downloading\"", info);
            // A second download started while the first runs answers Busy.
            Assert.Equal("Busy", await Get("Echo/Downloadbuild/slow/b2/00/127.0.0.1"));
            Assert.Equal("true", await Get("Echo/Downloadbuild/stop"));
            // The first request now ends with Canceled. The 10-second limit makes WaitAsync throw
            // rather than hang the run.
            Assert.Equal("Canceled", await first.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Empty(Down);
        }
        finally
        {
            // Restored so later downloads reach the fixture's listener again.
            settings.ServicePort = agent.ServerPort;
            server.Stop();
        }
    }

    [Fact]
    public async Task TrackingIniIsDownloadedAndHashed()
    {
        Directory.CreateDirectory(Path.Combine(agent.Root, "builds", "ini", "b1"));
        // The listener serves this file at /downloadtrackingini/ini/Tracking.ini.
        Directory.CreateDirectory(Path.Combine(agent.Root, "www", "downloadtrackingini", "ini"));
        File.WriteAllText(Path.Combine(agent.Root, "www", "downloadtrackingini", "ini", "Tracking.ini"), "[t]");
        await Get($"Echo/Downloadtrackingini/127.0.0.1/{agent.ServerPort}/ini/b1");
        // The answer is the uppercase MD5 hex of the downloaded ini bytes.
        Assert.Equal(Convert.ToHexString(MD5.HashData("[t]"u8.ToArray())), await Get("Echo/Gettrackingini/ini/b1/"));
        // A build without an ini answers an empty string.
        Assert.Equal("", await Get("Echo/Gettrackingini/ini/none/"));
        Directory.CreateDirectory(Path.Combine(agent.Root, "builds", "ini2", "b1"));
        // ini2 has a build folder but nothing served for it, and the route then fails.
        Assert.False((await agent.Client.GetAsync($"Echo/Downloadtrackingini/127.0.0.1/{agent.ServerPort}/ini2/b1")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task ManifestIsUploadedListedReadAndBackedUp()
    {
        var build = Path.Combine(agent.Root, "builds", "man", "b1");
        Directory.CreateDirectory(build);
        async Task<string> Upload(string version) => await (await agent.Client.PostAsJsonAsync("Echo/UploadManifest",
            new { Path = "man", Version = version, Manifest = "{m}" })).Content.ReadAsStringAsync();
        // Uploading needs an existing build folder: b1 exists, none does not.
        Assert.Equal("true", await Upload("b1"));
        Assert.Equal("false", await Upload("none"));
        Assert.Contains("\"man/b1\"", await Get("Echo/GetGameManifestlist"));
        Assert.Equal("{m}", await Get("Echo/GetGameManifest/man/b1/"));
        Assert.Equal("", await Get("Echo/GetGameManifest/man/none/"));
        // The body is the JSON string "man/b1", and the backup lands in the build folder as
        // manifest.json.bak.
        await agent.Client.PostAsJsonAsync("Echo/BackupManifest", "man/b1");
        Assert.Equal("{m}", File.ReadAllText(Path.Combine(build, "manifest.json.bak")));
    }
}
