/*
 * Hosts the agent as an ASP.NET Core app: every service is registered as a singleton, then a few
 * are resolved and started in order before the controllers are served.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Agent.Modules;
using Agent.Modules.AmsCallback;
using Agent.Modules.BuildSyncService;
using Agent.Modules.Settings;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using Agent.Modules.VNC;
using Serilog;
using Valve.VR.Extensions;

Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton(sp =>
{
    var configuration = sp.GetRequiredService<IConfiguration>();
    // A relative "Config" resolves against the working directory; by default, devcon.exe is looked
    // for in the program's folder.
    return new SettingsService(configuration["ConfigRoot"] ?? "Config", configuration["DevconRoot"] ?? AppContext.BaseDirectory);
});
builder.Services.AddSingleton<ProcessRegistry>();
builder.Services.AddSingleton<ProcessesService>();
builder.Services.AddSingleton<AgentInfoService>();
builder.Services.AddSingleton<SteamVRProcessInfo>();
builder.Services.AddSingleton<OpenVrApi>();
builder.Services.AddSingleton<SteamVRService>();
builder.Services.AddSingleton<SoftwareInfoService>();
builder.Services.AddSingleton<BuildSyncService>();
builder.Services.AddSingleton<AudioService>();
builder.Services.AddSingleton<VirtualDesktopProcessInfo>();
builder.Services.AddSingleton<VNCStreamer>();
builder.Services.AddSingleton<AmsCallbackService>();

var app = builder.Build();
var services = app.Services;
var settingsService = services.GetRequiredService<SettingsService>();
// This first resolve reads AgentSettings.json, so a missing file stops startup; the builds folder
// is then created if it is absent.
Directory.CreateDirectory(settingsService.Settings.Item().BuildsPath);

var processesService = services.GetRequiredService<ProcessesService>();
var steamVRProcessInfo = services.GetRequiredService<SteamVRProcessInfo>();
steamVRProcessInfo.Init();
// Set once at startup, before app.Run lets any request start a process.
processesService.DefaultBehavior = new CommonProcessBehaviour(services.GetRequiredService<ProcessRegistry>(),
    settingsService, services.GetRequiredService<SteamVRService>(), steamVRProcessInfo, processesService);
services.GetRequiredService<VNCStreamer>().StartProxy();
// Resolved here only so they are constructed now instead of on first use; the container keeps the
// instances.
services.GetRequiredService<AudioService>();
services.GetRequiredService<VirtualDesktopProcessInfo>();
// CallAms runs once the server is listening, not when the service is resolved.
app.Lifetime.ApplicationStarted.Register(() => services.GetRequiredService<AmsCallbackService>().CallAms());

app.MapControllers();
app.Run();

public partial class Program
{
}
