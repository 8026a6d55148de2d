/*
 * Starts one in-process agent for the whole test run through WebApplicationFactory, with its
 * settings, builds, downloads and XDG_DATA_HOME all under a fresh temporary folder. The
 * constructor copies the project's AgentSettings.json into Root/config, patching in free ports,
 * short delays and the local listener's address. It then starts the listener and only after that
 * builds the factory with ConfigRoot and DevconRoot. Serve answers from Root/www and records each
 * path in Requests for tests to inspect. Dispose stops the VNC timer, kills leftover processes
 * found through /proc, then deletes the whole folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Agent.Modules.VNC;
using HTTPProtocol.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests;

/// <summary>
/// One agent for the whole run, started the program's own way, in a temporary station folder:
/// its settings, builds, downloads and LocalApplicationData (XDG_DATA_HOME) live under Root.
/// An HTTP listener on 127.0.0.1 stands in for the AMS and the build server.
/// </summary>
public class AgentFixture : IDisposable
{
    /// <summary>
    /// These are three distinct loopback ports for VNC and the two websocket proxies; Dispose later
    /// finds the proxies by these numbers in their command lines.
    /// </summary>
    public readonly int VncPort = FreePort(), ProxyPermanent = FreePort(), ProxyTemporary = FreePort();
    public readonly string Root = Directory.CreateTempSubdirectory("agent-tests").FullName;
    public readonly HttpListener Server = new();
    /// <summary>
    /// Serve adds to this from its own loop, so readers take the same lock, as EchoTests does.
    /// </summary>
    public readonly List<string> Requests = new();
    public readonly int ServerPort = FreePort();
    public readonly WebApplicationFactory<Program> Factory;
    public readonly HttpClient Client;

    public AgentFixture()
    {
        // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so this sends the OpenVR
        // stub's paths file and the agent's app-data files under Root/appdata. It is set before
        // the agent starts.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "appdata")).FullName);
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // Starts from the project's real settings, found through SourceRoot, so any key not
        // overwritten here keeps its shipped value.
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(SourceRoot, "Agent", "Config", "AgentSettings.json")));
        settings["AmsCallbackUrl"] = $"http://127.0.0.1:{ServerPort}/ams";
        settings["ServicePort"] = ServerPort;
        settings["BuildsPath"] = Path.Combine(Root, "builds");
        settings["BuildSynchSettings"]!["DownPath"] = Path.Combine(Root, "down");
        settings["VNCPort"] = VncPort;
        settings["VNCWebSocketPortPermanent"] = ProxyPermanent;
        settings["VNCWebSocketPortTemporary"] = ProxyTemporary;
        // These three delays are cut to 10 so tests do not sit waiting on them.
        settings["AudioDeviceChangeDelay"] = 10;
        settings["MultiverseUpdateLatency"] = 10;
        settings["RestartTrackerDelay"] = 10;
        File.WriteAllText(Path.Combine(Root, "config", "AgentSettings.json"), settings.ToString());

        Directory.CreateDirectory(Path.Combine(Root, "www"));
        Server.Prefixes.Add($"http://127.0.0.1:{ServerPort}/");
        Server.Start();
        // Fire and forget: the loop ends when Server.Stop in Dispose makes GetContextAsync throw.
        _ = Serve();

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("ConfigRoot", Path.Combine(Root, "config"))
            .UseSetting("DevconRoot", Path.Combine(SourceRoot, "stubs", "tools")));
        // CreateClient starts the host, so the agent's startup work begins here, after the
        // settings file and listener exist.
        Client = Factory.CreateClient();
    }

    public static string SourceRoot
    {
        get
        {
            // Walks up from the test binary's folder until one holds Station.sln. If none does,
            // GetDirectoryName eventually gives null and Path.Combine throws.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Station.sln")))
                dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    /// <summary>
    /// Resolves from the started host's root service provider.
    /// </summary>
    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public async Task<AgentInfo> AgentInfo() =>
        await (await Client.PostAsJsonAsync("Echo/Agentinfo", new { })).Content.ReadFromJsonAsync<AgentInfo>();

    /// <summary>Waits for the condition, polling every 100 ms, and fails if it never holds.</summary>
    public static async Task Until(Func<bool> done, int seconds = 5)
    {
        // With the default 5 seconds this checks up to 50 times, 100 ms apart. It then checks once
        // more in the assert, so a condition that turns true during the last delay still passes.
        for (var i = 0; i < seconds * 10 && !done(); i++)
            await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>Serves Root/www: each request is recorded, a missing file answers 404.</summary>
    private async Task Serve()
    {
        while (Server.IsListening)
        {
            HttpListenerContext context;
            try { context = await Server.GetContextAsync(); } catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            // Recorded before the file check, so requests that get 404 are listed too.
            lock (Requests) Requests.Add(path);
            // Maps the unescaped URL path onto Root/www, e.g. /builds/sync/b1 becomes
            // Root/www/builds/sync/b1.
            var file = Path.Combine(Root, "www", Uri.UnescapeDataString(path).TrimStart('/'));
            if (File.Exists(file))
            {
                var bytes = await File.ReadAllBytesAsync(file);
                context.Response.ContentLength64 = bytes.Length;
                // A client that drops mid-body makes the write throw; the error is ignored so the
                // loop keeps serving.
                try { await context.Response.OutputStream.WriteAsync(bytes); } catch (Exception) { }
            }
            else
                context.Response.StatusCode = 404;
            // Closing sends the response, carrying the 404 status where no file matched.
            context.Response.Close();
        }
    }

    /// <summary>A native executable at path that runs until killed, whatever its arguments.</summary>
    public static string MakeExecutable(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every call compiles the same small C program to path, using a compiler named cc on the
        // PATH. The program loops on pause(), so it lives until a signal ends it.
        var source = Path.Combine(Path.GetTempPath(), "agent-tests-pause.c");
        File.WriteAllText(source, "#include <unistd.h>\nint main(void) { for (;;) pause(); }\n");
        // Waits for the compiler so the executable exists when the method returns.
        Process.Start("cc", new[] { "-o", path, source })!.WaitForExit();
        return path;
    }

    /// <summary>The pids of running processes whose command line holds the text.</summary>
    public static List<int> Pids(string commandLineText) =>
        Directory.EnumerateDirectories("/proc").Select(d => Path.GetFileName(d))
            .Where(p => int.TryParse(p, out _))
            .Where(p => { try { return File.ReadAllText($"/proc/{p}/cmdline").Replace('\0', ' ').Contains(commandLineText); } catch (Exception) { return false; } })
            .Select(int.Parse).ToList();

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The listener stops at once, so the port is
        // only known to have been free at that moment.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // VNCStreamer's check timer is static: stop it so no proxy comes back after the run.
        (typeof(VNCStreamer).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null) as IDisposable)?.Dispose();
        // Kills the proxies, found by their port followed by the VNC host, and anything whose
        // command line holds Root. Kill(true) takes each process tree with it.
        foreach (var pid in Pids($"{ProxyPermanent} 127.0.0.1").Concat(Pids($"{ProxyTemporary} 127.0.0.1")).Concat(Pids(Root)))
            try { Process.GetProcessById(pid).Kill(true); } catch (Exception) { }
        Factory.Dispose();
        Server.Stop();
        // Recursive delete of everything the run created under the temporary folder.
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// All tests in the "Agent" collection share one AgentFixture, and xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[CollectionDefinition("Agent")]
public class AgentCollection : ICollectionFixture<AgentFixture>
{
}
