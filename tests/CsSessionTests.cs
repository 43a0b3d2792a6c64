using MailKit.Search;
using TorbeRex.CustomerService.Mail;

namespace TorbeRex.CustomerService.Tests;

/// <summary>Working the queue: CsSession over StudioHost and the Dovecot mailbox.</summary>
public class CsSessionTests
{
    static string IdOf(CsSession s, string subject) => s.Queue.Single(m => m.Subject == subject).Id;

    [Fact]
    public async Task TheQueueFollowsTheFilterAndTheSearch()
    {
        var (s, _) = await Mailboxes.OpenAsync();
        await using var _s = s;
        Assert.Equal(["Re: Invoice 2024-117", "Invoice 2024-117"], s.Queue.Select(m => m.Subject));
        await s.SetStateAsync(IdOf(s, "Re: Invoice 2024-117"), QueueState.Done);
        Assert.Equal(["Invoice 2024-117"], s.Queue.Select(m => m.Subject));

        s.Filter = "all";
        await s.RefreshAsync();
        Assert.Equal(3, s.Queue.Count);
        s.Filter = "done";
        await s.RefreshAsync();
        Assert.Equal(["Re: Invoice 2024-117"], s.Queue.Select(m => m.Subject));

        // A search shows every state.
        s.Filter = "unanswered";
        s.Search = "Invoice";
        await s.RefreshAsync();
        Assert.Equal(2, s.Queue.Count);
    }

    [Fact]
    public async Task OpeningTheMailboxAgainLetsTheOldOneGo()
    {
        var (s, _) = await Mailboxes.OpenAsync();
        await using var _s = s;
        var old = s.Mailbox!;
        await s.OpenAsync(interactive: true);
        Assert.NotSame(old, s.Mailbox);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => old.ListAsync(new MailQuery()));
    }

    [Fact]
    public async Task OnlyTheLatestRequestForAMessageReachesTheAgent()
    {
        var (host, store, config) = Mailboxes.Studio();
        await using var s = new CsSession(host, store, config);
        var seen = new List<string>();
        s.RequestChanged += r => { lock (seen) seen.Add(r.Id); };

        s.SendToAgent("INBOX:1", "Say no");
        var latest = s.SendToAgent("INBOX:1", "  Say yes ");
        Assert.Same(latest, s.RequestOf("INBOX:1"));
        var got = await s.NextRequestAsync(TimeSpan.FromSeconds(1));
        Assert.Same(latest, got);
        Assert.Equal(("Say yes", "working"), (got!.Instruction, got.State));
        Assert.Null(await s.NextRequestAsync(TimeSpan.FromMilliseconds(200)));
        Assert.True(s.AgentListening);

        // An agent that waits is woken by the next request, which is drafted once.
        var waiting = s.NextRequestAsync(TimeSpan.FromSeconds(20));
        var other = s.SendToAgent("INBOX:2", "");
        Assert.Same(other, await waiting);
        s.SetAgentDraft("INBOX:2", "Yes.");
        s.SetAgentDraft("INBOX:2", "Yes!");
        // Sent, taken up and drafted once each; the replaced request is not taken up.
        Assert.Equal(["r1", "r2", "r2", "r3", "r3", "r3"], seen.Order());
        Assert.Equal("drafted", other.State);
    }

    [Fact]
    public async Task SendRefusesAnEmptyReplyThenSendsAndMarksTheMessageDone()
    {
        var (s, _) = await Mailboxes.OpenAsync();
        await using var _s = s;
        var id = IdOf(s, "Invoice 2024-117");
        Assert.Equal("Open the message first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.SendAsync(id))).Message);
        await s.SelectAsync(id);
        Assert.Equal("The reply is empty.", (await Assert.ThrowsAsync<InvalidOperationException>(() => s.SendAsync(id))).Message);

        s.DraftOf(id).Text = "Dear Kari,\n\nThe second charge <2024-117> is refunded.";
        s.SetGuidance(id, "Refund it");
        await s.SendAsync(id);

        var delivered = await Mailboxes.FindAsync("customer", SearchQuery.SubjectContains("Re: Invoice 2024-117"));
        Assert.Equal("<p>Dear Kari,</p><p>The second charge &lt;2024-117&gt; is refunded.</p>", delivered.HtmlBody.Trim());
        Assert.False(s.HasDraft(id));
        Assert.Equal("", s.GuidanceOf(id));
        s.Filter = "done";
        await s.RefreshAsync();
        Assert.Equal(id, Assert.Single(s.Queue).Id);
    }

    [Fact]
    public async Task TheWorkInProgressComesBackInANewSession()
    {
        var (host, store, config) = Mailboxes.Studio();
        await using (var s = new CsSession(host, store, config))
        {
            s.DraftOf("INBOX:1").Text = "Half a reply";
            s.SetGuidance("INBOX:1", "Offer a refund");
            s.SetAgentDraft("INBOX:2", "The agent's reply");
            s.SaveWork();
        }
        await using var again = new CsSession(host, store, config);
        Assert.Equal(("Half a reply", "you"), (again.DraftOf("INBOX:1").Text, again.DraftOf("INBOX:1").By));
        Assert.Equal("Offer a refund", again.GuidanceOf("INBOX:1"));
        Assert.Equal("agent", again.DraftOf("INBOX:2").By);
    }
}
