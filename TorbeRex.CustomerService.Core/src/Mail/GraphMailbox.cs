/*
 * Wraps Microsoft Graph's mail API as an IMailbox. Every request except the attachment download
 * goes through SendAsync, which fetches a bearer token per call, resolves relative paths under /me
 * or /users/{mailbox}, and turns Graph errors into sign-in or access exceptions. Listing, fetching
 * and threading all select the same fields plus two extended properties and map each message
 * through Summarize, with WholeAsync adding the body, recipients and attachment details. Replies
 * are made as Graph drafts, filled, sent, and then the original is stamped with the last verb so
 * Summarize reports it answered; the queue state lives in an Outlook category.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorbeRex.CustomerService.Mail;

/// <summary>
/// Outlook through Microsoft Graph: the signed-in user's own mailbox, or a shared mailbox
/// reached under the user's own sign-in.
/// </summary>
public sealed class GraphMailbox : IMailbox, IAsyncDisposable
{
    /// <summary>
    /// An Outlook category marks a mail as done; Summarize maps it to QueueState.Done and hides it
    /// from the Categories it reports.
    /// </summary>
    public const string DoneCategory = "TorbeRex: Done";

    /// <summary>The property that records the last verb done to a mail.</summary>
    private const string LastVerb = "Integer 0x1081";      // MAPI: 102 reply, 103 reply-all
    private const string SizeProperty = "Integer 0x0E08";  // PR_MESSAGE_SIZE
    /// <summary>
    /// One select list shared by ListAsync, GetAsync and ThreadAsync, so Summarize always finds the
    /// same properties; GetAsync and ThreadAsync append the body and recipient fields.
    /// </summary>
    private const string Fields = "id,conversationId,from,subject,bodyPreview,receivedDateTime,isRead,flag,"
        + "categories,hasAttachments,importance,inferenceClassification";

    public string Address { get; }
    /// <summary>Graph sorts the inbox into Focused and Other.</summary>
    public bool HasFocused => true;

    /// <summary>
    /// Called once for every request rather than cached, so a token refreshed by the caller is
    /// picked up on the next call.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _token;
    private readonly HttpClient _http;
    private readonly string _base; // graph root + /me, or + /users/{shared mailbox}

    public GraphMailbox(string address, string? sharedMailbox, Func<CancellationToken, Task<string>> token,
        HttpMessageHandler? handler = null, string graph = "https://graph.microsoft.com/v1.0")
    {
        Address = address;
        _token = token;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(100);
        // A trailing slash on the root is trimmed so paths join cleanly; a null or empty shared
        // mailbox selects /me, otherwise its name is URL-escaped into /users/{name}.
        _base = graph.TrimEnd('/') + (sharedMailbox is { Length: > 0 } ? "/users/" + Uri.EscapeDataString(sharedMailbox) : "/me");
    }

    /// <summary>Single-value properties Graph leaves out of a listing unless asked for by id.</summary>
    private static string Expand => "$expand=" + Uri.EscapeDataString(
        $"singleValueExtendedProperties($filter=id eq '{LastVerb}' or id eq '{SizeProperty}')");

    private async Task<JsonNode?> SendAsync(HttpMethod method, string url, JsonNode? body,
        CancellationToken ct, bool html = false)
    {
        // Absolute URLs pass through unchanged, while paths such as "/messages/x" are prefixed
        // with _base, which chooses the mailbox.
        using var req = new HttpRequestMessage(method, url.StartsWith("http", StringComparison.Ordinal) ? url : _base + url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));
        // Asks Graph to return message bodies as HTML, which WholeAsync and SendReplyAsync rely
        // on.
        if (html) req.Headers.Add("Prefer", "outlook.body-content-type=\"html\"");
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage r = await _http.SendAsync(req, ct);
        string text = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
        {
            string? graphMessage = null;
            // When the error body is Graph JSON, its error.message is appended to the exception
            // text; otherwise only the status is reported.
            try { graphMessage = JsonNode.Parse(text)?["error"]?["message"]?.GetValue<string>(); }
            catch (JsonException) { /* not JSON: keep the status text */ }
            throw r.StatusCode switch
            {
                // The token was refused: the user has to sign in again.
                System.Net.HttpStatusCode.Unauthorized
                    => new MailSignInException("Microsoft refused the sign-in to the mailbox: sign in again. " + graphMessage),
                System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound
                    when _base.Contains("/users/")
                    => new InvalidOperationException($"You have no access to the mailbox {Address} (ask its owner or IT for Full Access and Send As). " + graphMessage),
                _ => new InvalidOperationException($"Microsoft Graph: {graphMessage ?? r.ReasonPhrase} ({(int)r.StatusCode})"),
            };
        }
        // Replies such as the 202 from /send have an empty body, so an empty JsonObject is
        // returned instead of parsing nothing; a literal JSON null is also replaced by an empty
        // object.
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text) ?? new JsonObject();
    }

    private static MailPerson Person(JsonNode? n) =>
        new(n?["emailAddress"]?["name"]?.GetValue<string>() ?? "", n?["emailAddress"]?["address"]?.GetValue<string>() ?? "");

    private static List<MailPerson> People(JsonNode? arr) =>
        arr is JsonArray a ? a.Select(Person).ToList() : [];

    private static MailSummary Summarize(JsonNode m)
    {
        // Category names are read once and used twice: for the Done state and for the visible
        // categories list.
        var cats = (m["categories"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").ToList() ?? [];
        string? verb = Property(LastVerb);
        return new MailSummary(
            Id: m["id"]!.GetValue<string>(),
            ThreadId: m["conversationId"]?.GetValue<string>() ?? "",
            From: Person(m["from"]),
            Subject: m["subject"]?.GetValue<string>() ?? "",
            Preview: (m["bodyPreview"]?.GetValue<string>() ?? "").Trim(),
            Received: DateTimeOffset.TryParse(m["receivedDateTime"]?.GetValue<string>(), out var r) ? r : DateTimeOffset.MinValue,
            IsRead: m["isRead"]?.GetValue<bool>() ?? false,
            Answered: verb == "102" || verb == "103",
            Flagged: m["flag"]?["flagStatus"]?.GetValue<string>() == "flagged",
            State: cats.Contains(DoneCategory) ? QueueState.Done : QueueState.Open,
            HasAttachments: m["hasAttachments"]?.GetValue<bool>() ?? false)
        {
            Importance = m["importance"]?.GetValue<string>() ?? "normal",
            Categories = cats.Where(x => x != DoneCategory && x.Length > 0).ToList(),
            Size = long.TryParse(Property(SizeProperty), out var size) ? size : 0,
            Focus = m["inferenceClassification"]?.GetValue<string>(),
        };

        // A single-value property Graph lists under the message only when asked for by id.
        string? Property(string id) =>
            (m["singleValueExtendedProperties"] as JsonArray)?
                .FirstOrDefault(p => SameProperty(p?["id"]?.GetValue<string>(), id))?["value"]?.GetValue<string>();
    }

    /// <summary>
    /// Splits a property id such as "Integer 0x0E08" into its lower-cased type and its number,
    /// so that "Integer 0x0E08" and "Integer 0x0e08" compare as one property.
    /// </summary>
    internal static (string Type, int Id)? ParsePropertyId(string s)
    {
        // Exactly two space-separated parts are required, and the number must begin with 0x, in
        // either case. For example, "Integer 0x0E08" gives ("integer", 3592), and "integer 0xE08"
        // gives the same pair. Any other shape returns null.
        string[] parts = s.Split(' ');
        return parts is [var type, var hex]
               && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(hex[2..], System.Globalization.NumberStyles.HexNumber, null, out int id)
            ? (type.ToLowerInvariant(), id) : null;
    }

    /// <summary>
    /// Falls back to a case-insensitive string comparison when either id does not parse, and a
    /// missing id never matches.
    /// </summary>
    private static bool SameProperty(string? got, string asked) =>
        got is not null
        && (ParsePropertyId(got) is { } g && ParsePropertyId(asked) is { } a
            ? g.Type == a.Type && g.Id == a.Id
            : got.Equals(asked, StringComparison.OrdinalIgnoreCase));

    public async Task<IReadOnlyList<MailSummary>> ListAsync(MailQuery query, CancellationToken ct = default)
    {
        // Unanswered-only listing over-fetches because answered or done mails are dropped after
        // the request. For example, Top 10 fetches 30, Top 100 asks for 300 but is clamped to
        // Graph's 200, and Top 0 still fetches 1 but Take(0) returns nothing.
        int fetch = Math.Clamp(query.UnansweredOnly ? query.Top * 3 : query.Top, 1, 200);
        string url = $"/mailFolders/inbox/messages?$top={fetch}&$select={Fields}&{Expand}";
        string? focus = query.Focus is "focused" or "other" ? query.Focus : null;
        if (query.Search is { Length: > 0 } s)
            url += "&$search=" + Uri.EscapeDataString("\"" + s.Replace("\"", "") + "\"");
        else if (focus is not null)
            // $search combines with neither $filter nor $orderby; with a search the focus is filtered afterwards.
            url += "&$filter=" + Uri.EscapeDataString("receivedDateTime ge 1900-01-01T00:00:00Z and inferenceClassification eq '" + focus + "'")
                 + "&$orderby=receivedDateTime%20desc";
        else
            url += "&$orderby=receivedDateTime%20desc";
        JsonNode? r = await SendAsync(HttpMethod.Get, url, null, ct);
        var all = (r?["value"] as JsonArray)?
            .Where(n => n is not null).Select(n => Summarize(n!))
            .Where(m => focus is null || m.Focus is null || m.Focus == focus)
            .Where(m => !query.UnansweredOnly || (!m.Answered && m.State == QueueState.Open))
            .OrderByDescending(m => m.Received)
            .Take(query.Top).ToList();
        return all ?? [];
    }

    public async Task<MailMessage> GetAsync(string id, CancellationToken ct = default)
    {
        JsonNode? m = await SendAsync(HttpMethod.Get,
            $"/messages/{Uri.EscapeDataString(id)}?$select={Fields},body,toRecipients,ccRecipients,replyTo,internetMessageId&{Expand}", null, ct, html: true);
        // GetAsync asks for HTML bodies, so WholeAsync normally sees contentType html.
        return await WholeAsync(m!, ct);
    }

    private async Task<MailMessage> WholeAsync(JsonNode m, CancellationToken ct)
    {
        JsonNode? body = m["body"];
        // For HTML bodies Html keeps the markup and Text is derived from it by HtmlText.ToText;
        // for plain bodies Html is null and Text is the content.
        bool html = body?["contentType"]?.GetValue<string>()?.Equals("html", StringComparison.OrdinalIgnoreCase) == true;
        string text = body?["content"]?.GetValue<string>() ?? "";
        var files = new List<MailAttachment>();
        // The attachment list costs one more request, made only when Graph reports attachments;
        // inline parts such as embedded images are skipped.
        if (m["hasAttachments"]?.GetValue<bool>() == true)
        {
            JsonNode? list = await SendAsync(HttpMethod.Get,
                "/messages/" + Uri.EscapeDataString(m["id"]!.GetValue<string>())
                + "/attachments?$select=id,name,contentType,size,isInline", null, ct);
            foreach (JsonNode? a in list?["value"] as JsonArray ?? [])
            {
                if (a is { } x && x["isInline"]?.GetValue<bool>() != true)
                    files.Add(new MailAttachment(x["id"]!.GetValue<string>(), x["name"]?.GetValue<string>() ?? "attachment",
                        x["contentType"]?.GetValue<string>() ?? "", x["size"]?.GetValue<long>() ?? 0));
            }
        }
        return new MailMessage(Summarize(m), People(m["toRecipients"]), People(m["ccRecipients"]), People(m["replyTo"]),
            Html: html ? text : null, Text: html ? HtmlText.ToText(text) : text, Attachments: files, MessageId: m["internetMessageId"]?.GetValue<string>(), []);
    }

    public async Task<IReadOnlyList<MailMessage>> ThreadAsync(MailMessage message, CancellationToken ct = default)
    {
        if (message.Summary.ThreadId.Length == 0) return [message];
        // Single quotes are doubled, as OData string literals require, before the filter is
        // URL-escaped.
        string filter = Uri.EscapeDataString($"conversationId eq '{message.Summary.ThreadId.Replace("'", "''")}'");
        JsonNode? r = await SendAsync(HttpMethod.Get,
            $"/messages?$filter={filter}&$top=50&$select={Fields},body,toRecipients,ccRecipients,replyTo,internetMessageId&{Expand}", null, ct, html: true);
        var all = new List<MailMessage>();
        foreach (JsonNode? x in r?["value"] as JsonArray ?? [])
            if (x is not null) all.Add(x["id"]!.GetValue<string>() == message.Summary.Id ? message : await WholeAsync(x, ct));
        // Only 50 thread members are requested, so the given message is appended if it was not
        // among them, and the result is ordered oldest first.
        if (!all.Any(m => m.Summary.Id == message.Summary.Id)) all.Add(message);
        return all.OrderBy(m => m.Summary.Received).ToList();
    }

    public async Task SendReplyAsync(MailMessage original, ReplyDraft reply, CancellationToken ct = default)
    {
        string id = Uri.EscapeDataString(original.Summary.Id);
        JsonNode draft = (await SendAsync(HttpMethod.Post,
            $"/messages/{id}/{(reply.ReplyAll ? "createReplyAll" : "createReply")}", new JsonObject(), ct, html: true))!;
        string draftId = Uri.EscapeDataString(draft["id"]!.GetValue<string>());
        // The draft already carries the quoted earlier message: the note goes above it.
        string quoted = draft["body"]?["content"]?.GetValue<string>() ?? "";
        // The steps must run in this order: create the draft, replace its body, add files, then
        // send, because the draft id from the first call is used by all the others.
        await SendAsync(HttpMethod.Patch, "/messages/" + draftId, new JsonObject
        {
            ["body"] = new JsonObject { ["contentType"] = "html", ["content"] = reply.Html + quoted },
        }, ct);
        foreach (OutgoingFile f in reply.Files)
            await SendAsync(HttpMethod.Post, $"/messages/{draftId}/attachments", new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = f.Name,
                ["contentType"] = f.ContentType,
                ["contentBytes"] = Convert.ToBase64String(f.Data),
            }, ct);
        await SendAsync(HttpMethod.Post, $"/messages/{draftId}/send", null, ct);
        // Record the verb on the original, so it shows as answered.
        try
        {
            // Stamps the extended properties that Summarize reads back, with 103 for reply-all and
            // 102 otherwise, plus the time in UTC to the second.
            await SendAsync(HttpMethod.Patch, "/messages/" + id, new JsonObject
            {
                ["singleValueExtendedProperties"] = new JsonArray(
                    new JsonObject { ["id"] = "Integer 0x1080", ["value"] = "261" },      // PR_ICON_INDEX
                    new JsonObject { ["id"] = LastVerb, ["value"] = reply.ReplyAll ? "103" : "102" },
                    new JsonObject { ["id"] = "SystemTime 0x1082", ["value"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }),
            }, ct, html: false);
        }
        catch (Exception) { /* the answer is already sent; failing to record it is not a failure */ }
    }

    public async Task SetStateAsync(string id, QueueState state, CancellationToken ct = default)
    {
        // Read-modify-write: current categories are fetched so that categories other than Done are
        // kept.
        JsonNode? cur = await SendAsync(HttpMethod.Get, $"/messages/{Uri.EscapeDataString(id)}?$select=categories", null, ct);
        // Removing Done first and adding it back for Done means it never appears twice, and Open
        // simply drops it.
        var cats = (cur?["categories"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").Where(c => c != DoneCategory).ToList() ?? [];
        if (state == QueueState.Done) cats.Add(DoneCategory);
        var patch = new JsonObject { ["categories"] = new JsonArray(cats.Select(c => JsonValue.Create(c)!).ToArray()) };
        // Marking done also marks the mail read, but reopening leaves the read flag unchanged.
        if (state == QueueState.Done) patch["isRead"] = true;
        await SendAsync(HttpMethod.Patch, $"/messages/{Uri.EscapeDataString(id)}", patch, ct);
    }

    public async Task<byte[]> AttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default)
    {
        // Bypasses SendAsync because $value returns raw bytes, not JSON, so failures surface from
        // EnsureSuccessStatusCode without the sign-in and access messages.
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_base}/messages/{Uri.EscapeDataString(messageId)}/attachments/{Uri.EscapeDataString(attachmentId)}/$value");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token(ct));
        using HttpResponseMessage r = await _http.SendAsync(req, ct);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task CheckAsync(CancellationToken ct = default)
        => await SendAsync(HttpMethod.Get, "/mailFolders/inbox?$select=id,totalItemCount", null, ct);

    /// <summary>
    /// Disposes the HttpClient, and with it any handler passed to the constructor.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
