using TorbeRex.CustomerService.Mail;

namespace TorbeRex.CustomerService;

/// <summary>The text and attachments being composed.</summary>
public sealed class Draft
{
    /// <summary>
    /// Get-only, so attachments are added to this list in place; it is never replaced.
    /// </summary>
    public List<OutgoingFile> Files { get; } = new();
    public string Text { get; set; } = "";
    public string By { get; set; } = "you";
}
