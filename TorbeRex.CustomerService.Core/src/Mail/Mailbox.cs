namespace TorbeRex.CustomerService.Mail;

/// <summary>List filters.</summary>
/// <param name="Focus">Exchange "Focused" tab semantics: <c>null</c> keeps the stored default,
/// "focused" restricts to Focused, "other" restricts to Other.</param>
public sealed record MailQuery(bool UnansweredOnly = false, string? Search = null,
    int Top = 50, string? Focus = null);

/// <summary>One outgoing attachment.</summary>
public sealed record OutgoingFile(string Name, string ContentType, byte[] Data);

/// <summary>A reply to send.</summary>
public sealed record ReplyDraft(string Html, string Text, IReadOnlyList<OutgoingFile> Files,
    bool ReplyAll = false);

/// <summary>Generic mailbox over one protocol. Authentication is its own business.</summary>
public interface IMailbox : IAsyncDisposable
{
    string Address { get; }
    /// <summary>True when the mailbox has an Exchange "Focused"/"Other" split.
    /// The default is a single view.</summary>
    bool HasFocused => false;
    Task<IReadOnlyList<MailSummary>> ListAsync(MailQuery query, CancellationToken ct = default);
    Task<MailMessage> GetAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Takes the full message rather than an id, so an implementation can follow the message's own
    /// references.
    /// </summary>
    Task<IReadOnlyList<MailMessage>> ThreadAsync(MailMessage message, CancellationToken ct = default);
    Task SendReplyAsync(MailMessage original, ReplyDraft reply, CancellationToken ct = default);
    Task SetStateAsync(string id, QueueState state, CancellationToken ct = default);
    Task<byte[]> AttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default);
}

/// <summary>Connection row; secrets are stored separately,
/// keyed by <see cref="SecretKey"/>, never next to this row.</summary>
public sealed record MailAccount
{
    public string Kind { get; init; } = "microsoft";   // microsoft | imap
    public string Address { get; init; } = "";
    /// <summary>Optional shared mailbox (Microsoft path).</summary>
    public string? SharedMailbox { get; init; }
    /// <summary>
    /// Used only on the Microsoft path; "organizations" is the default authority.
    /// </summary>
    public string Authority { get; init; } = "organizations";
    public string Preset { get; init; } = "other";
    // IMAP endpoints.
    public string ImapHost { get; init; } = "";
    /// <summary>
    /// 993 and 465 are the implicit-TLS ports, matching the "ssl" defaults beside them.
    /// </summary>
    public int ImapPort { get; init; } = 993;
    public string ImapSecurity { get; init; } = "ssl";
    public string SmtpHost { get; init; } = "";
    public int SmtpPort { get; init; } = 465;
    public string SmtpSecurity { get; init; } = "ssl";
    public string User { get; init; } = "";

    /// <summary>
    /// Only the IMAP key depends on User and ImapHost, so changing either moves the stored password
    /// to a new key. Both parts are lowercased, so "Bob" at "Mail.X" and "bob" at "mail.x" share
    /// one secret. Any Kind other than "imap" falls back to the Microsoft key.
    /// </summary>
    public string SecretKey => Kind == "imap" ? $"imap:{User.ToLowerInvariant()}@{ImapHost.ToLowerInvariant()}"
                                              : $"microsoft:{Address.ToLowerInvariant()}";
}
