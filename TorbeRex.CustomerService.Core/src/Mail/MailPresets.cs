namespace TorbeRex.CustomerService.Mail;

/// <summary>The mail providers known without asking, each with its servers, ports and security:
/// Gmail, iCloud, Yahoo, and a last one to fill in by hand for any other provider.</summary>
public static class MailPresets
{
    /// <summary>All the presets; the last one is filled in by hand.</summary>
    public static readonly MailPreset[] All =
    [
        new("gmail", "Gmail", "imap.gmail.com", 993, "ssl", "smtp.gmail.com", 465, "ssl",
            "An app password: your Google account, Security, 2-Step Verification, App passwords " +
            "(16 letters). Your normal password does not work here.", "gmail.com googlemail.com"),
        new("icloud", "iCloud Mail (Apple)", "imap.mail.me.com", 993, "ssl",
            "smtp.mail.me.com", 587, "starttls",
            "An app-specific password: account.apple.com, Sign-In and Security, App-Specific " +
            "Passwords. Your Apple Account password does not work here.", "icloud.com me.com mac.com"),
        new("yahoo", "Yahoo Mail", "imap.mail.yahoo.com", 993, "ssl", "smtp.mail.yahoo.com", 465,
            "ssl", "An app password: your Yahoo account, Account security, Generate app password.",
            "yahoo.com yahoo.no ymail.com"),
        new("other", "Another provider (IMAP)", "", 993, "ssl", "", 465, "ssl",
            "The password your provider gives mail programs (often an app password).", null)
    ];

    /// <summary>The preset with this id, or the last one (filled in by hand) if unknown.</summary>
    public static MailPreset Get(string id) =>
        All.FirstOrDefault(p => p.Id == id) ?? All[^1];

    /// <summary>Which preset an address probably belongs to, from its domain: "microsoft" for
    /// Microsoft's domains, null when no preset knows the domain.</summary>
    public static string? ForAddress(string address)
    {
        // LastIndexOf, not IndexOf: the domain is what follows the final '@', so a quoted local
        // part holding an '@' still yields the right domain.
        var at = address.LastIndexOf('@');
        if (at < 0) return null;
        var domain = address[(at + 1)..].Trim().ToLowerInvariant();
        // Microsoft has no preset in All, so its domains are caught here first; any "outlook." or
        // "hotmail." country domain such as "hotmail.no" counts too.
        if (domain is "outlook.com" or "hotmail.com" or "live.com" or "msn.com"
            || domain.StartsWith("outlook.", StringComparison.Ordinal)
            || domain.StartsWith("hotmail.", StringComparison.Ordinal))
            return "microsoft";
        // Domains is a space-separated list and the match is exact, so "mail.gmail.com" finds
        // nothing; the hand-filled preset has null Domains and never matches.
        return All.FirstOrDefault(p => p.Domains is not null
            && p.Domains.Split(' ').Contains(domain))?.Id;
    }
}
