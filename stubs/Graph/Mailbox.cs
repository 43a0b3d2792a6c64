// A stand-in for Microsoft Graph's mail API (Graph can't be had here): one mailbox's messages, drafts
// and sent mail, and the calls on them.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using MimeKit;

namespace TorbeRex.Stubs.Graph;

internal sealed class Mailbox
{
    private readonly string _address;
    private readonly List<JsonObject> _messages = [];
    private readonly Dictionary<string, List<JsonObject>> _attachments = [];
    private int _next;

    /// <summary>The folder's .eml files: what this mailbox sent is in sentitems, the rest in the inbox.</summary>
    public Mailbox(string address, string folder)
    {
        _address = address;
        foreach (var path in Directory.GetFiles(folder, "*.eml").Order())
        {
            var m = MimeMessage.Load(path);
            var sent = m.From.Mailboxes.Any(f => f.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
            var html = m.HtmlBody is not null;
            var text = m.TextBody ?? GraphServer.Text(m.HtmlBody ?? "");
            var id = NewId();
            _attachments[id] = m.Attachments.OfType<MimePart>().Select((p, i) =>
            {
                using var bytes = new MemoryStream();
                p.Content.DecodeTo(bytes);
                return new JsonObject
                {
                    ["@odata.type"] = "#microsoft.graph.fileAttachment", ["id"] = $"{id}-a{i}", ["name"] = p.FileName,
                    ["contentType"] = p.ContentType.MimeType, ["size"] = bytes.Length, ["isInline"] = false,
                    ["contentBytes"] = Convert.ToBase64String(bytes.ToArray()),
                };
            }).ToList();
            _messages.Add(new JsonObject
            {
                ["id"] = id, ["parentFolderId"] = sent ? "sentitems" : "inbox",
                ["conversationId"] = GraphServer.ConversationOf(m),
                ["internetMessageId"] = "<" + m.MessageId + ">",
                ["subject"] = m.Subject ?? "",
                ["bodyPreview"] = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) is var p && p.Length > 255 ? p[..255] : p,
                ["body"] = new JsonObject { ["contentType"] = html ? "html" : "text", ["content"] = m.HtmlBody ?? m.TextBody ?? "" },
                ["receivedDateTime"] = Date(m.Date), ["sentDateTime"] = Date(m.Date),
                ["isRead"] = sent, ["isDraft"] = false,
                ["flag"] = new JsonObject { ["flagStatus"] = "notFlagged" },
                ["importance"] = m.Importance switch { MessageImportance.High => "high", MessageImportance.Low => "low", _ => "normal" },
                ["inferenceClassification"] = m.Headers["X-Focus"] ?? "focused",
                ["categories"] = new JsonArray((m.Headers["Keywords"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(k => (JsonNode)k).ToArray()),
                ["hasAttachments"] = _attachments[id].Count > 0,
                ["from"] = GraphServer.Person(m.From.Mailboxes.First()),
                ["toRecipients"] = GraphServer.People(m.To), ["ccRecipients"] = GraphServer.People(m.Cc),
                ["replyTo"] = GraphServer.People(m.ReplyTo),
                ["singleValueExtendedProperties"] = new JsonArray(new JsonObject { ["id"] = "Integer 0xe08", ["value"] = new FileInfo(path).Length.ToString(CultureInfo.InvariantCulture) }),
            });
        }
    }

    private string NewId() => "AAMkAD" + (++_next).ToString("D6", CultureInfo.InvariantCulture);

    private static string Date(DateTimeOffset d) => d.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public IResult Handle(string method, string[] path, IQueryCollection query, JsonObject? body, bool html)
    {
        var id = path is ["messages", var messageId, ..] ? messageId : "";
        var message = _messages.FirstOrDefault(m => (string)m["id"]! == id);
        if (path is ["messages", _, ..] && message is null)
            return GraphServer.Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
        switch (method, path)
        {
            case ("GET", ["mailFolders", "inbox"]):
                return Results.Json(new JsonObject { ["id"] = "inbox", ["displayName"] = "Inbox",
                    ["totalItemCount"] = _messages.Count(m => (string)m["parentFolderId"]! == "inbox") });
            case ("GET", ["mailFolders", "inbox", "messages"]):
                return List(_messages.Where(m => (string)m["parentFolderId"]! == "inbox"), query, html);
            case ("GET", ["messages"]):
                return List(_messages, query, html);
            case ("GET", ["messages", _]):
                return Results.Json(Shape(message!, query, html));
            case ("PATCH", ["messages", _]):
                foreach (var (key, value) in body ?? [])
                    if (key == "singleValueExtendedProperties")
                        foreach (var property in value!.AsArray())
                        {
                            var properties = message!["singleValueExtendedProperties"]!.AsArray();
                            properties.Remove(properties.FirstOrDefault(p => SameId(p!["id"], property!["id"])));
                            properties.Add(property!.DeepClone());
                        }
                    else message![key] = value?.DeepClone();
                return Results.Json(Shape(message!, query, html));
            case ("GET", ["messages", _, "attachments"]):
                return Results.Json(new JsonObject { ["value"] = new JsonArray(_attachments[id].Select(a => (JsonNode)Select(a, query)).ToArray()) });
            case ("POST", ["messages", _, "attachments"]):
                var file = (JsonObject)body!.DeepClone();
                file["id"] = $"{id}-a{_attachments[id].Count}";
                file["size"] = Convert.FromBase64String((string)file["contentBytes"]!).Length;
                file["isInline"] = false;
                _attachments[id].Add(file);
                message!["hasAttachments"] = true;
                return Results.Json(file, statusCode: 201);
            case ("GET", ["messages", _, "attachments", var fileId, "$value"]):
                return _attachments[id].FirstOrDefault(a => (string)a["id"]! == fileId) is { } a
                    ? Results.Bytes(Convert.FromBase64String((string)a["contentBytes"]!), (string)a["contentType"]!)
                    : GraphServer.Error(404, "ErrorItemNotFound", "The attachment was not found.");
            case ("POST", ["messages", _, "createReply" or "createReplyAll"]):
                return Results.Json(Reply(message!, path[2] == "createReplyAll"), statusCode: 201);
            case ("POST", ["messages", _, "send"]):
                message!["parentFolderId"] = "sentitems";
                message["isDraft"] = false;
                message["sentDateTime"] = Date(DateTimeOffset.UtcNow);
                message["receivedDateTime"] = Date(DateTimeOffset.UtcNow);
                Console.WriteLine($"Sent by {_address} to {string.Join(", ", message["toRecipients"]!.AsArray().Select(GraphServer.Address))}" +
                                  $" ({_attachments[(string)message["id"]!].Count} attachments): {message["subject"]}\n{GraphServer.Text((string)message["body"]!["content"]!).Trim()}");
                return Results.StatusCode(202);
        }
        return GraphServer.Error(400, "BadRequest", $"The stand-in has no {method} /{string.Join('/', path)}.");
    }

    /// <summary>A draft answering the message, quoting it below, in the drafts folder.</summary>
    private JsonObject Reply(JsonObject original, bool all)
    {
        var to = original["replyTo"]!.AsArray().Count > 0 ? original["replyTo"]!.AsArray() : new JsonArray(original["from"]!.DeepClone());
        var others = all ? original["toRecipients"]!.AsArray().Concat(original["ccRecipients"]!.AsArray())
            .Where(p => !GraphServer.Address(p).Equals(_address, StringComparison.OrdinalIgnoreCase)
                        && !to.Any(t => GraphServer.Address(t).Equals(GraphServer.Address(p), StringComparison.OrdinalIgnoreCase)))
            : [];
        var quoted = (string)original["body"]!["contentType"]! == "html" ? (string)original["body"]!["content"]!
            : WebUtility.HtmlEncode((string)original["body"]!["content"]!).Replace("\n", "<br>");
        var draftId = NewId();
        _attachments[draftId] = [];
        var draft = new JsonObject
        {
            ["id"] = draftId, ["parentFolderId"] = "drafts", ["conversationId"] = original["conversationId"]!.DeepClone(),
            ["internetMessageId"] = $"<{Guid.NewGuid():N}@graph.localhost>",
            ["subject"] = "RE: " + original["subject"], ["bodyPreview"] = "",
            ["body"] = new JsonObject { ["contentType"] = "html", ["content"] =
                $"<hr><div><b>From:</b> {WebUtility.HtmlEncode(GraphServer.Address(original["from"]))}<br><b>Sent:</b> {original["sentDateTime"]}<br>" +
                $"<b>Subject:</b> {WebUtility.HtmlEncode((string)original["subject"]!)}</div>{quoted}" },
            ["receivedDateTime"] = Date(DateTimeOffset.UtcNow), ["sentDateTime"] = Date(DateTimeOffset.UtcNow),
            ["isRead"] = true, ["isDraft"] = true, ["flag"] = new JsonObject { ["flagStatus"] = "notFlagged" },
            ["importance"] = "normal", ["inferenceClassification"] = "focused", ["categories"] = new JsonArray(), ["hasAttachments"] = false,
            ["from"] = GraphServer.Person(new MailboxAddress("", _address)),
            ["toRecipients"] = to.DeepClone(), ["ccRecipients"] = new JsonArray(others.Select(p => p!.DeepClone()).ToArray()),
            ["replyTo"] = new JsonArray(), ["singleValueExtendedProperties"] = new JsonArray(),
        };
        _messages.Add(draft);
        return draft;
    }

    /// <summary>$filter (eq, and receivedDateTime ge), $search, $orderby, $top, then each message shaped.</summary>
    private IResult List(IEnumerable<JsonObject> messages, IQueryCollection query, bool html)
    {
        foreach (var clause in query["$filter"].ToString().Split(" and ", StringSplitOptions.RemoveEmptyEntries))
        {
            if (GraphServer.Equals().Match(clause) is { Success: true } eq)
                messages = messages.Where(m => m[eq.Groups[1].Value]?.ToString() == eq.Groups[2].Value.Replace("''", "'"));
            else if (GraphServer.AtLeast().Match(clause) is { Success: true } ge)
                messages = messages.Where(m => DateTimeOffset.Parse(m[ge.Groups[1].Value]!.ToString(), CultureInfo.InvariantCulture)
                                               >= DateTimeOffset.Parse(ge.Groups[2].Value, CultureInfo.InvariantCulture));
            else return GraphServer.Error(400, "BadRequest", $"The stand-in does not filter on {clause}.");
        }
        if (query["$search"].ToString().Trim('"') is { Length: > 0 } words)
            messages = messages.Where(m => new[] { m["subject"], m["body"]!["content"], m["from"]!["emailAddress"]!["name"], m["from"]!["emailAddress"]!["address"] }
                .Any(f => f!.ToString().Contains(words, StringComparison.OrdinalIgnoreCase)));
        if (query["$orderby"].ToString() == "receivedDateTime desc")
            messages = messages.OrderByDescending(m => (string)m["receivedDateTime"]!);
        if (int.TryParse(query["$top"], out var top)) messages = messages.Take(top);
        return Results.Json(new JsonObject { ["value"] = new JsonArray(messages.Select(m => (JsonNode)Shape(m, query, html)).ToArray()) });
    }

    /// <summary>A message as Graph gives it: the $select fields, the extended properties $expand asks for,
    /// and the body as HTML where the caller prefers it.</summary>
    private static JsonObject Shape(JsonObject m, IQueryCollection query, bool html)
    {
        var shaped = Select(m, query);
        shaped.Remove("singleValueExtendedProperties");
        shaped.Remove("parentFolderId");
        if (html && shaped["body"] is { } body && (string)body["contentType"]! == "text")
            shaped["body"] = new JsonObject { ["contentType"] = "html",
                ["content"] = "<html><body>" + WebUtility.HtmlEncode((string)body["content"]!).Replace("\n", "<br>") + "</body></html>" };
        var expand = query["$expand"].ToString();
        if (expand.StartsWith("singleValueExtendedProperties"))
        {
            var wanted = GraphServer.PropertyIds().Matches(expand).Select(x => (JsonNode)x.Groups[1].Value).ToList();
            var found = m["singleValueExtendedProperties"]!.AsArray().Where(p => wanted.Any(w => SameId(p!["id"], w))).Select(p => p!.DeepClone()).ToArray();
            if (found.Length > 0) shaped["singleValueExtendedProperties"] = new JsonArray(found);
        }
        return shaped;
    }

    private static JsonObject Select(JsonObject item, IQueryCollection query)
    {
        var fields = query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
        return fields.Length == 0 ? (JsonObject)item.DeepClone()
            : new JsonObject(item.Where(p => p.Key == "id" || fields.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
    }

    /// <summary>"Integer 0x0E08" and "Integer 0xe08" are one property.</summary>
    private static bool SameId(JsonNode? a, JsonNode? b)
    {
        static string Norm(JsonNode? n) => n?.ToString().Split(' ') is [var type, var hex] && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? type.ToLowerInvariant() + " " + Convert.ToInt32(hex[2..], 16) : n?.ToString().ToLowerInvariant() ?? "";
        return Norm(a) == Norm(b);
    }
}
