using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService.Mail;

/// <summary>Opens a configured mailbox - Microsoft (Graph) or one with a password (IMAP) - and
/// says clearly when something is missing.</summary>
public static class MailConnect
{
    /// <summary>The Microsoft scopes an account asks for: a shared mailbox on a work or school
    /// account also needs the shared scopes.</summary>
    public static string[] Scopes(MailAccount a) =>
        a.SharedMailbox is { Length: > 0 } && a.Authority != "consumers"
            ? ["Mail.ReadWrite", "Mail.Send", "Mail.ReadWrite.Shared", "Mail.Send.Shared", "User.Read"]
            : ["Mail.ReadWrite", "Mail.Send", "User.Read"];

    /// <summary>Opens the account's mailbox. <paramref name="interactive"/> lets Microsoft sign-in
    /// open a window as opposed to taking a saved session silently.</summary>
    public static async Task<IMailbox> OpenAsync(IStudioHost host, IPluginStorage store,
        MailAccount a, bool interactive, CancellationToken ct = default)
    {
        // Any Kind other than "microsoft" is taken as a password mailbox.
        if (a.Kind == "microsoft")
        {
            var scopes = Scopes(a);
            // The login hint is given only for the account's own mailbox; with a shared mailbox
            // the address is not the person signing in, so no hint is passed.
            var login = a.SharedMailbox is { Length: > 0 } ? null : a.Address;
            // This first token is asked for only to fail early with a clear message; the mailbox
            // itself gets its tokens through the callback below.
            var first = await host.MicrosoftTokenAsync(scopes, interactive, authority: a.Authority,
                loginHint: login, ct: ct);
            if (first is null) throw new MailSignInException(
                "Sign in with Microsoft to open the mailbox.");
            // Later tokens are always taken silently, so a lapsed session surfaces as
            // MailSignInException during mail work rather than opening a window. Graph's address
            // is Microsoft's unless TORBEREX_GRAPH_URL sets another.
            return new GraphMailbox(a.Address, a.SharedMailbox, async c =>
                await host.MicrosoftTokenAsync(scopes, false, authority: a.Authority,
                    loginHint: login, ct: c)
                ?? throw new MailSignInException("Microsoft's sign-in ended: sign in again."),
                graph: Environment.GetEnvironmentVariable("TORBEREX_GRAPH_URL") is { Length: > 0 } graph
                    ? graph : "https://graph.microsoft.com/v1.0");
        }
        // A missing secret throws here, before any IMAP connection is tried.
        var password = store.Secret(a.SecretKey)
            ?? throw new MailSignInException(
                "The mailbox's password is not kept on this computer: set up Customer Service again.");
        return new ImapMailbox(a, password);
    }
}
