using Microsoft.AspNetCore.Builder;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Stubs.Graph;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService.Tests;

/// <summary>Microsoft 365 mailboxes: MailConnect with StudioHost's sign-in, through GraphMailbox, to
/// Graph's stand-in serving the tests' .eml files as cs@localhost's own mailbox.</summary>
public sealed class GraphMailboxTests : IAsyncLifetime
{
    private WebApplication _graph = null!;

    public async Task InitializeAsync()
    {
        var url = Mailboxes.FreeUrl();
        _graph = GraphServer.Build(Path.Combine(AppContext.BaseDirectory, "data"), url, ["cs@localhost"]);
        await _graph.StartAsync();
        Environment.SetEnvironmentVariable("TORBEREX_GRAPH_URL", url + "/v1.0");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("TORBEREX_GRAPH_URL", null);
        await _graph.DisposeAsync();
    }

    static (StudioHost, IPluginStorage, CsConfig) Studio(string? shared = null)
    {
        var host = new StudioHost(Directory.CreateTempSubdirectory("torberex-").FullName);
        var config = new CsConfig { Agent = "own", Account = new MailAccount { Kind = "microsoft", Address = shared ?? "cs@localhost", SharedMailbox = shared } };
        return (host, host.Storage(CustomerServicePlugin.Id), config);
    }

    [Fact]
    public async Task TheMailboxOpensOnlyAfterASignInAndOnlyWhereItHasAccess()
    {
        var (host, store, config) = Studio();
        var e = await Assert.ThrowsAsync<MailSignInException>(() => MailConnect.OpenAsync(host, store, config.Account!, interactive: false));
        Assert.Equal("Sign in with Microsoft to open the mailbox.", e.Message);
        await using var own = await MailConnect.OpenAsync(host, store, config.Account!, interactive: true);
        await ((GraphMailbox)own).CheckAsync();

        var (other, otherStore, shared) = Studio(shared: "support@localhost");
        await using var session = new CsSession(other, otherStore, shared);
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => session.OpenAsync(interactive: true));
        Assert.StartsWith("You have no access to the mailbox support@localhost", denied.Message);
    }

    [Fact]
    public async Task ListsFocusedAndOtherSearchesAndReadsAMessageWithItsThread()
    {
        var (host, store, config) = Studio();
        await using var s = new CsSession(host, store, config);
        await s.OpenAsync(interactive: true);
        Assert.True(s.Mailbox!.HasFocused);
        Assert.Equal(["Re: Invoice 2024-117", "Invoice 2024-117"], s.Queue.Select(m => m.Subject));
        s.Focus = "other";
        await s.RefreshAsync();
        Assert.Equal("Delivery time", Assert.Single(s.Queue).Subject);
        s.Focus = "all";
        s.Search = "refund";
        await s.RefreshAsync();
        Assert.Equal("Re: Invoice 2024-117", Assert.Single(s.Queue).Subject);

        s.Search = "charged twice";
        await s.RefreshAsync();
        var question = await s.SelectAsync(s.Queue[0].Id);
        Assert.Equal("q1.invoice@customer.localhost", question.MessageId!.Trim('<', '>'));
        Assert.Contains("912 34 567", question.Text);
        Assert.Equal(["Billing"], question.Summary.Categories);
        var file = Assert.Single(question.Attachments);
        Assert.Equal("%PDF-1.4\n% invoice 2024-117\n"u8.ToArray(), await s.Mailbox.AttachmentAsync(question.Summary.Id, file.Id));
        Assert.Equal(["Invoice 2024-117", "Re: Invoice 2024-117", "Re: Invoice 2024-117"], s.Thread.Select(m => m.Summary.Subject));
        Assert.Equal("cs@localhost", s.Thread[1].Summary.From.Address);
    }

    [Fact]
    public async Task RepliesQuotingTheOriginalAndKeepsItsCategoriesThroughDoneAndOpen()
    {
        var (host, store, config) = Studio();
        await using var s = new CsSession(host, store, config);
        await s.OpenAsync(interactive: true);
        var id = s.Queue.Single(m => m.Subject == "Invoice 2024-117").Id;
        await s.SelectAsync(id);
        s.DraftOf(id).Text = "The second charge is refunded.";
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { await s.SendAsync(id); }
        finally { Console.SetOut(console); }
        Assert.Matches(@"Sent by cs@localhost to customer@localhost \(0 attachments\): RE: Invoice 2024-117\n\s*The second charge is refunded\.[\s\S]*charged twice", printed.ToString());

        s.Filter = "all";
        await s.RefreshAsync();
        var answered = s.Queue.Single(m => m.Id == id);
        Assert.True(answered.Answered);
        Assert.Equal(QueueState.Done, answered.State);
        Assert.Equal(["Billing"], answered.Categories);
        await s.SetStateAsync(id, QueueState.Open);
        var open = s.Queue.Single(m => m.Id == id);
        Assert.Equal(QueueState.Open, open.State);
        Assert.Equal(["Billing"], open.Categories);
    }

    /// <summary>The network drops once Graph has sent the reply.</summary>
    sealed class DropsAfterSend() : DelegatingHandler(new SocketsHttpHandler())
    {
        bool _sent;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (_sent) throw new HttpRequestException("The network is down.");
            var answer = await base.SendAsync(request, ct);
            _sent = request.RequestUri!.AbsolutePath.EndsWith("/send");
            return answer;
        }
    }

    [Fact]
    public async Task AReplyThatWentOutIsNotReportedFailedWhenTheOriginalCannotBeMarked()
    {
        await using var box = new GraphMailbox("cs@localhost", null, _ => Task.FromResult("token"), new DropsAfterSend(),
            Environment.GetEnvironmentVariable("TORBEREX_GRAPH_URL")!);
        var original = await box.GetAsync((await box.ListAsync(new MailQuery())).Single(m => m.Subject == "Invoice 2024-117").Id);
        await box.SendReplyAsync(original, new ReplyDraft("<p>Refunded.</p>", "Refunded.", []));
    }
}
