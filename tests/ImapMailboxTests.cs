using MailKit.Search;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService.Tests;

/// <summary>ImapMailbox on real Dovecot and Postfix, opened through MailConnect as the session opens it.</summary>
public class ImapMailboxTests
{
    static async Task<IMailbox> OpenAsync(string password = "cs-secret", string security = "none")
    {
        await Mailboxes.ResetAsync();
        var host = new StudioHost(Directory.CreateTempSubdirectory("torberex-").FullName);
        var store = host.Storage(CustomerServicePlugin.Id);
        var account = Mailboxes.Account(security);
        store.SetSecret(account.SecretKey, password);
        return await MailConnect.OpenAsync(host, store, account, interactive: false);
    }

    [Fact]
    public async Task ListsTheInboxUnansweredOnlyAndSearched()
    {
        await using var box = await OpenAsync();
        var all = await box.ListAsync(new MailQuery());
        Assert.Equal(["Re: Invoice 2024-117", "Delivery time", "Invoice 2024-117"], all.Select(m => m.Subject));
        Assert.Equal("Kari Nordmann", all[0].From.Name);
        Assert.True(all[2].HasAttachments && all[2].IsRead);
        Assert.Contains("charged twice", all[2].Preview);

        var unanswered = await box.ListAsync(new MailQuery(UnansweredOnly: true));
        Assert.DoesNotContain(unanswered, m => m.Subject == "Delivery time");
        Assert.Equal(2, unanswered.Count);

        var found = await box.ListAsync(new MailQuery(Search: "order 5521"));
        Assert.Equal("Delivery time", Assert.Single(found).Subject);
    }

    [Fact]
    public async Task ReadsAMessageWholeWithItsAttachmentAndItsThread()
    {
        await using var box = await OpenAsync();
        var list = await box.ListAsync(new MailQuery());
        var question = await box.GetAsync(list.Single(m => m.Subject == "Invoice 2024-117").Id);
        Assert.Equal("<q1.invoice@customer.localhost>", "<" + question.MessageId + ">");
        Assert.Contains("912 34 567", question.Text);
        var file = Assert.Single(question.Attachments);
        Assert.Equal(("invoice-2024-117.pdf", "application/pdf"), (file.Name, file.ContentType));
        Assert.Equal("%PDF-1.4\n% invoice 2024-117\n"u8.ToArray(), await box.AttachmentAsync(question.Summary.Id, file.Id));

        var followUp = await box.GetAsync(list[0].Id);
        Assert.Equal("Any news on the refund?\nKari & family", followUp.Text);
        var thread = await box.ThreadAsync(followUp);
        Assert.Equal(["q1.invoice@customer.localhost", "a1.invoice@cs.localhost", "f1.invoice@customer.localhost"],
            thread.Select(m => m.MessageId));
        Assert.StartsWith("SENT:", thread[1].Summary.Id);
        // A message of the thread found in Sent opens from Sent, not as the inbox's message of that number.
        var answer = await box.GetAsync(thread[1].Summary.Id);
        Assert.Equal(("a1.invoice@cs.localhost", thread[1].Summary.Id), (answer.MessageId, answer.Summary.Id));
    }

    [Fact]
    public async Task SendsAThreadedReplyMarksTheOriginalAnsweredAndFilesACopy()
    {
        await using var box = await OpenAsync();
        var original = await box.GetAsync((await box.ListAsync(new MailQuery())).Single(m => m.Subject == "Invoice 2024-117").Id);
        await box.SendReplyAsync(original, new ReplyDraft("<p>Refunded.</p>", "Refunded.",
            [new OutgoingFile("credit.txt", "text/plain", "credit note"u8.ToArray())]));

        var delivered = await Mailboxes.FindAsync("customer", SearchQuery.SubjectContains("Re: Invoice 2024-117"));
        Assert.Equal("q1.invoice@customer.localhost", delivered.InReplyTo);
        Assert.Equal(["q1.invoice@customer.localhost"], delivered.References);
        Assert.Equal("cs@localhost", delivered.From.Mailboxes.Single().Address);
        Assert.Equal("credit.txt", Assert.Single(delivered.Attachments).ContentDisposition.FileName);

        var after = (await box.ListAsync(new MailQuery())).Single(m => m.Id == original.Summary.Id);
        Assert.True(after.Answered);
        var filed = await Mailboxes.FindAsync("cs", SearchQuery.HeaderContains("Message-ID", delivered.MessageId), sent: true);
        Assert.Equal(delivered.MessageId, filed.MessageId);
    }

    [Fact]
    public async Task KeepsDoneAndOpenAsAKeyword()
    {
        await using var box = await OpenAsync();
        var id = (await box.ListAsync(new MailQuery()))[0].Id;
        await box.SetStateAsync(id, QueueState.Done);
        var done = (await box.ListAsync(new MailQuery())).Single(m => m.Id == id);
        Assert.Equal(QueueState.Done, done.State);
        Assert.True(done.IsRead);
        await box.SetStateAsync(id, QueueState.Open);
        Assert.Equal(QueueState.Open, (await box.ListAsync(new MailQuery())).Single(m => m.Id == id).State);
    }

    [Fact]
    public async Task SignInChecksSayWhatIsWrong()
    {
        await using var wrong = (ImapMailbox)await OpenAsync(password: "not-it");
        var e = await Assert.ThrowsAsync<MailSignInException>(() => wrong.CheckAsync());
        Assert.Contains("refused the sign-in for cs", e.Message);

        // The wizard saves the security as its item's text: "SSL/TLS" is implicit TLS, which port 143 refuses.
        await using var tls = (ImapMailbox)await OpenAsync(security: "SSL/TLS");
        var t = await Assert.ThrowsAsync<InvalidOperationException>(() => tls.CheckAsync());
        Assert.Contains("did not accept a secure connection", t.Message);
    }
}
