namespace TorbeRex.CustomerService.Mail;

using System;

/// <summary>Raised when the account says no.</summary>
public sealed class MailSignInException : Exception
{
    /// <summary>
    /// The message text is passed through unchanged.
    /// </summary>
    public MailSignInException(string message) : base(message) { }
}
