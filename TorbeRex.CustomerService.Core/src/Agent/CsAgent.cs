/*
 * Runs a chat between the operator and Anthropic's Messages API, one conversation per open mail
 * message, and lets the model call Customer Service tools until it stops asking for them. AskAsync
 * adds the operator's question to that message's history and then loops. On each pass, CallAsync
 * posts the whole history with the system prompt and the tool list, each tool_use block runs
 * through ToolCatalog.InvokeAsync against one shared MailTools instance, and the results go back
 * as the next user turn. ToolCatalog builds the tool list once, in the constructor, by reading
 * [McpServerTool] methods and their parameters into JSON schemas. A history lasts across calls
 * until Forget drops it.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService.Agent;

/// <summary>The plug-in's agent: the operator's words go to Anthropic's Messages API with the Customer
/// Service tools (reading the open message, looking things up in the model, drafting an answer) until
/// it answers in plain words.</summary>
public sealed class CsAgent
{
    /// <summary>Long answers take time: five minutes before a request gives up.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private IStudioHost _host;
    private CsSession _session;
    private string _apiKey;
    private string _model;
    /// <summary>
    /// Built once, so every request and every conversation offers the same tools.
    /// </summary>
    private readonly IReadOnlyList<ToolDef> _tools;
    /// <summary>
    /// One MailTools instance serves every tool call in every conversation.
    /// </summary>
    private readonly MailTools _target;
    // One conversation per open message.
    private readonly Dictionary<string, JsonArray> _conversations = new();

    public CsAgent(IStudioHost host, CsSession session, string apiKey, string model)
    {
        _host = host;
        _session = session;
        _apiKey = apiKey;
        _model = model;
        // mail_next_request is left out of the list, so a call to it by name gets the "no tool"
        // error in AskAsync rather than running.
        _tools = ToolCatalog.From(typeof(MailTools)).Where(t => t.Name != "mail_next_request").ToList();
        _target = new MailTools(_host);
    }

    private static string ApiUrl =>
        (Environment.GetEnvironmentVariable("TORBEREX_ANTHROPIC_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') : "https://api.anthropic.com")
        + "/v1/messages";

    private string System(string messageId, string subject)
    {
        // Only the first 40 table names are listed, which keeps the prompt's length bounded for
        // large projects.
        var model = _host.HasProject
            ? $"The open model is the project {_host.ProjectName}: its tables are " +
                $"{string.Join(", ", _host.Tables.Select(t => t.Name).Take(40))}. "
            : "No project is open, so there is no model to look things up in: say so if the answer needs one. ";
        // The prompt is rebuilt on every AskAsync call, so it reflects the project and subject of
        // that moment while the message history carries over.
        return MailTools.Instructions + "\n\n"
            + $"You are TorbeRex Studio's built-in agent, working with the operator of the mailbox "
            + $"{_session.Config.Account?.Address} ({CsConfig.RoleTitle(_session.Config.Role).ToLowerInvariant()}). "
            + $"The message open in front of them is {messageId} (\"{subject}\"): read it with "
            + "mail_read before you answer about it. When they ask for a reply, look up the facts first "
            + "(mail_lookup), say what you found with mail_note, and put the reply in their reply box "
            + "with mail_draft_reply; then tell them in one or two sentences what you did. "
            + model
            + "Be brief. Write to the operator in the language they write in.";
    }

    /// <summary>One question to the model, over the messages it has already seen in this chat;
    /// <paramref name="doing"/> hears what is going on ("reading the message…", "looking it up…").</summary>
    public async Task<string> AskAsync(string messageId, string subject, string question,
        Action<string> doing, CancellationToken ct)
    {
        // The first question about a message starts an empty history. Later questions with the
        // same id continue it, so the model still has its earlier tool results.
        if (!_conversations.TryGetValue(messageId, out var messages))
            _conversations[messageId] = messages = new JsonArray();
        // The model sees the question and the subject with privacy tokens; the answer is restored
        // before the operator sees it.
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = await _session.ForAgentAsync(question) });

        // The subject also goes through ForAgentAsync before it is put into the prompt.
        var system = System(messageId, await _session.ForAgentAsync(subject));
        var answer = new StringBuilder();
        const int maxTurns = 16;
        // At most 16 round trips. Each turn is one CallAsync plus whatever tools that reply asked
        // for.
        for (var turn = 0; turn < maxTurns; turn++)
        {
            var reply = await CallAsync(system, messages, ct);
            var content = reply["content"] as JsonArray ?? [];
            // The content is cloned because a JsonNode can have only one parent, and the original
            // still belongs to reply.
            messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = content.DeepClone() });

            // Holds one tool_result per tool_use block in this reply, each tied to its block by
            // tool_use_id.
            var results = new JsonArray();
            foreach (var block in content)
            {
                var kind = block?["type"]?.GetValue<string>();
                if (kind == "text")
                    answer.Append(block!["text"]?.GetValue<string>()).Append('\n');
                else if (kind == "tool_use")
                {
                    var name = block!["name"]!.GetValue<string>();
                    // A status line goes out before each tool runs; an unmapped name shows as the
                    // name followed by an ellipsis.
                    doing(name switch
                    {
                        "mail_read" => "Reading the message…",
                        "mail_lookup" => "Looking it up in the model…",
                        "mail_draft_reply" => "Writing the draft…",
                        "mail_note" => "Noting what it found…",
                        "mail_queue" => "Reading the queue…",
                        _ => name + "…",
                    });
                    var tool = _tools.FirstOrDefault(t => t.Name == name);
                    // An unknown tool does not end the loop: it becomes an error result that the
                    // model reads on the next turn.
                    var (text, isError) = tool is null
                        ? ($"There is no tool {name}.", true)
                        : await ToolCatalog.InvokeAsync(tool, _target, block["input"] as JsonObject);
                    results.Add(new JsonObject
                    {
                        ["type"] = "tool_result", ["tool_use_id"] = block["id"]!.GetValue<string>(),
                        ["content"] = text, ["is_error"] = isError,
                    });
                }
            }
            // The loop stops when the model stops for any reason other than tool_use, or when it
            // reported tool_use but no tool_use block was found. Otherwise the results go back as
            // the next user turn.
            if (reply["stop_reason"]?.GetValue<string>() != "tool_use" || results.Count == 0) break;
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = results });
            // Only the final turn's text is returned; text from the turns that led to tool calls
            // is dropped, unless no turn is left to follow them.
            if (turn < maxTurns - 1) answer.Clear();
        }
        // Trim drops the newline that follows the last text block.
        return _session.Restore(answer.ToString().Trim());
    }

    private async Task<JsonNode> CallAsync(string system, JsonArray messages, CancellationToken ct)
    {
        // The history is cloned into the body, and the tools array is rebuilt on each call.
        // max_tokens caps every reply at 4096.
        var body = new JsonObject
        {
            ["model"] = _model, ["max_tokens"] = 4096, ["system"] = system,
            ["tools"] = new JsonArray(_tools.Select(t => t.ToApi()).ToArray()),
            ["messages"] = messages.DeepClone(),
        };
        // A 429 or 529 is retried twice, after 4 and then 8 seconds, so at most three requests go
        // out. Any other failure, or a third 429 or 529, throws.
        for (var attempt = 0; ; attempt++)
        {
            // The request is built anew on each attempt because an HttpRequestMessage cannot be
            // sent twice.
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            req.Headers.Add("x-api-key", _apiKey);
            req.Headers.Add("anthropic-version", "2023-06-01");
            using var r = await Http.SendAsync(req, ct);
            var json = await r.Content.ReadAsStringAsync(ct);
            if (r.IsSuccessStatusCode)
                return JsonNode.Parse(json) ?? throw new InvalidOperationException("Anthropic's answer was empty.");
            if (r.StatusCode is HttpStatusCode.TooManyRequests or (HttpStatusCode)529 && attempt < 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(4 * (attempt + 1)), ct);
                continue;
            }
            string? detail = null;
            // If the body is not JSON or has no error.message, detail stays null and the reason
            // phrase is used instead.
            try { detail = JsonNode.Parse(json)?["error"]?["message"]?.GetValue<string>(); }
            catch (Exception) { }
            // 401 and 429 get fixed text for the operator; a 429 reaches here only after the
            // retries. Other codes show the number and detail, e.g. a 529 after retries reads
            // "Anthropic answered 529: …".
            throw new InvalidOperationException(r.StatusCode switch
            {
                HttpStatusCode.Unauthorized =>
                    "Anthropic refused the API key: give it again in Customer Service's settings.",
                HttpStatusCode.TooManyRequests =>
                    "Anthropic says the key has sent too much for now: try again in a minute.",
                _ => $"Anthropic answered {(int)r.StatusCode}: {detail ?? r.ReasonPhrase}",
            });
        }
    }

    /// <summary>Forget the conversation of one open message.</summary>
    public void Forget(string messageId)
    {
        // An id with no conversation is simply ignored.
        _conversations.Remove(messageId);
    }
}

/// <summary>A tool, in the shape both the wire and the client need - read off a `[McpServerTool]` method.</summary>
public sealed record ToolDef(string Name, string Description, JsonObject InputSchema,
    MethodInfo Method)
{
    /// <summary>
    /// The schema is cloned because the same JsonObject cannot be attached to the tools array of
    /// more than one request.
    /// </summary>
    public JsonObject ToApi() => new()
    {
        ["name"] = Name, ["description"] = Description, ["input_schema"] = InputSchema.DeepClone(),
    };
}

/// <summary>Reads a type's <c>[McpServerTool]</c> methods as tool definitions and runs them.</summary>
public static class ToolCatalog
{
    /// <summary>Its <c>[McpServerTool]</c> methods, in the shape the wire needs; the description and
    /// the settable parameters come off the method and its <c>[Description]</c>s.</summary>
    public static IReadOnlyList<ToolDef> From(Type toolType)
    {
        var tools = new List<ToolDef>();
        // Only public instance methods that carry the attribute become tools.
        foreach (var method in toolType.GetMethods(BindingFlags.Public
            | BindingFlags.Instance))
        {
            var attr = method.GetCustomAttribute<ModelContextProtocol.Server.McpServerToolAttribute>();
            if (attr is null) continue;
            var properties = new JsonObject();
            var required = new JsonArray();
            foreach (var p in method.GetParameters())
            {
                // Nullable<T> is unwrapped, so int? maps to "integer". Every type other than int,
                // long, double and bool is declared "string".
                var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
                var property = new JsonObject
                {
                    ["type"] = type == typeof(int) || type == typeof(long) ? "integer"
                        : type == typeof(double) ? "number" : type == typeof(bool) ? "boolean" : "string",
                };
                var about = p.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
                if (about is not null) property["description"] = about.Description;
                properties[p.Name!] = property;
                // A parameter is required when it has no default and is not a Nullable<T>. A
                // string? without a default still counts as required, since its ParameterType is
                // plain string.
                if (!p.HasDefaultValue && Nullable.GetUnderlyingType(p.ParameterType) is null) required.Add(p.Name!);
            }
            // The tool is named by the attribute's Name, or else by the method name.
            tools.Add(new ToolDef(attr.Name ?? method.Name,
                method.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description ?? "",
                new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required },
                method));
        }
        return tools;
    }

    /// <summary>Run one tool; a thrown error stays inside the call, where the model reads it.</summary>
    public static async Task<(string Text, bool IsError)> InvokeAsync(ToolDef tool, object target, JsonObject? input)
    {
        try
        {
            // Arguments are built in parameter order. A missing or JSON-null value takes the
            // parameter's default, or null when it has none.
            var arguments = tool.Method.GetParameters().Select(p =>
            {
                var node = input?[p.Name!];
                if (node is null || node.GetValueKind() == System.Text.Json.JsonValueKind.Null)
                    return p.HasDefaultValue ? p.DefaultValue : null;
                // The node is converted to the declared type, e.g. 5 into an int. A mismatch
                // throws and is caught below as an error result.
                return System.Text.Json.JsonSerializer.Deserialize(node, p.ParameterType);
            }).ToArray();
            var result = tool.Method.Invoke(target, arguments);
            // A Task<string> gives its text. Any other Task, including Task<int>, gives "done"
            // once it has finished.
            if (result is Task<string> text) return (await text, false);
            if (result is Task task) { await task; return ("done", false); }
            return (result?.ToString() ?? "", false);
        }
        catch (Exception ex)
        {
            // Reflection wraps a synchronous throw in TargetInvocationException, so it is
            // unwrapped to give the model the tool's own message. A fault from an awaited task
            // already arrives unwrapped.
            var cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            return (cause.Message, true);
        }
    }
}
