using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Sdk;

// CsSession.Current is one static, and the tests share one Dovecot mailbox.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeRex.CustomerService.Tests;

/// <summary>The tests' mail: the Dovecot mailbox cs@localhost laid anew from data/ (tests/mail-servers.sh
/// starts the servers), and a studio over a new data folder with that mailbox set up.</summary>
static class Mailboxes
{
    public const string Address = "cs@localhost";

    public static MailAccount Account(string security = "none") => new()
    {
        Kind = "imap", Address = Address, Preset = "other", User = "cs",
        ImapHost = "127.0.0.1", ImapPort = 143, ImapSecurity = security,
        SmtpHost = "127.0.0.1", SmtpPort = 25, SmtpSecurity = security,
    };

    /// <summary>An address on this machine that nothing listens on, for a server of the tests'.</summary>
    public static string FreeUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public static MimeMessage Eml(string name) => MimeMessage.Load(Data(name));

    /// <summary>The inbox: the question (read), the delivery question (answered) and the follow-up; in
    /// Sent, the answer to the question. The customer's inbox is emptied.</summary>
    public static async Task ResetAsync()
    {
        using var cs = await SignInAsync("cs");
        var sent = cs.GetFolder(SpecialFolder.Sent);
        foreach (var folder in new[] { cs.Inbox, sent }) await EmptyAsync(folder);
        await Append(cs.Inbox, "question.eml", MessageFlags.Seen);
        await Append(cs.Inbox, "delivery.eml", MessageFlags.Answered);
        await Append(cs.Inbox, "followup.eml", MessageFlags.None);
        await Append(sent, "answer.eml", MessageFlags.Seen);
        using var customer = await SignInAsync("customer");
        await EmptyAsync(customer.Inbox);

        static async Task Append(IMailFolder folder, string eml, MessageFlags flags)
        {
            var m = Eml(eml);
            await folder.AppendAsync(new AppendRequest(m, flags) { InternalDate = m.Date });
        }
    }

    static async Task EmptyAsync(IMailFolder folder)
    {
        await folder.OpenAsync(FolderAccess.ReadWrite);
        var all = await folder.SearchAsync(SearchQuery.All);
        if (all.Count > 0) { await folder.AddFlagsAsync(all, MessageFlags.Deleted, true); await folder.ExpungeAsync(); }
        await folder.CloseAsync();
    }

    public static async Task<ImapClient> SignInAsync(string user)
    {
        var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", 143, MailKit.Security.SecureSocketOptions.None);
        await client.AuthenticateAsync(user, user + "-secret");
        return client;
    }

    /// <summary>The first message in the user's folder that the query finds, waiting for Postfix's delivery.</summary>
    public static async Task<MimeMessage> FindAsync(string user, SearchQuery query, bool sent = false)
    {
        using var client = await SignInAsync(user);
        var folder = sent ? client.GetFolder(SpecialFolder.Sent) : client.Inbox;
        for (var i = 0; i < 150; i++, await Task.Delay(200))
        {
            await folder.OpenAsync(FolderAccess.ReadOnly);
            if ((await folder.SearchAsync(query)).FirstOrDefault() is { IsValid: true } uid)
                return await folder.GetMessageAsync(uid);
            await folder.CloseAsync();
        }
        throw new TimeoutException($"No message {query} for {user}.");
    }

    /// <summary>A studio over a new data folder, with the mailbox set up as the wizard saves it.</summary>
    public static (StudioHost Host, IPluginStorage Store, CsConfig Config) Studio(
        string privacy = "off", bool model = false, string? presidio = null, string agent = "own")
    {
        var host = new StudioHost(Directory.CreateTempSubdirectory("torberex-").FullName);
        if (model) File.Copy(Data("model.json"), Path.Combine(host.Folder, "model.json"));
        host.SetPrivacy(privacy, presidio, "en");
        var store = host.Storage(CustomerServicePlugin.Id);
        var config = new CsConfig { Account = Account(), Role = "service", Agent = agent };
        store.Save("config", config);
        store.SetSecret(config.Account.SecretKey, "cs-secret");
        return (host, store, config);
    }

    /// <summary>A session on the freshly laid mailbox, opened as the Canvas opens it.</summary>
    public static async Task<(CsSession Session, StudioHost Host)> OpenAsync(string privacy = "off", bool model = false, string? presidio = null)
    {
        await ResetAsync();
        var (host, store, config) = Studio(privacy, model, presidio);
        var session = new CsSession(host, store, config);
        await session.OpenAsync(interactive: true);
        return (session, host);
    }
}
