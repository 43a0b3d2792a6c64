namespace TorbeRex.CustomerService;

/// <summary>A question put to the agent about one message.</summary>
public sealed class AgentRequest(string id, string messageId, string instruction)
{
    public string Id { get; } = id;
    public string MessageId { get; } = messageId;
    public string Instruction { get; } = instruction;
    /// <summary>
    /// Stamped in local time when the request is constructed.
    /// </summary>
    public DateTimeOffset At { get; } = DateTimeOffset.Now;
    /// <summary>
    /// Starts as "waiting"; only code in this assembly can change it.
    /// </summary>
    public string State { get; internal set; } = "waiting";
}
