namespace TorbeRex.CustomerService.Mail;

/// <summary>Where an inbox message got to.</summary>
public enum QueueState
{
    /// <summary>
    /// A message starts out Open.
    /// </summary>
    Open,
    Done
}
