/*
 * Builds a reply from a fetched message and a draft. Build chooses recipients, adds the other
 * original recipients as copies on reply-all, prefixes the subject through Subject, threads the
 * reply with In-Reply-To and References, and then sets the draft's HTML, text and files as the
 * body.
 */
namespace TorbeRex.CustomerService.Mail;

using System.Linq;
using MimeKit;

/// <summary>Builds the answer to a message.</summary>
public static class Replies
{
    /// <summary>"Re:" once, whatever the subject already carries.</summary>
    public static string Subject(string subject) =>
        subject.StartsWith("Re:", System.StringComparison.OrdinalIgnoreCase) ||
        subject.StartsWith("SV:", System.StringComparison.OrdinalIgnoreCase)
            ? subject
            : "Re: " + subject;

    public static MimeMessage Build(MailMessage original, ReplyDraft reply, MailboxAddress from)
    {
        var message = new MimeMessage();
        message.From.Add(from);

        // The reply goes to the Reply-To addresses when the original lists any, and otherwise only
        // to the sender.
        var to = original.ReplyTo.Count > 0 ? original.ReplyTo : new[] { original.Summary.From };

        foreach (var person in to)
            message.To.Add(new MailboxAddress(person.Name, person.Address));

        if (reply.ReplyAll)
        {
            // On reply-all, each To and Cc address is copied once, compared without case. Our own
            // address and anyone already in To are skipped.
            foreach (var person in original.To.Concat(original.Cc).DistinctBy(p => p.Address, System.StringComparer.OrdinalIgnoreCase).Where(p =>
                         !p.Address.Equals(from.Address, System.StringComparison.OrdinalIgnoreCase) &&
                         !to.Any(t => t.Address.Equals(p.Address, System.StringComparison.OrdinalIgnoreCase))))
                message.Cc.Add(new MailboxAddress(person.Name, person.Address));
        }

        message.Subject = Subject(original.Summary.Subject);

        // Thread the reply under the original. Without these the answer
        // lands as its own conversation wherever the answer goes.
        var messageId = original.MessageId;

        if (!string.IsNullOrEmpty(messageId))
        {
            message.InReplyTo = messageId;

            foreach (var id in original.References)
                message.References.Add(id);

            // References ends with the original's own Message-Id, after the chain the original
            // already carried.
            message.References.Add(messageId);
        }

        var body = new BodyBuilder { HtmlBody = reply.Html, TextBody = reply.Text };

        foreach (var file in reply.Files)
            body.Attachments.Add(file.Name, file.Data, ContentType.Parse(file.ContentType));

        message.Body = body.ToMessageBody();

        return message;
    }
}
