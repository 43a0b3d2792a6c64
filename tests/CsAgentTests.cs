using Microsoft.AspNetCore.Builder;
using TorbeRex.CustomerService.Agent;
using TorbeRex.Stubs.Anthropic;

namespace TorbeRex.CustomerService.Tests;

/// <summary>The built-in agent on an open session, through Anthropic's stand-in.</summary>
public sealed class CsAgentTests : IAsyncLifetime
{
    private WebApplication _anthropic = null!;

    public async Task InitializeAsync()
    {
        var url = Mailboxes.FreeUrl();
        _anthropic = AnthropicServer.Build(url);
        await _anthropic.StartAsync();
        Environment.SetEnvironmentVariable("TORBEREX_ANTHROPIC_URL", url);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("TORBEREX_ANTHROPIC_URL", null);
        await _anthropic.DisposeAsync();
    }

    [Fact]
    public async Task TheAgentReadsTheMessageAndPutsItsDraftRestoredInTheReplyBox()
    {
        var (s, host) = await Mailboxes.OpenAsync("identifiers");
        await using var _s = s;
        var id = s.Queue.Single(m => m.Subject == "Invoice 2024-117").Id;
        var doing = new List<string>();
        var answer = await new CsAgent(host, s, "sk-ant-test", "claude-sonnet-5-5")
            .AskAsync(id, "Invoice 2024-117", "Draft the reply to Kari Nordmann", doing.Add, CancellationToken.None);

        Assert.Equal(["Reading the message…", "Writing the draft…"], doing);
        var draft = s.DraftOf(id);
        Assert.Equal("agent", draft.By);
        Assert.StartsWith("Dear Kari Nordmann,\n\nThank you for your message about \"Invoice 2024-117\".", draft.Text);
        Assert.Equal("Drafted the reply", Assert.Single(s.FindingsOf(id)).Title);
        Assert.Equal("I read the message from Kari Nordmann about \"Invoice 2024-117\" and put a draft reply in your reply box.", answer);
    }

    [Fact]
    public async Task ARefusedKeyIsSaidPlainly()
    {
        var (host, store, config) = Mailboxes.Studio();
        await using var s = new CsSession(host, store, config);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new CsAgent(host, s, "not-a-key", config.Model).AskAsync("INBOX:1", "Hello", "Answer it", _ => { }, CancellationToken.None));
        Assert.Equal("Anthropic refused the API key: give it again in Customer Service's settings.", e.Message);
    }
}
