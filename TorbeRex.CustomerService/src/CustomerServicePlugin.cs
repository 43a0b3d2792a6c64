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
    public string? AgentInstructions =>
        "Customer Service (a plug-in of the studio): the operator answers a mailbox with you. When they ask you to work their Customer Service requests, call mail_next_request and keep calling it: each time they press Send to the agent you get a message and their instruction - do it, then wait for the next. mail_queue lists the messages, mail_read opens one with its conversation (and shows it to the operator) with the operator's guidance for the reply - follow it -, mail_lookup queries the model for the facts (customers, orders, invoices; use it instead of dax_query here), mail_note records what you found beside the message, and mail_draft_reply puts your draft in the operator's reply box. You never send mail: the operator reads, edits and sends. With privacy on, people's names, addresses and identifiers are tokens such as <PERSON_1>: keep them exactly as they are in drafts and queries - the studio restores them. Answer in the customer's language, briefly, with the facts you found.";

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
