using Xunit;

namespace Agent.Tests;

[Collection("Agent")]
public class EchoTests(AgentFixture agent)
{
    [Fact]
    public async Task HelloAndPingAnswer()
    {
        Assert.Equal("hello, world", await agent.Client.GetStringAsync("Echo/Hello"));
        Assert.Equal("true", await agent.Client.GetStringAsync("Echo/Ping"));
    }
}
