/*
 * Sends one GET request to the callback URL, read from settings on each call, and logs the
 * outcome. Send failures and non-success status codes, which EnsureSuccessStatusCode turns into
 * exceptions, are logged and not rethrown. The handler is static, so every instance shares its
 * cookie container and its redirect following.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Agent.Modules.Settings;
using Serilog;

namespace Agent.Modules.AmsCallback;

public class AmsCallbackService
{
    private readonly Settings.SettingsService _settingsService;
    private readonly ILogger log = Serilog.Log.ForContext(typeof(AmsCallbackService));
    protected readonly HttpClient Client;

    private static readonly HttpClientHandler ClientHandler = new HttpClientHandler
    {
        AllowAutoRedirect = true, UseCookies = true, CookieContainer = new CookieContainer()
    };

    public AmsCallbackService(Settings.SettingsService settingsService)
    {
        Client = new HttpClient(ClientHandler);
        _settingsService = settingsService;
    }


    internal async Task CallAms()
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            _settingsService.Settings.Item().AmsCallbackUrl);
        try
        {
            var responseMessage = await Client.SendAsync(request);
            // A 4xx or 5xx reply throws here and ends in the catch below.
            responseMessage.EnsureSuccessStatusCode();
            log.Information("AMS callback ok");
        }
        catch (Exception e)
        {
            log.Error(e, "Error in AMS callback");
        }
    }
}
