using TorbeRex.CustomerService.Mail;

namespace TorbeRex.CustomerService;

/// <summary>Per-account configuration: which profile it acts as and which model.</summary>
public sealed class CsConfig
{
    /// <summary>
    /// Stays null until a mailbox is chosen, which keeps Configured false.
    /// </summary>
    public MailAccount? Account { get; set; }
    /// <summary>Which profile this mailbox is operated as, and which model runs its agent.</summary>
    public string Role { get; set; } = "";
    public string Agent { get; set; } = "";
    public string Model { get; set; } = "claude-sonnet-5-5";
    /// <summary>Secure-store key for the Anthropic API key.</summary>
    public const string AnthropicSecret = "anthropic-api-key";
    /// <summary>
    /// Role and Model are not checked here: a mailbox counts as set up once it has an account and a
    /// non-empty agent.
    /// </summary>
    public bool Configured => Account != null && Agent.Length > 0;

    /// <summary>A readable name for a mailbox role.</summary>
    public static string RoleTitle(string role) =>
        role switch { "service" => "Customer service", "powerbi" => "Power BI operations",
                      "torberex" => "TorbeRex operations", "own" => "My email", _ => "Mail" };
}
