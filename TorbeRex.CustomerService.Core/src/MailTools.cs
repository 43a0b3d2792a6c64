/*
 * Lets an MCP agent work the open Customer Service mailbox: list the queue, read a conversation,
 * query the model, record findings, draft replies and mark messages, none of which sends mail.
 * Every tool runs through Guarded, which fetches the current session and, when privacy is on,
 * turns errors into their agent-facing form. Text going out passes through the session's ForAgent
 * methods, and tokens coming in from the agent are put back with Restore before a search or query.
 * Each tool returns a JSON string built by Out. The Instructions text describes the loop the agent
 * is expected to keep: mail_next_request, mail_read, lookups and notes, mail_draft_reply, then
 * mail_next_request again.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Encodings.Web;
using ModelContextProtocol.Server;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

/// <summary>The studio's MCP tools for Customer Service: the agent reads the operator's mail, looks
/// facts up in the model, notes what it found and drafts replies into the operator's reply box. It
/// never sends mail: the operator reads, edits and sends. With privacy on, personal data reaches the
/// agent as tokens.</summary>
/// <param name="host">The studio's services.</param>
[McpServerToolType]
public sealed class MailTools(IStudioHost host)
{
    /// <summary>How to use these tools.</summary>
    public const string Instructions =
        "Customer Service (a plug-in of the studio): the operator answers a mailbox with you. When they ask " +
        "you to work their Customer Service requests, call mail_next_request and keep calling it: each " +
        "time they press Send to the agent you get a message and their instruction - do it, then wait for " +
        "the next. mail_queue lists the messages, mail_read opens one with its conversation (and shows it " +
        "to the operator) with the operator's guidance for the reply - follow it -, mail_lookup queries " +
        "the model for the facts (customers, orders, invoices; use it instead of dax_query here), " +
        "mail_note records what you found beside the message, and mail_draft_reply puts your draft in the " +
        "operator's reply box. You never send mail: the operator reads, edits and sends. With privacy on, " +
        "people's names, addresses and identifiers are tokens such as <PERSON_1>: keep them exactly as they " +
        "are in drafts and queries - the studio restores them. Answer in the customer's language, briefly, " +
        "with the facts you found.";

    /// <summary>
    /// Read afresh on each access, so a mailbox opened or closed between tool calls is noticed. A
    /// session without a mailbox counts the same as no session.
    /// </summary>
    private static CsSession Session =>
        CsSession.Current is { Mailbox: not null } s
            ? s
            : throw new InvalidOperationException(
                "Customer Service has no open mailbox: the operator opens the Customer Service tab (and sets it up) first.");

    [McpServerTool(Name = "mail_queue", ReadOnly = true), Description(
        "Customer Service's queue as the operator sees it (Focused or Other in Microsoft mailboxes): " +
        "the messages, newest first - id, from, subject, preview, received, answered, state (open or " +
        "done), importance, flagged, categories. filter: unanswered (default), all or done; search: " +
        "words in the subject, sender or body (all mail, answered or not; a token such as <PERSON_1> " +
        "searches that person). Personal data may be tokens (<PERSON_1>): keep them as they are. The " +
        "mailbox itself is \"this mailbox\" in from and to.")]
    public async Task<string> MailQueue(string? filter = null, string? search = null, int top = 30) =>
        await Guarded(async s =>
        {
            // The session's filter and search change only when the agent passes one of them.
            // Otherwise the queue is listed as it already stands, which may be what the operator
            // set. An empty filter with a null search changes nothing.
            if (filter is { Length: > 0 } || search is not null)
            {
                // Any other value resets the filter to unanswered, so "foo", or a null filter when
                // only a search is given, gives "unanswered".
                s.Filter = filter is "all" or "done" ? filter : "unanswered";
                // A blank search clears the search. Otherwise tokens such as <PERSON_1> are turned
                // back into real values, so the search matches the actual mail.
                s.Search = string.IsNullOrWhiteSpace(search) ? null : s.Restore(search);
                // Applies the new filter and search to the queue before it is read below.
                await s.RefreshAsync();
            }

            var list = new List<object>();
            // The count is held between 1 and 100 (0 gives 1, 500 gives 100). ToList copies those
            // items so the loop walks a fixed list across its awaits.
            foreach (var m in s.Queue.Take(Math.Clamp(top, 1, 100)).ToList())
            {
                var categories = new List<string>();
                foreach (var category in m.Categories)
                {
                    // Each category goes through the privacy pass separately, because a category
                    // can hold personal data.
                    categories.Add(await s.ForAgentAsync(category));
                }
                list.Add(new
                {
                    id = m.Id,
                    from = await Person(s, m.From),
                    subject = await s.ForAgentAsync(m.Subject),
                    preview = await s.PreviewForAgentAsync(m.Preview),
                    received = m.Received.ToString("yyyy-MM-dd HH:mm"),
                    answered = m.Answered,
                    state = m.State.ToString().ToLowerInvariant(),
                    hasAttachments = m.HasAttachments,
                    hasDraft = s.HasDraft(m.Id),
                    importance = m.Importance,
                    flagged = m.Flagged,
                    categories,
                });
            }
            // mailbox is null when no account is configured. privacy tells the agent whether the
            // text it sees contains tokens.
            return Out(new
            {
                mailbox = s.Config.Account?.Address,
                privacy = s.Privacy is not null ? "personal data as tokens" : "off",
                messages = list,
            });
        });

    [McpServerTool(Name = "mail_read", ReadOnly = true), Description(
        "A message of the queue with its whole conversation (oldest first): from, to, date, subject, " +
        "text, attachments' names, the draft in the reply box, and operator_guidance - what the operator " +
        "wants the reply to say (facts, tone, what to promise or not): follow it. It also opens the " +
        "message in the operator's Customer Service tab. Personal data may be tokens: keep them as " +
        "they are in what you write.")]
    public async Task<string> MailRead(
        [Description("The message's id (mail_queue)")] string id) =>
        await Guarded(async s =>
        {
            // Selects the message, which also opens it for the operator. The thread below is read
            // from the session after this call, so this step comes first.
            var message = await s.SelectAsync(id);
            // Logged for the operator only (toAgent: false), with the real subject rather than its
            // tokenized form.
            await s.LogAsync("The agent read a message", message.Summary.Subject, toAgent: false, ok: true);

            // The whole conversation, oldest first.
            var thread = new List<object>();
            // ToList copies the conversation before the awaits inside the loop.
            foreach (var item in s.Thread.ToList())
            {
                var to = new List<object>();
                foreach (var person in item.To)
                {
                    to.Add(await Person(s, person));
                }
                var attachments = new List<string>();
                foreach (var attachment in item.Attachments)
                {
                    attachments.Add(await s.ForAgentAsync(attachment.Name));
                }
                thread.Add(new
                {
                    id = item.Summary.Id,
                    from = await Person(s, item.Summary.From),
                    to,
                    date = item.Summary.Received.ToString("yyyy-MM-dd HH:mm"),
                    subject = await s.ForAgentAsync(item.Summary.Subject),
                    text = await s.ForAgentAsync(Trim(item.Text)),
                    attachments,
                });
            }
            // Guidance that is empty or only whitespace reaches the agent as null rather than as a
            // blank string.
            var guidance = s.GuidanceOf(id);
            return Out(new
            {
                id = message.Summary.Id,
                subject = await s.ForAgentAsync(message.Summary.Subject),
                messages = thread,
                draft = s.HasDraft(id) ? await s.ForAgentAsync(s.DraftOf(id).Text) : null,
                operatorGuidance = guidance.Trim().Length > 0 ? await s.ForAgentAsync(guidance.Trim()) : null,
            });
        });

    /// <summary>
    /// Caps a message body at 12,000 characters. A 15,000-character body becomes its first 12,000
    /// characters plus a "[...]" marker on a new line. It runs before ForAgentAsync, so the privacy
    /// pass only sees the shortened text.
    /// </summary>
    private static string Trim(string text) => text.Length <= 12_000
        ? text
        : text[..12_000] + "\n[...]";

    [McpServerTool(Name = "mail_draft_reply"), Description(
        "Writes your draft reply to a message into the operator's reply box (replacing the one there). " +
        "Plain text, paragraphs separated by blank lines, in the customer's language; keep tokens like " +
        "<PERSON_1> as they are (the studio puts the real values back). It is not sent: the operator " +
        "reads it, edits it and sends it.")]
    public Task<string> MailDraftReply(
        [Description("The message's id")] string id,
        [Description("The reply's text")] string text) =>
        Guarded(s =>
        {
            // Replaces whatever draft the message had.
            s.SetAgentDraft(id, text);
            // The finding records only the draft's length in characters, not its text.
            s.AddFinding(id, new Finding(DateTimeOffset.Now, "agent", "Drafted the reply", $"{text.Length} characters", "draft"));
            host.Log("The agent drafted a reply", toAgent: false, ok: true);
            return Task.FromResult("The draft is in the operator's reply box. They review it and send it.");
        });

    [McpServerTool(Name = "mail_note"), Description(
        "Adds a note beside a message, in the operator's Context pane: what you looked up and found " +
        "(\"3 orders, the last one not delivered\"), or a fix you propose for them to do. dax: the " +
        "query you ran, so they can open it.")]
    public async Task<string> MailNote(string id, string title, string detail, string? dax = null) =>
        await Guarded(async s =>
        {
            // A note that carries a query is of kind "dax", so the operator can open that query.
            // Without one it is a plain "note".
            s.AddFinding(id, new Finding(DateTimeOffset.Now, "agent", title, detail, dax is null ? "note" : "dax", dax));
            await s.LogAsync($"The agent noted: {title}", toAgent: false, ok: true);
            return "Noted beside the message.";
        });

    [McpServerTool(Name = "mail_lookup", ReadOnly = true), Description(
        "An OAX (compatible with DAX) query on the open model, for answering mail: use it instead of " +
        "dax_query while Customer Service works with privacy on. Tokens in the query (<NO_ID_1>, " +
        "<PERSON_1>, <EMAIL_1>) are given their real values before it runs, and personal data in the " +
        "answer comes back as tokens - the same token for the same value as in the mail, so you can " +
        "match a customer to the sender.")]
    public Task<string> MailLookup(
        [Description("EVALUATE ...")] string dax,
        int maxRows = 200) =>
        Guarded(async s =>
        {
            // Checked inside Guarded, so with privacy on this error also goes through the privacy
            // pass.
            if (!host.HasProject)
            {
                throw new InvalidOperationException("No project is open: the operator opens the project whose model answers the mail.");
            }
            // Tokens in the query are replaced by their real values before it runs against the
            // model.
            var result = await host.DaxAsync(s.Restore(dax));

            var rows = new List<object[]>();
            // Between 1 and 2000 rows are returned. With 2500 result rows and maxRows 200, 200 are
            // sent and truncated is true.
            foreach (var row in result.Rows.Take(Math.Clamp(maxRows, 1, 2000)))
            {
                var cells = new object[row.Length];
                for (var i = 0; i < row.Length; i++)
                {
                    // A cell beyond the listed columns gets an empty column name, so no
                    // column-specific tokenizing applies to it.
                    var column = i < result.Columns.Count ? result.Columns[i].Name : "";
                    // Null and undefined cells stay null without a privacy pass. Strings go
                    // through as their text with isText set, and other kinds as their rendered
                    // text, so numbers and dates can also be tokenized by column.
                    cells[i] = row[i].ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                        ? null
                        : await s.ValueForAgentAsync(row[i].ValueKind == JsonValueKind.String
                            ? row[i].GetString() ?? ""
                            : QueryResult.Text(row[i]), column, isText: row[i].ValueKind == JsonValueKind.String);
                }
                // Each row keeps its cell order, matching columns in the output.
                rows.Add(cells);
            }

            // The tool has no message id, so the finding goes to whichever message is selected.
            // With none selected, the lookup is only logged.
            var selected = s.Selected;
            if (selected is not null)
            {
                // Stores the query as the agent wrote it, with tokens, not the restored query that
                // was run.
                s.AddFinding(selected.Summary.Id, new Finding(DateTimeOffset.Now, "agent", "Looked it up in the model",
                    $"{result.Rows.Count} row{(result.Rows.Count == 1 ? "" : "s")}", "dax", dax));
            }
            host.Log("The agent looked it up in the model",
                $"{result.Rows.Count} row{(result.Rows.Count == 1 ? "" : "s")}", toAgent: false, ok: true);
            // truncated compares the full row count with the rows sent.
            return Out(new { columns = result.Columns.Select(c => c.Name), rows, truncated = result.Rows.Count > rows.Count });
        });

    [McpServerTool(Name = "mail_next_request", ReadOnly = true), Description(
        "Waits for the operator's next request from Customer Service - they press Send to the agent - and " +
        "gives it: the message, and their instruction for its reply. Work it: read the message " +
        "(mail_read), do what the instruction asks with the tools you have (open a project with " +
        "project_open, look things up, use a model in Power BI Desktop through your own MCP servers), " +
        "note what you found (mail_note), put the draft in their reply box (mail_draft_reply) - then " +
        "call mail_next_request again, until the operator tells you to stop. {waiting: true} means none " +
        "came within the wait: call it again.")]
    public Task<string> MailNextRequest(
        [Description("Seconds to wait for one (1-110, default 50)")] int waitSeconds = 50) =>
        Guarded(async s =>
        {
            // The wait is held to 1–110 seconds (0 gives 1, 300 gives 110). A null result means
            // nothing came within it.
            var request = await s.NextRequestAsync(TimeSpan.FromSeconds(Math.Clamp(waitSeconds, 1, 110)));
            if (request is null)
            {
                // Tells the agent to call again instead of ending its loop.
                return Out(new { waiting = true, instruction = "No request yet: call mail_next_request again." });
            }
            // The subject comes from the queue first, then from the selected message if that is
            // the one requested, and otherwise stays empty. A message filtered out of the queue
            // but open in the tab still gets its subject.
            var subject = s.Queue.FirstOrDefault(m => m.Id == request.MessageId)?.Subject
                ?? (s.Selected?.Summary.Id == request.MessageId ? s.Selected.Summary.Subject : "");
            await s.LogAsync("Your agent picked up a request", subject, toAgent: false, ok: true);
            return Out(new
            {
                id = request.Id,
                messageId = request.MessageId,
                subject = await s.ForAgentAsync(subject),
                instruction = request.Instruction.Length > 0
                    ? await s.ForAgentAsync(request.Instruction)
                    : "(none: answer the message as it asks)",
                next = "mail_read the message, follow the instruction, mail_draft_reply - then mail_next_request again.",
            });
        });

    [McpServerTool(Name = "mail_mark"), Description(
        "Marks a message done (handled: answered, or nothing to answer) or open again, in the mailbox " +
        "itself (everyone working it sees the same).")]
    public Task<string> MailMark(
        string id,
        [Description("done or open")] string state) =>
        Guarded(async s =>
        {
            // Only the exact text "open" reopens a message. Any other value, such as "closed" or
            // "Open", marks it done.
            await s.SetStateAsync(id, state == "open" ? QueueState.Open : QueueState.Done);
            host.Log(state == "open" ? "The agent opened a message again" : "The agent marked a message done",
                toAgent: false, ok: true);
            // Reports the state actually applied, which can differ from what the agent passed.
            return "Marked " + (state == "open" ? "open" : "done") + ".";
        });

    /// <summary>Runs a tool on the open session; with privacy on, an error reaches the agent with its
    /// personal data as tokens.</summary>
    private static async Task<string> Guarded(Func<CsSession, Task<string>> work)
    {
        // Read outside the try, so a missing mailbox raises its own error unchanged, without a
        // privacy pass.
        var session = Session;
        try
        {
            // Awaited here so that exceptions thrown asynchronously by the tool are caught below
            // as well.
            return await work(session);
        }
        catch (Exception exception) when (session.Privacy is not null)
        {
            // The exception built by the session for the agent replaces the original. Without
            // privacy, the when clause lets the original exception through untouched.
            throw await session.ForAgentAsync(exception);
        }
    }

    /// <summary>Someone the model may name, as the agent is to see them.</summary>
    private static async Task<object> Person(CsSession s, MailPerson person)
    {
        // The session returns the name to show and the address or value, each already in agent
        // form.
        var (display, value) = await s.PersonForAgentAsync(person);
        return new { display, value };
    }

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Shared by every tool, so all results are serialized with the same encoder.
    /// </summary>
    private static string Out(object o) => JsonSerializer.Serialize(o, Json);
}
