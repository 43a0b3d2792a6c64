namespace TorbeRex.CustomerService.Mail;

/// <summary>A vendor's IMAP/SMTP endpoints.</summary>
public sealed record MailPreset(string Id, string Title,
    string ImapHost, int ImapPort, string ImapSecurity,
    string SmtpHost, int SmtpPort, string SmtpSecurity,
    string PasswordHint, string? Domains = null);
