using MimeKit;
using TorbeRex.CustomerService.Mail;

namespace TorbeRex.CustomerService.Tests;

public class RepliesTests
{
    /// <summary>
    /// Cc holds Ola in capitals and Kari again as sender. The desk's own address sits in To, so a
    /// reply-all must drop it and match addresses ignoring case.
    /// </summary>
    static MailMessage Original(IReadOnlyList<MailPerson> replyTo) => new(
        new MailSummary("INBOX:1", "t", new MailPerson("Kari", "kari@example.com"), "SV: Order", "", DateTimeOffset.Now,
            true, false, false, QueueState.Open, false),
        [new MailPerson("Desk", "cs@localhost"), new MailPerson("Per", "per@example.com")],
        [new MailPerson("Ola", "OLA@example.com"), new MailPerson("Kari", "kari@example.com")],
        replyTo, null, "Hi", [], "m2@example.com", ["m0@example.com", "m1@example.com"]);

    [Fact]
    public void AReplyGoesToReplyToWithEveryoneElseCopiedAndThreaded()
    {
        var reply = Replies.Build(Original([new MailPerson("Ola", "ola@example.com")]),
            new ReplyDraft("<p>Hi</p>", "Hi", [], ReplyAll: true), new MailboxAddress("", "cs@localhost"));
        Assert.Equal(["ola@example.com"], reply.To.Mailboxes.Select(m => m.Address));
        // The sender address passed to Build and Ola, already in To, are left out, and Kari
        // appears once though she is both sender and Cc.
        Assert.Equal(["per@example.com", "kari@example.com"], reply.Cc.Mailboxes.Select(m => m.Address));
        // "SV:" counts as a reply prefix, so no "Re:" is added.
        Assert.Equal("SV: Order", reply.Subject);
        Assert.Equal("m2@example.com", reply.InReplyTo);
        // The original's references come first, then its message id.
        Assert.Equal(["m0@example.com", "m1@example.com", "m2@example.com"], reply.References);

        // With no Reply-To and no reply-all, only the sender gets the reply.
        var plain = Replies.Build(Original([]), new ReplyDraft("<p>Hi</p>", "Hi", []), new MailboxAddress("", "cs@localhost"));
        Assert.Equal(["kari@example.com"], plain.To.Mailboxes.Select(m => m.Address));
        Assert.Empty(plain.Cc);
        Assert.Equal("Re: Order", Replies.Subject("Order"));
        Assert.Equal("RE: Order", Replies.Subject("RE: Order"));
    }

    [Fact]
    public void TheProviderIsGuessedFromTheAddress()
    {
        Assert.Equal("gmail", MailPresets.ForAddress("kari@Gmail.com"));
        // The quoted local part holds an "@", so the domain must come from the last one.
        Assert.Equal("icloud", MailPresets.ForAddress("\"a@b\"@me.com"));
        Assert.Equal("microsoft", MailPresets.ForAddress("per@hotmail.no"));
        // Only exact domains match, not subdomains.
        Assert.Null(MailPresets.ForAddress("per@mail.gmail.com"));
        Assert.Null(MailPresets.ForAddress("no address"));
        // An unknown id falls back to the "other" preset.
        Assert.Equal("other", MailPresets.Get("unknown").Id);
    }
}
