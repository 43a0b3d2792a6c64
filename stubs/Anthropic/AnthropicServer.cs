// A stand-in for Anthropic's Messages API (Anthropic can't be had here). It works from each request:
// given the mail tools and a new question, it reads the message the system prompt names (mail_read),
// drafts a reply from what it read (mail_draft_reply), and ends the turn saying what it did.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorbeRex.Stubs.Anthropic;

public static partial class AnthropicServer
{
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapPost("/v1/messages", async (HttpContext c) =>
        {
            if (c.Request.Headers["x-api-key"].ToString() is not { } key || !key.StartsWith("sk-ant-"))
                return Error(401, "authentication_error", "invalid x-api-key");
            var request = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject;
            if (request?["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", "messages: at least one message is required");
            var tools = (request["tools"] as JsonArray ?? []).Select(t => t?["name"]?.ToString()).ToHashSet();
            return Results.Json(Answer(request["model"]?.ToString() ?? "", Turn(request["system"]?.ToString() ?? "", messages, tools)));
        });
        return app;
    }

    /// <summary>The next step: read the message, then draft from what was read, then say what was done.</summary>
    private static JsonArray Turn(string system, JsonArray messages, HashSet<string?> tools)
    {
        var results = messages[^1]?["content"] as JsonArray;
        var result = results?.FirstOrDefault(b => b?["type"]?.ToString() == "tool_result");
        if (result is null)
        {
            var id = MessageId().Match(system);
            if (!id.Success || !tools.Contains("mail_read"))
                return [Text("I have no message open to work on: open one and ask me again.")];
            return [Text("I'll read the message first."), ToolUse("mail_read", new JsonObject { ["id"] = id.Groups[1].Value })];
        }
        if (result["is_error"]?.GetValue<bool>() == true)
            return [Text("The tool answered with an error: " + result["content"])];
        var asked = messages[^2]?["content"]?.AsArray().LastOrDefault(b => b?["type"]?.ToString() == "tool_use");
        var read = LastRead(messages);
        if (asked?["name"]?.ToString() == "mail_read" && read is not null && tools.Contains("mail_draft_reply"))
        {
            var reply = $"Dear {read.Value.Name},\n\nThank you for your message about \"{read.Value.Subject}\". " +
                        "We are looking into it and will come back to you shortly.\n\nBest regards";
            return [ToolUse("mail_draft_reply", new JsonObject { ["id"] = read.Value.Id, ["text"] = reply })];
        }
        return [Text(read is null ? "Done." :
            $"I read the message from {read.Value.Name} about \"{read.Value.Subject}\" and put a draft reply in your reply box.")];
    }

    /// <summary>The sender and subject of the message mail_read gave, from its result in the conversation.</summary>
    private static (string Id, string Name, string Subject)? LastRead(JsonArray messages)
    {
        foreach (var message in messages.Reverse())
            foreach (var block in message?["content"] as JsonArray ?? [])
            {
                if (block?["type"]?.ToString() != "tool_result" || block["is_error"]?.GetValue<bool>() == true) continue;
                try
                {
                    var read = JsonNode.Parse(block["content"]!.ToString());
                    if (read?["messages"] is not JsonArray thread) continue;
                    var id = read["id"]!.ToString();
                    var from = (thread.FirstOrDefault(m => m?["id"]?.ToString() == id) ?? thread[^1])!["from"];
                    var name = from?["display"]?.ToString() is { Length: > 0 } display ? display : from?["value"]?.ToString() ?? "";
                    return (id, name, read["subject"]?.ToString() ?? "");
                }
                catch (JsonException) { }
            }
        return null;
    }

    private static JsonObject Answer(string model, JsonArray content) => new()
    {
        ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..24], ["type"] = "message", ["role"] = "assistant", ["model"] = model,
        ["content"] = content,
        ["stop_reason"] = content.Any(b => b?["type"]?.ToString() == "tool_use") ? "tool_use" : "end_turn",
        ["stop_sequence"] = null,
        ["usage"] = new JsonObject { ["input_tokens"] = 0, ["output_tokens"] = 0 },
    };

    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    private static JsonObject ToolUse(string name, JsonObject input) => new()
    {
        ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..24], ["name"] = name, ["input"] = input,
    };

    private static IResult Error(int status, string type, string message) => Results.Json(new JsonObject
    {
        ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    }, statusCode: status);

    [GeneratedRegex(@"The message open in front of them is (\S+) \(")]
    private static partial Regex MessageId();
}
