namespace TorbeRex.CustomerService;

/// <summary>What the mailbox found: a title and detail, with the DAX query used where there is one.</summary>
public sealed record Finding(DateTimeOffset At, string By, string Title, string Detail, string Kind, string? Dax = null);
