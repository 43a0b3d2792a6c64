namespace TorbeRex.CustomerService.Mail;

using System;
using System.Collections.Generic;

/// <summary>The sender or a recipient of a message.</summary>
public sealed record MailPerson(string Name, string Address)
{
    /// <summary>How the mailbox is shown: the name when there is one.</summary>
    public string Shown => Name.Length > 0 ? Name : Address;

    /// <summary>
    /// When the name is empty or repeats the address, only the bare address is written, so the same
    /// mailbox never shows twice as "a &lt;a&gt;".
    /// </summary>
    public override string ToString() =>
        Name.Length > 0 && Name != Address ? Name + " <" + Address + ">" : Address;
}

/// <summary>One message as it sits in the list.</summary>
public sealed record MailSummary(
    string Id,
    string ThreadId,
    MailPerson From,
    string Subject,
    string Preview,
    DateTimeOffset Received,
    bool IsRead,
    bool Answered,
    bool Flagged,
    QueueState State,
    bool HasAttachments)
{
    /// <summary>
    /// Defaults to "normal" when the source sets no importance.
    /// </summary>
    public string Importance { get; init; } = "normal";

    /// <summary>
    /// Empty rather than null when no categories are given, so callers can enumerate without a
    /// check.
    /// </summary>
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();

    public long Size { get; init; }

    /// <summary>
    /// Left unset unless given at creation.
    /// </summary>
    public string Focus { get; init; }
}

/// <summary>An attachment as the message declares it.</summary>
public sealed record MailAttachment(string Id, string Name, string ContentType, long Size);

/// <summary>One whole message including the body.</summary>
public sealed record MailMessage(
    MailSummary Summary,
    IReadOnlyList<MailPerson> To,
    IReadOnlyList<MailPerson> Cc,
    IReadOnlyList<MailPerson> ReplyTo,
    string? Html,
    string? Text,
    IReadOnlyList<MailAttachment> Attachments,
    string? MessageId,
    IReadOnlyList<string> References);
