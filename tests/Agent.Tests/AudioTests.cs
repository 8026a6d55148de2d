/*
 * Drives the agent's audio routes over HTTP and checks the effect through Echo/Agentinfo and the
 * saved settings file. Media first waits until AgentInfoService holds media info, then reads a
 * fresh copy each time it is called. Update posts one AudioDeviceInfo and returns the agent's true
 * or false answer.
 */
using System.Net.Http.Json;
using Agent.Modules;
using HTTPProtocol.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class AudioTests(AgentFixture agent)
{
    private async Task<MediaInfo> Media()
    {
        await AgentFixture.Until(() => agent.Service<AgentInfoService>().CurrentMediaInfo != null);
        return (await agent.AgentInfo()).MediaInfo;
    }

    private async Task<bool> Update(string route, AudioDeviceInfo device) =>
        await (await agent.Client.PostAsJsonAsync("Audio/" + route, device)).Content.ReadFromJsonAsync<bool>();

    [Fact]
    public async Task AnotherDeviceMarkedDefaultBecomesTheDefaultAndIsSaved()
    {
        var media = await Media();
        var playback = media.PlaybackDevices.First(d => !d.IsDefaultDevice);
        var capture = media.CaptureDevices.First(d => !d.IsDefaultDevice);
        // Both copies are flagged default before posting, and that flag is what the agent acts on
        // to switch devices.
        playback.IsDefaultDevice = capture.IsDefaultDevice = true;
        await Update("Updateaudiodevie", playback);
        await Update("Updatecapturedevice", capture);

        media = await Media();
        Assert.Equal(playback.Id, media.CurrentPlaybackDevice.Id);
        // Exactly one playback device is default afterwards, so the previous default lost its
        // flag.
        Assert.Equal(new[] { playback.Id }, media.PlaybackDevices.Where(d => d.IsDefaultDevice).Select(d => d.Id));
        Assert.Equal(capture.Id, media.CurrentCaptureDevice.Id);
        // The choice must also persist to the settings file the fixture wrote under Root/config.
        var saved = JObject.Parse(File.ReadAllText(Path.Combine(agent.Root, "config", "AgentSettings.json")));
        Assert.Equal(playback.Id, (Guid)saved["AudioDevice"]!["Id"]!);
        Assert.Equal(capture.Id, (Guid)saved["CaptureDevice"]!["Id"]!);
    }

    [Fact]
    public async Task UpdateAnswersFalseForAnUnknownDeviceOrWhileAnotherUpdateRuns()
    {
        var media = await Media();
        var device = media.PlaybackDevices.First(d => !d.IsDefaultDevice);

        // A fresh Guid matches no device, so the agent answers false.
        Assert.False(await Update("Updateaudiodevie", new AudioDeviceInfo { Id = Guid.NewGuid(), IsDefaultDevice = true }));

        device.Volume = 17;
        Assert.True(await Update("Updateaudiodevie", device));
        Assert.Equal(17, (await Media()).PlaybackDevices.Single(d => d.Id == device.Id).Volume);

        device.IsMuted = !device.IsMuted;
        device.IsDefaultDevice = true;
        // Setting UpdatingAudio directly stands for an update in progress. The agent then refuses
        // and changes nothing, which the next assert checks.
        agent.Service<AgentInfoService>().UpdatingAudio = true;
        Assert.False(await Update("Updateaudiodevie", device));
        agent.Service<AgentInfoService>().UpdatingAudio = false;
        Assert.False((await Media()).PlaybackDevices.Single(d => d.Id == device.Id).IsDefaultDevice);

        // With the flag cleared, the same request goes through, mute change included.
        Assert.True(await Update("Updateaudiodevie", device));
        Assert.True((await Media()).PlaybackDevices.Single(d => d.Id == device.Id).IsMuted);
    }

    [Fact]
    public async Task PlayAndStopAnswer()
    {
        // Playing needs Windows' winmm: here Play logs the error and Stop has nothing to stop.
        Assert.True((await agent.Client.GetAsync("Audio/Play")).IsSuccessStatusCode);
        Assert.True((await agent.Client.GetAsync("Audio/Stop")).IsSuccessStatusCode);
    }
}
