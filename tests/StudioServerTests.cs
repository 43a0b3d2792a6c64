/*
 * Builds a studio server over a mailbox session with the customer-service plug-in, then drives it
 * through an MCP HTTP client: it checks the instructions and tool names, lists the queue, reads
 * and drafts a reply to the first message, and reads an unknown id.
 */
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using TorbeRex.Studio;

namespace TorbeRex.CustomerService.Tests;

/// <summary>The plug-in's tools served as the studio's stand-in program serves them, to an MCP client.</summary>
public class StudioServerTests
{
    /// <summary>
    /// Takes the first content block as text; if that block is not text, the cast throws
    /// InvalidCastException.
    /// </summary>
    static string Text(CallToolResult r) => ((TextContentBlock)r.Content[0]).Text;

    [Fact]
    public async Task AnAgentFindsTheToolsWorksTheQueueAndHearsAToolsOwnError()
    {
        var (session, host) = await Mailboxes.OpenAsync();
        await using var _s = session;
        var plugin = new CustomerServicePlugin();
        plugin.Initialize(host);
        await using var app = StudioServer.Build(host, plugin, Mailboxes.FreeUrl());
        await app.StartAsync();
        Assert.True(host.Agent.Listening);

        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new Uri(host.Agent.Url) }));
        Assert.Equal(plugin.AgentInstructions, client.ServerInstructions);
        // Names are sorted before comparing, so the order the server lists them in doesn't matter.
        Assert.Equal(["mail_draft_reply", "mail_lookup", "mail_mark", "mail_next_request", "mail_note", "mail_queue", "mail_read"],
            (await client.ListToolsAsync()).Select(t => t.Name).Order());

        var queue = await client.CallToolAsync("mail_queue", new Dictionary<string, object?> { ["filter"] = "all" });
        Assert.Contains("\"subject\":\"Delivery time\"", Text(queue));
        var id = session.Queue[0].Id;
        Assert.Contains("Any news on the refund?", Text(await client.CallToolAsync("mail_read", new Dictionary<string, object?> { ["id"] = id })));
        await client.CallToolAsync("mail_draft_reply", new Dictionary<string, object?> { ["id"] = id, ["text"] = "It is refunded." });
        Assert.Equal("It is refunded.", session.DraftOf(id).Text);

        // An id not in the session comes back as an error result with message text, not as an
        // exception from CallToolAsync.
        var error = await client.CallToolAsync("mail_read", new Dictionary<string, object?> { ["id"] = "INBOX:999" });
        Assert.True(error.IsError);
        Assert.Equal("The message is no longer in the inbox.", Text(error));
        await app.StopAsync();
    }
}
