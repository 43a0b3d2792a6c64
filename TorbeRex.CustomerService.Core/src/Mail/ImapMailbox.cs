using System.Globalization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace TorbeRex.CustomerService.Mail;

/// <summary>
/// A mailbox over IMAP, written once and used with any provider every mail app supports.
///
/// Identity is <c>INBOX:&lt;uid&gt;</c>, or <c>SENT:&lt;uid&gt;</c> for what <see cref="ThreadAsync"/> finds in Sent.
/// UIDs are per-folder in IMAP, so the folder has to travel with the id: <see cref="UidOf"/> reads its
/// UID and <see cref="WithInbox"/> its folder.
///
/// Where this class keeps state it stores it where a mail program looks for it: in keywords the
/// server syncs to every client (the queue, categories), in flags (read, answered, flagged), and in the
/// <c>References</c>/<c>In-Reply-To</c> headers RFC 5322 was always defined to carry.
/// </summary>
public sealed class ImapMailbox : IMailbox, IAsyncDisposable
{
    /// <summary>
    /// Thunderbird's <c>$label1</c>…<c>$label5</c>, which it keeps in the IMAP keywords rather than
    /// in the headers it writes into each message. Decoding them here reads them as categories.
    /// </summary>
    private static readonly Dictionary<string, string> ThunderbirdLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["$label1"] = "Important", ["$label2"] = "Work", ["$label3"] = "Personal", ["$label4"] = "To Do", ["$label5"] = "Later"
    };

    private const string DoneKeyword = "$TorbeRexDone";

    private readonly MailAccount _account;
    private readonly string _password;
    private readonly ImapClient _imap = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ImapMailbox(MailAccount account, string password)
    {
        _account = account;
        _password = password;
    }

    public string Address => _account.Address;

    /// <summary>The presets' "ssl" and "starttls", or the wizard's "SSL/TLS", "STARTTLS" and "None".</summary>
    static SecureSocketOptions Security(string s) => s.ToLowerInvariant() switch
    {
        "ssl" or "ssl/tls" => SecureSocketOptions.SslOnConnect,
        "starttls" => SecureSocketOptions.StartTls,
        "none" => SecureSocketOptions.None,
        _ => SecureSocketOptions.Auto
    };

    /// <summary>The IMAP connection, connected and signed in. Every operation runs under the lock.</summary>
    async Task<ImapClient> ClientAsync(CancellationToken ct)
    {
        // A connection that dropped its authentication is torn down and rebuilt, since MailKit
        // cannot sign in twice on one connected session.
        if (_imap.IsConnected && _imap.IsAuthenticated) return _imap;
        if (_imap.IsConnected) await _imap.DisconnectAsync(true, ct);
        await Connect(
            () => _imap.ConnectAsync(_account.ImapHost, _account.ImapPort, Security(_account.ImapSecurity), ct),
            "incoming", _account.ImapHost, _account.ImapPort, ct);
        try { await _imap.AuthenticateAsync(_account.User, _password, ct); }
        catch (AuthenticationException e)
        {
            throw new MailSignInException(
                $"{_account.ImapHost} refused the sign-in for {_account.User}: {e.Message}. " +
                MailPresets.Get(_account.Preset).PasswordHint);
        }
        return _imap;
    }

    async Task<T> WithInbox<T>(FolderAccess access, Func<IMailFolder, Task<T>> work, CancellationToken ct, string? id = null)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var client = await ClientAsync(ct);
            // A message found in Sent is worked in Sent, where its UID belongs.
            var folder = id?.StartsWith("SENT:", StringComparison.Ordinal) == true ? client.GetFolder(SpecialFolder.Sent) : client.Inbox;
            // A folder already open read-write serves read-only callers too; it is reopened only
            // when more access is needed, so the open state is shared across calls.
            if (!folder.IsOpen || folder.Access < access) await folder.OpenAsync(access, ct);
            return await work(folder);
        }
        finally { _lock.Release(); }
    }

    static string IdOf(UniqueId uid, IMailFolder? folder = null) =>
        (folder?.Attributes.HasFlag(FolderAttributes.Sent) == true ? "SENT:" : "INBOX:") + uid.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The UID part of an id. Ids from before the folder was part of them have no folder and are
    /// read as the inbox they always were.
    /// </summary>
    static UniqueId UidOf(string id)
    {
        var i = id.LastIndexOf(':');
        // An id with no colon is taken whole as a UID; anything after the last colon must parse as
        // an unsigned 32-bit number.
        return uint.TryParse(i < 0 ? id : id[(i + 1)..], out var uid)
            ? new UniqueId(uid)
            : throw new ArgumentException($"'{id}' is not a message of this mailbox.");
    }

    /// <summary>
    /// Groups and other non-mailbox addresses keep their display name with an empty address.
    /// </summary>
    static MailPerson Person(InternetAddress? a) => !(a is MailboxAddress m)
        ? new MailPerson(a?.Name ?? "", "")
        : new MailPerson(m.Name ?? "", m.Address ?? "");

    static List<MailPerson> People(InternetAddressList? list) =>
        list?.Mailboxes.Select(m => new MailPerson(m.Name ?? "", m.Address ?? "")).ToList() ?? [];

    /// <summary>
    /// The conversation a message belongs to. Gmail knows the thread outright; elsewhere the
    /// <c>References</c> header is the conversation (it carries the ids of every message before it),
    /// falling back to the message it replies to, then to the message itself.
    /// </summary>
    static string ThreadOf(IMessageSummary s)
    {
        // The gm: prefix keeps Gmail thread numbers apart from Message-IDs, which can never
        // collide with it.
        if (s.GMailThreadId is { } thread) return "gm:" + thread;
        // The first reference is the thread's root message, so every reply in a chain maps to the
        // same id.
        if (s.References is { Count: > 0 } refs) return refs[0];
        // With no headers at all, the message stands as its own thread under its mailbox id.
        return s.Envelope?.InReplyTo is { Length: > 0 } irt ? irt : s.Envelope?.MessageId ?? IdOf(s.UniqueId);
    }

    static MailSummary Summarize(IMessageSummary s)
    {
        var flags = s.Flags ?? MessageFlags.None;
        var done = s.Keywords?.Contains(DoneKeyword) == true;
        return new MailSummary(IdOf(s.UniqueId, s.Folder), ThreadOf(s), Person(s.Envelope?.From.FirstOrDefault()),
            s.Envelope?.Subject ?? "", (s.PreviewText ?? "").Trim(),
            s.InternalDate ?? s.Envelope?.Date ?? DateTimeOffset.MinValue,
            flags.HasFlag(MessageFlags.Seen), flags.HasFlag(MessageFlags.Answered), flags.HasFlag(MessageFlags.Flagged),
            done ? QueueState.Done : QueueState.Open, s.Attachments?.Any() == true)
        {
            Importance = Importance(s.Headers),
            Categories = Categories(s),
            Size = s.Size ?? 0
        };
    }

    /// <summary>
    /// How a message wants to be treated: Microsoft's <c>Importance</c> header when it says
    /// <c>high</c> or <c>low</c>, else the <c>X-Priority</c> convention.
    /// </summary>
    static string Importance(HeaderList? h)
    {
        // Importance wins only when it says high or low; "normal" or any other value falls through
        // to X-Priority.
        var importance = h?[HeaderId.Importance]?.Trim().ToLowerInvariant();
        if (importance is "high" or "low") return importance;
        var priority = h?[HeaderId.XPriority]?.Trim();
        // X-Priority runs 1 (highest) to 5 (lowest) and often carries text after the digit, as in
        // "2 (High)", so only the first character is read.
        return priority is { Length: > 0 } p ? p[0] switch { '1' or '2' => "high", '4' or '5' => "low", _ => "normal" } : "normal";
    }

    /// <summary>
    /// The categories a message carries: its IMAP keywords, with Thunderbird's labels read as the
    /// filters they are and server-side noise (<c>$Junk</c>, <c>Junk</c>, …) passed over.
    /// </summary>
    static List<string> Categories(IMessageSummary s)
    {
        var categories = new List<string>();
        foreach (var keyword in s.Keywords ?? Enumerable.Empty<string>())
            if (ThunderbirdLabels.TryGetValue(keyword, out var label)) categories.Add(label);
            else if (!keyword.StartsWith('$') && keyword is not ("Junk" or "NonJunk" or "NotJunk" or "Old")) categories.Add(keyword);
        foreach (var label in s.GMailLabels ?? [])
            if (!label.StartsWith('\\')) categories.Add(label); // \Inbox/\Sent/\Important are Gmail's own shelving, not categories
        // A label can arrive both as a keyword and as a Gmail label, so duplicates are dropped.
        return categories.Distinct().ToList();
    }

    public Task<IReadOnlyList<MailSummary>> ListAsync(MailQuery query, CancellationToken ct = default) =>
        WithInbox(FolderAccess.ReadOnly, async inbox =>
        {
            var search = SearchQuery.All;
            if (query.UnansweredOnly) search = search.And(SearchQuery.NotAnswered);
            if (query.Search is { Length: > 0 } q)
                search = search.And(SearchQuery.SubjectContains(q).Or(SearchQuery.FromContains(q)).Or(SearchQuery.BodyContains(q)));

            // UIDs only grow within a folder, so sorting by UID keeps the newest arrivals without
            // fetching dates; a Top of zero or less still returns one message.
            var top = (await inbox.SearchAsync(search, ct)).OrderByDescending(u => u.Id).Take(Math.Max(1, query.Top)).ToList();
            if (top.Count == 0) return (IReadOnlyList<MailSummary>)Array.Empty<MailSummary>();

            var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope
                      | MessageSummaryItems.References | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure
                      | MessageSummaryItems.Size | MessageSummaryItems.PreviewText;
            // Thread ids and labels are requested only when the server announces the Gmail
            // extension; other servers would reject the fetch items.
            if (_imap.Capabilities.HasFlag(ImapCapabilities.GMailExt1)) items |= MessageSummaryItems.GMailThreadId | MessageSummaryItems.GMailLabels;
            // The fetch may return messages in server order, so the result is sorted by received
            // date after the UID cut.
            return (IReadOnlyList<MailSummary>)(await inbox.FetchAsync(top, new FetchRequest(items,
                    [HeaderId.Importance, HeaderId.XPriority]), ct))
                .Select(Summarize).OrderByDescending(s => s.Received).ToList();
        }, ct);

    /// <summary>A message whole: its summary, recipients, bodies and attachments; the text body falls back to the HTML converted, then to nothing.</summary>
    static MailMessage Whole(IMessageSummary s, MimeMessage m)
    {
        var attachments = new List<MailAttachment>();
        var i = 0;
        foreach (var p in m.Attachments)
        {
            // Names are numbered from 1 while the attachment id counts from 0, so "attachment 1"
            // has id "0".
            var name = p switch { MimePart part => part.FileName ?? $"attachment {i + 1}", MessagePart => "message.eml", _ => $"attachment {i + 1}" };
            attachments.Add(new MailAttachment(i.ToString(CultureInfo.InvariantCulture), name, p.ContentType.MimeType,
                p is MimePart mime && mime.Content?.Stream is { CanSeek: true } content ? content.Length : 0));
            i++;
        }

        return new MailMessage(Summarize(s), People(m.To), People(m.Cc), People(m.ReplyTo),
            m.HtmlBody, m.TextBody ?? (m.HtmlBody is { } h ? HtmlText.ToText(h) : ""),
            attachments, m.MessageId, m.References.ToList());
    }

    /// <summary>The summary and the full body of one message of the inbox.</summary>
    async Task<(IMessageSummary summary, MimeMessage body)> FetchWhole(IMailFolder inbox, UniqueId uid, CancellationToken ct)
    {
        var items = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope
                  | MessageSummaryItems.References | MessageSummaryItems.InternalDate | MessageSummaryItems.BodyStructure;
        var summary = (await inbox.FetchAsync([uid], items, ct)).FirstOrDefault()
                      ?? throw new InvalidOperationException("The message is no longer in the inbox.");
        var body = await inbox.GetMessageAsync(uid, ct);
        return (summary, body);
    }

    public Task<MailMessage> GetAsync(string id, CancellationToken ct = default) =>
        WithInbox(FolderAccess.ReadOnly, async inbox =>
        {
            var (summary, body) = await FetchWhole(inbox, UidOf(id), ct);
            return Whole(summary, body);
        }, ct, id);

    /// <summary>The messages of the conversation found in the inbox and in Sent, so a thread view carries our replies and the inquiries they answer.</summary>
    public async Task<IReadOnlyList<MailMessage>> ThreadAsync(MailMessage message, CancellationToken ct = default)
    {
        // Keeps at most the last 12 ids, the nearest ancestors, since each id costs one search per
        // folder; with 30 references plus the message's own id, only the final 12 are looked up.
        var ids = message.References.Append(message.MessageId ?? "").Where(x => x.Length > 0).Distinct().TakeLast(12).ToList();
        var found = new List<MailMessage> { message };
        await _lock.WaitAsync(ct);
        try
        {
            var client = await ClientAsync(ct);
            // Inbox first, then Sent: a reply is often filed in Sent.
            var folders = new List<IMailFolder> { client.Inbox };
            if (client.Capabilities.HasFlag(ImapCapabilities.SpecialUse) && client.GetFolder(SpecialFolder.Sent) is { } sent) folders.Add(sent);
            foreach (var folder in folders)
            {
                if (!folder.IsOpen) await folder.OpenAsync(FolderAccess.ReadOnly, ct);
                foreach (var mid in ids)
                {
                    // The message was passed in whole, so only the Inbox search for its own id is
                    // skipped; in Sent the same id may still turn up a filed copy, which the
                    // duplicate check below drops.
                    if (mid == message.MessageId && folder == client.Inbox) continue; // the message itself is already in
                    foreach (var uid in await folder.SearchAsync(SearchQuery.HeaderContains("Message-ID", mid), ct))
                    {
                        var m = await folder.GetMessageAsync(uid, ct);
                        // Ids can appear in both folders or match more than one header search, so
                        // a Message-ID already collected is not added twice.
                        if (found.Any(f => f.MessageId == m.MessageId)) continue;
                        found.Add(new MailMessage(new MailSummary(
                                IdOf(uid, folder),
                                message.Summary.ThreadId, Person(m.From.FirstOrDefault()), m.Subject ?? "", "", m.Date, true, false, false, QueueState.Open,
                                m.Attachments.Any()),
                            People(m.To), People(m.Cc), People(m.ReplyTo), m.HtmlBody, m.TextBody ?? HtmlText.ToText(m.HtmlBody ?? ""),
                            [], m.MessageId, m.References.ToList()));
                    }
                }
            }
            // Opening Sent closes the inbox on the shared connection; reopening it read-only keeps
            // WithInbox from finding a closed folder, and WithInbox upgrades access itself when it
            // needs write.
            if (!client.Inbox.IsOpen) await client.Inbox.OpenAsync(FolderAccess.ReadOnly, ct); // leave the connection somewhere sensible
        }
        finally { _lock.Release(); }
        return found.OrderBy(m => m.Summary.Received).ToList();
    }

    public async Task SendReplyAsync(MailMessage original, ReplyDraft reply, CancellationToken ct = default)
    {
        var msg = Replies.Build(original, reply, new MailboxAddress("", _account.Address));

        using (var smtp = new SmtpClient())
        {
            await Connect(
                () => smtp.ConnectAsync(_account.SmtpHost, _account.SmtpPort, Security(_account.SmtpSecurity), ct),
                "outgoing", _account.SmtpHost, _account.SmtpPort, ct);
            await SmtpSignIn(smtp, ct);
            await smtp.SendAsync(msg, ct);
            await smtp.DisconnectAsync(true, ct);
        }

        // The flags are set only after SMTP accepted the message, so a failed send never marks the
        // original answered; if this step fails the reply has still gone out.
        await WithInbox(FolderAccess.ReadWrite, async inbox =>
        {
            // Answered and Seen together, so a replied message leaves both the unanswered filter
            // and the unread count.
            await inbox.AddFlagsAsync(UidOf(original.Summary.Id), MessageFlags.Answered | MessageFlags.Seen, true, ct);
            // Gmail files what we send in its own Sent box already; every other server gets a copy.
            if (_account.Preset != "gmail" && _imap.Capabilities.HasFlag(ImapCapabilities.SpecialUse)
                                           && _imap.GetFolder(SpecialFolder.Sent) is { } sent)
                await sent.AppendAsync(msg, MessageFlags.Seen, ct);
            return true;
        }, ct, original.Summary.Id);
    }

    public Task SetStateAsync(string id, QueueState state, CancellationToken ct = default) =>
        WithInbox(FolderAccess.ReadWrite, async inbox =>
        {
            var uid = UidOf(id);
            var keywords = new HashSet<string> { DoneKeyword };
            // Done also marks the message read, but reopening only drops the keyword and leaves
            // Seen as it is.
            if (state == QueueState.Done) await inbox.AddFlagsAsync(uid, MessageFlags.Seen, keywords, true, ct);
            else await inbox.RemoveFlagsAsync(uid, MessageFlags.None, keywords, true, ct);
            return true;
        }, ct, id);

    public Task<byte[]> AttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default) =>
        WithInbox(FolderAccess.ReadOnly, async inbox =>
        {
            var m = await inbox.GetMessageAsync(UidOf(messageId), ct);
            // Attachment ids are the position in MimeMessage.Attachments as numbered in Whole, so
            // they stay valid only while the message body is unchanged; a non-numeric id throws
            // FormatException from int.Parse.
            if (m.Attachments.ElementAtOrDefault(int.Parse(attachmentId)) is not { } part)
                throw new InvalidOperationException("No such attachment.");
            using var ms = new MemoryStream();
            // MIME parts are written decoded, to their original bytes; attached messages are
            // written as their full RFC 822 text.
            if (part is MimePart mime) await mime.Content.DecodeToAsync(ms, ct);
            else if (part is MessagePart nested) await nested.Message.WriteToAsync(ms, ct);
            return ms.ToArray();
        }, ct, messageId);

    /// <summary>A TLS or socket failure from MailKit, said in terms a desk can act on.</summary>
    static async Task Connect(Func<Task> connect, string which, string host, int port, CancellationToken ct)
    {
        try { await connect(); }
        catch (SslHandshakeException)
        {
            throw new InvalidOperationException($"The {which} server ({host}, port {port}) did not accept a secure connection: " +
                                                $"check the encryption (SSL or STARTTLS) and the port your provider gives.");
        }
        catch (System.Net.Sockets.SocketException e)
        {
            throw new InvalidOperationException($"The {which} server ({host}, port {port}) could not be reached: {e.Message}");
        }
    }

    async Task SmtpSignIn(SmtpClient smtp, CancellationToken ct)
    {
        // Without the AUTH capability, authenticating would throw, so sending goes ahead
        // unauthenticated.
        if (!smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication)) return; // some relays send on the network's word alone
        try { await smtp.AuthenticateAsync(_account.User, _password, ct); }
        catch (AuthenticationException e)
        {
            throw new MailSignInException($"{_account.SmtpHost} refused the sign-in for sending ({_account.User}): {e.Message}");
        }
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        // Opening the inbox proves the IMAP sign-in and folder access; the SMTP check follows only
        // if it succeeded.
        await WithInbox(FolderAccess.ReadOnly, _ => Task.FromResult(true), ct);
        using var smtp = new SmtpClient();
        await Connect(
            () => smtp.ConnectAsync(_account.SmtpHost, _account.SmtpPort, Security(_account.SmtpSecurity), ct),
            "outgoing", _account.SmtpHost, _account.SmtpPort, ct);
        await SmtpSignIn(smtp, ct);
        await smtp.DisconnectAsync(true, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect errors are ignored so the client and the lock are always disposed.
        try { if (_imap.IsConnected) await _imap.DisconnectAsync(true); }
        catch (Exception) { /* the connection may already be gone */ }
        _imap.Dispose();
        _lock.Dispose();
    }
}
