using System;
using System.Collections.Generic;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

// The plug-in: what the studio shows and what the agent may call.
public sealed class CustomerServicePlugin : IStudioPlugin {
    // The plug-in's id, also the key of its storage.
    public const string Id = "torberex.customer-service";

    /// <summary>
    /// Set once by Initialize; the view factory and session code read it, so the studio must
    /// initialize the plug-in before the page is built.
    /// </summary>
    internal static IStudioHost? Host { get; private set; }

    public void Initialize(IStudioHost host) => Host = host;

    /// <summary>
    /// The factory runs only when the page is opened, so Host is read at that point rather than
    /// when the list is built.
    /// </summary>
    public IReadOnlyList<PluginView> Views => [
        new PluginView(
            "customer-service",
            "Customer Service",
            "\uE95B",
            "Answer email with your data and an agent beside you: a shared mailbox or your own",
            () => new CustomerServiceView(Host!),
            false),
    ];

    // The agent's tools.
    public IReadOnlyList<Type> AgentTools => [typeof(MailTools)];

    // The conversation header for the agent.
    public string? AgentInstructions => MailTools.Instructions;

    // The studio is closing: the current mail session, if there is one, is disposed.
    public void Shutdown() {
        // Read once into a local so the check and the dispose act on the same session.
        var session = CsSession.Current;
        if (session is not null) {
            // Shutdown is synchronous: the dispose is started and not awaited, so it may still be
            // running when the studio exits.
            _ = session.DisposeAsync().AsTask();
        }
    }
}
