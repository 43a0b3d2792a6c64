// A stand-in for Microsoft Graph's mail API (Graph can't be had here): the calls GraphMailbox makes, on
// /me and /users/{address}, in Graph's JSON shapes, over mailboxes loaded from .eml files.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;

namespace TorbeRex.Stubs.Graph;

public static partial class GraphServer
{
    /// <summary>The server: the first mailbox is /me, and each is /users/{address}, each with its own
    /// copy of the messages in the folder.</summary>
    public static WebApplication Build(string folder, string url, IReadOnlyList<string> mailboxes)
    {
        var boxes = mailboxes.ToDictionary(a => a.ToLowerInvariant(), a => new Mailbox(a, folder), StringComparer.OrdinalIgnoreCase);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Map("/v1.0/{**path}", async (HttpContext c, string path) =>
        {
            if (c.Request.Headers.Authorization.ToString() is not { Length: > 7 } auth || !auth.StartsWith("Bearer "))
                return Error(401, "InvalidAuthenticationToken", "Access token is empty.");
            var segments = path.Split('/');
            Mailbox? box = segments[0] == "me" ? boxes[mailboxes[0]]
                : segments is ["users", var who, ..] ? boxes.GetValueOrDefault(Uri.UnescapeDataString(who)) : null;
            if (box is null)
                return Error(404, "ErrorInvalidUser", $"The requested user '{(segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : path)}' is invalid.");
            var body = c.Request.ContentLength > 0 || c.Request.Headers.TransferEncoding.Count > 0
                ? JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject : null;
            var html = c.Request.Headers["Prefer"].ToString().Contains("outlook.body-content-type=\"html\"");
            lock (box) return box.Handle(c.Request.Method, segments[(segments[0] == "me" ? 1 : 2)..], c.Request.Query, body, html);
        });
        return app;
    }

    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    internal static JsonObject Person(InternetAddress a) => new()
    {
        ["emailAddress"] = new JsonObject { ["name"] = a.Name ?? "", ["address"] = (a as MailboxAddress)?.Address ?? "" },
    };

    internal static JsonArray People(IEnumerable<InternetAddress> list) => new(list.Select(a => (JsonNode)Person(a)).ToArray());

    internal static string Address(JsonNode? person) => person?["emailAddress"]?["address"]?.GetValue<string>() ?? "";

    /// <summary>Graph's conversation id: the same for every message that refers back to one root.</summary>
    internal static string ConversationOf(MimeMessage m) =>
        "AAQk" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(m.References.FirstOrDefault() ?? m.InReplyTo ?? m.MessageId ?? "")))[..24];

    internal static string Text(string html) =>
        WebUtility.HtmlDecode(Tags().Replace(Hidden().Replace(html, ""), " "));

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"<(style|script|head)\b.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Hidden();

    [GeneratedRegex(@"^(\w+) eq '((?:[^']|'')*)'$")]
    internal static partial Regex Equals();

    [GeneratedRegex(@"^(\w+) ge (\S+)$")]
    internal static partial Regex AtLeast();

    [GeneratedRegex(@"id eq '([^']*)'")]
    internal static partial Regex PropertyIds();
}
