using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Privacy;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

/// <summary>
/// The open mailbox, its queue, the selected message, its drafts and the work in it, together with
/// what leaves the machine for the model. There is one session at a time; the chat plugin reads it
/// from <see cref="Current"/>, which is how the two halves of this plugin work the same mail.
/// </summary>
public sealed partial class CsSession : IAsyncDisposable
{
    /// <summary>About your own mailbox, not others': said instead of its name and address.</summary>
    public const string MailboxName = "this mailbox";

    private readonly IStudioHost _host;
    private readonly IPluginStorage _store;

    /// <summary>Notes and drafts worth not losing when the app closes; written under the plugin's store.</summary>
    private const string WorkSecret = "work-in-progress";

    public static CsSession? Current { get; private set; }

    /// <summary>The mailbox and its settings as saved; the sign-in part comes from them the next time.</summary>
    public CsConfig Config { get; }

    public IMailbox? Mailbox { get; private set; }

    public Pseudonymizer? Privacy { get; private set; }

    public ObservableCollection<MailSummary> Queue { get; } = [];

    /// <summary>What the queue shows: what is waiting on a reply, what does not, or what matches a search.</summary>
    public string Filter { get; set; } = "unanswered";

    /// <summary>In a mailbox with a focused folder: in it only, outside it only, or everything.</summary>
    public string Focus { get; set; } = "focused";

    public string? Search { get; set; }

    public MailMessage? Selected { get; private set; }

    public IReadOnlyList<MailMessage> Thread { get; private set; } = [];

    /// <summary>The queue, the selection, or the platform mail behind it has changed.</summary>
    public event Action? QueueChanged;
    public event Action? SelectionChanged;
    public event Action<string>? DraftChanged;
    public event Action<string>? FindingAdded;

    private readonly Dictionary<string, Draft> _drafts = [];
    private readonly Dictionary<string, string> _guidance = [];
    private readonly Dictionary<string, ObservableCollection<Finding>> _findings = [];

    private readonly Queue<AgentRequest> _requests = new();
    private readonly Dictionary<string, AgentRequest> _requestOf = [];
    private readonly List<TaskCompletionSource<bool>> _waiters = [];
    private DateTimeOffset _lastPoll = DateTimeOffset.MinValue;
    private int _requestNo;

    public CsSession(IStudioHost host, IPluginStorage store, CsConfig config)
    {
        _host = host;
        _store = store;
        Config = config;
        // The newest session becomes Current, replacing any earlier one.
        Current = this;
        LoadWork();
    }

    /// <summary>What is being worked on, so a reply that is half written is not lost on a quit.</summary>
    private void LoadWork()
    {
        try
        {
            var json = _store.Secret(WorkSecret);
            // A missing or empty saved value means there is no work to restore.
            if (json is not { Length: > 0 }) return;
            var saved = JsonSerializer.Deserialize<SavedWork>(json);
            if (saved is null) return;
            // Restored drafts come back with their text and author only; files are not part of
            // what is saved.
            foreach (var (id, d) in saved.Drafts) _drafts[id] = new Draft { Text = d.Text, By = d.By };
            foreach (var (id, note) in saved.Guidance) _guidance[id] = note;
        }
        catch (Exception) { }   // work that cannot be read is not worth reporting
    }

    public void SaveWork()
    {
        var saved = new SavedWork(
            _drafts.Where(d => d.Value.Text.Trim().Length > 0).ToDictionary(d => d.Key, d => new SavedDraft(d.Value.Text, d.Value.By)),
            new(_guidance));
        // When there is neither a draft nor guidance, null is stored, which clears the saved work
        // rather than keeping an empty record.
        _store.SetSecret(WorkSecret, saved.Drafts.Count == 0 && saved.Guidance.Count == 0 ? null : JsonSerializer.Serialize(saved));
    }

    /// <summary>
    /// The mailbox as set up: sign-in in a browser the first time, the token store after that.
    /// </summary>
    public async Task OpenAsync(bool interactive)
    {
        if (Config.Account is null) throw new InvalidOperationException("No mailbox is set up.");
        var mailbox = await MailConnect.OpenAsync(_host, _store, Config.Account, interactive);
        await UseAsync(mailbox);
    }

    /// <summary>
    /// Works the given mailbox instead: the plugin's own folder, or the mailbox that can be opened
    /// from where the user is. Anything already open is let go of first, and the names the old
    /// mailbox taught are forgotten with it.
    /// </summary>
    public async Task UseAsync(IMailbox mailbox)
    {
        // A new pseudonymizer is made for each mailbox used, so tokens and learnt names do not
        // carry over from the previous one.
        var pseudonymizer = _host.Privacy.On ? _host.NewPseudonymizer() : null;
        if (pseudonymizer is not null)
        {
            // Says when the analyser did not answer, not on every name it could not place.
            pseudonymizer.PresidioFailed += m =>
                _host.Log("Presidio did not answer", PresidioReason(m) + ": TorbeRex's own detection was used.", error: true);

            // Your own mailbox is not anyone's name or address: keeping it stops other people whose
            // mailbox it is from going by "me" in the text, and stops bounces from being named out.
            foreach (var own in OwnAddressesOf(mailbox)) pseudonymizer.Keep(own);
        }
        Privacy = pseudonymizer;
        // Names come from the model once, and not again on every refresh of the queue; new people
        // seen in mail are added as they come.
        if (pseudonymizer is not null) _learning = LearnNamesAsync();
        if (Mailbox is not null) await Mailbox.DisposeAsync();
        Mailbox = mailbox;
        await RefreshAsync();
    }

    /// <summary>The queue, in light of the filter, the shared mailbox and any search. Done is done.</summary>
    public async Task RefreshAsync()
    {
        if (Mailbox is null) return;
        var searching = Search is { Length: > 0 };
        // The mailbox is asked for up to 100 messages; the unanswered flag is passed only when not
        // searching.
        var page = await Mailbox.ListAsync(new MailQuery(
            Filter == "unanswered" && !searching, Search, 100,
            Focus: Mailbox.HasFocused ? Focus : null));
        IReadOnlyList<MailSummary> list = page;

        // The State filter is applied again here, and a search shows every state.
        if (!searching && Filter == "done")
            list = list.Where(m => m.State == QueueState.Done).ToList();
        else if (!searching && Filter == "unanswered")
            list = list.Where(m => m.State == QueueState.Open).ToList();

        LearnPeople(list.Select(m => m.From));

        // The collection is replaced on the host's thread, because Queue is observable and bound
        // to the view.
        await _host.InvokeAsync(() =>
        {
            Queue.Clear();
            foreach (var m in list) Queue.Add(m);
            QueueChanged?.Invoke();
        });
    }

    public async Task<MailMessage> SelectAsync(string id)
    {
        if (Mailbox is null) throw new InvalidOperationException("The mailbox is not open.");
        var message = await Mailbox.GetAsync(id);
        var thread = await Mailbox.ThreadAsync(message);
        // Every sender, recipient, Cc and Reply-To address in the message and its thread is learnt
        // as a name before any of it is shown to the agent.
        LearnPeople(new[] { message }.Concat(thread)
            .SelectMany(t => new[] { t.Summary.From }.Concat(t.To).Concat(t.Cc).Concat(t.ReplyTo)));
        await _host.InvokeAsync(() =>
        {
            Selected = message;
            Thread = thread;
            SelectionChanged?.Invoke();
        });
        return message;
    }

    // ---- the agent working this mailbox ---------------------------------

    /// <summary>A request for the agent about a message was sent, taken up, or drafted.</summary>
    public event Action<AgentRequest>? RequestChanged;
    public event Action? ListeningChanged;

    /// <summary>Whether an agent is picking messages up for this mailbox; the banner asks.</summary>
    public bool AgentListening
    { get { lock (_requests) return _waiters.Count > 0 || DateTimeOffset.Now - _lastPoll < TimeSpan.FromSeconds(90); } }

    public AgentRequest? RequestOf(string messageId)
    { lock (_requests) return _requestOf.GetValueOrDefault(messageId); }

    /// <summary>
    /// Asks the agent to work this message. Every new ask replaces the last one for the message,
    /// both while it waits and while it works: one thread, one train of thought.
    /// </summary>
    public AgentRequest SendToAgent(string messageId, string instruction)
    {
        AgentRequest request;
        lock (_requests)
        {
            // Ids run r1, r2, … for the life of the session; the counter only moves under the
            // lock.
            request = new AgentRequest($"r{++_requestNo}", messageId, instruction.Trim());
            _requests.Enqueue(request);
            _requestOf[messageId] = request;   // the dictionary indexer, not .TryAdd, which a key set before does not take
            // Every parked poller is woken, not just one; each then races for the queue under the
            // lock, and the losers go back to waiting.
            foreach (var w in _waiters) w.TrySetResult(true);
            _waiters.Clear();
        }
        // The log names the subject only when the message is the one selected; otherwise the
        // detail is "".
        LogAsync("Sent to your agent", Selected?.Summary.Id == messageId ? Selected.Summary.Subject : "");
        _host.Post(() => RequestChanged?.Invoke(request));
        return request;
    }

    /// <summary>
    /// The next thing the agent should look at, waiting up to <paramref name="wait"/> for one to
    /// come; null when nothing arrived and it should ask again. Requests the user has since
    /// replaced cost it nothing.
    /// </summary>
    public async Task<AgentRequest?> NextRequestAsync(TimeSpan wait)
    {
        while (true)
        {
            TaskCompletionSource<bool> tcs;
            lock (_requests)
            {
                _lastPoll = DateTimeOffset.Now;
                while (_requests.TryDequeue(out var ready))
                {
                    // A later ask for the same message replaced this one: only the latest is worked.
                    if (!ReferenceEquals(_requestOf.GetValueOrDefault(ready.MessageId), ready)) continue;
                    ready.State = "working";
                    _host.Post(() => RequestChanged?.Invoke(ready));
                    return ready;
                }
                // RunContinuationsAsynchronously matters because SendToAgent completes this while
                // it holds the lock on _requests. Without it, the poller's continuation could run
                // inline inside that lock.
                tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiters.Add(tcs);
            }
            _host.Post(() => ListeningChanged?.Invoke());
            // Waking and timing out both go back through the loop, so a request that has since
            // been replaced is skipped again rather than returned. Only a timeout gives null.
            var got = await Task.WhenAny(tcs.Task, Task.Delay(wait)) == tcs.Task;
            // The poll time is stamped again on the way out, so AgentListening stays true for 90
            // seconds after a wait ends with nothing.
            lock (_requests) { _waiters.Remove(tcs); _lastPoll = DateTimeOffset.Now; }
            if (!got) return null;
        }
    }

    /// <summary>The agent changed the draft of this message: the banner next to it clears.</summary>
    private void Drafted(string messageId)
    {
        AgentRequest? request;
        lock (_requests) request = _requestOf.GetValueOrDefault(messageId);
        // Repeated drafts for the same request raise RequestChanged once only. A message that was
        // never sent to the agent has no request to mark.
        if (request is null || request.State == "drafted") return;
        request.State = "drafted";
        _host.Post(() => RequestChanged?.Invoke(request));
    }

    public string GuidanceOf(string id) => _guidance.GetValueOrDefault(id, "");

    public void SetGuidance(string id, string text)
    {
        // Whitespace-only guidance removes the note rather than storing it.
        if (text.Trim().Length == 0) { _guidance.Remove(id); return; }
        _guidance[id] = text;
    }

    public Draft DraftOf(string id)
    {
        // Asking for a draft creates an empty one, so its callers always edit the stored instance.
        return _drafts.TryGetValue(id, out var d) ? d : _drafts[id] = new Draft();
    }

    public bool HasDraft(string id)
    { return _drafts.TryGetValue(id, out var d) && d.Text.Trim().Length > 0; }

    /// <summary>The agent's draft: restored like every other text that leaves for a person.</summary>
    public void SetAgentDraft(string id, string text)
    {
        var draft = DraftOf(id);
        // Placeholders in the agent's text are turned back into real names before the user sees or
        // sends it.
        draft.Text = Restore(text);
        draft.By = "agent";
        Drafted(id);
        SaveWork();
        _host.Post(() => DraftChanged?.Invoke(id));
    }

    public IReadOnlyList<Finding> FindingsOf(string id) => _findings.TryGetValue(id, out var f) ? f : [];

    /// <summary>
    /// The whole addition runs on the host's thread, because the findings lists are observable
    /// collections the UI binds to.
    /// </summary>
    public void AddFinding(string id, Finding f) => _host.Post(() =>
    {
        if (!_findings.TryGetValue(id, out var list)) _findings[id] = list = [];
        // Back from placeholders into the names and numbers the user reads.
        list.Add(f with { Title = Restore(f.Title), Detail = Restore(f.Detail),
                          Dax = f.Dax is null ? null : Restore(f.Dax) });
        FindingAdded?.Invoke(id);
    });

    /// <summary>
    /// Sends the draft as the reply to the open message, and marks it done. Files go along.
    /// </summary>
    public async Task SendAsync(string id)
    {
        // Sending needs the message to be the open one, because the reply is built from Selected
        // and its thread.
        if (Mailbox is null || Selected is null || Selected.Summary.Id != id)
            throw new InvalidOperationException("Open the message first.");
        var draft = DraftOf(id);
        if (draft.Text.Trim().Length == 0) throw new InvalidOperationException("The reply is empty.");
        // The draft text goes out as both HTML and plain text, along with its files.
        await Mailbox.SendReplyAsync(Selected,
            new ReplyDraft(HtmlText.ToHtml(draft.Text), draft.Text, draft.Files));
        // The reply has already gone at this point. A failure to mark the message done is
        // swallowed, so the draft is still cleared and not sent twice.
        try { await Mailbox.SetStateAsync(id, QueueState.Done); } catch (Exception) { }
        _drafts.Remove(id);
        _guidance.Remove(id);
        SaveWork();
        await LogAsync("Reply sent",
            Selected.Summary.From.Address + ": " + Replies.Subject(Selected.Summary.Subject));
        await _host.InvokeAsync(() => DraftChanged?.Invoke(id));
        await RefreshAsync();
    }

    public async Task SetStateAsync(string id, QueueState state)
    {
        if (Mailbox is null) return;
        await Mailbox.SetStateAsync(id, state);
        await RefreshAsync();
    }

    /// <summary>
    /// The text as it goes to the model: every name, number and identifier in it is a stable placeholder instead.
    /// Off, it goes the way it is.
    /// </summary>
    public async Task<string> ForAgentAsync(string text)
    {
        if (Privacy is null || string.IsNullOrEmpty(text)) return text;
        var learning = _learning;
        // Anonymizing waits for the model's names, so text sent early is not masked with fewer
        // names than text sent later.
        if (learning is not null) await learning;   // the model's names, once they are known rather than after
        return await Privacy.AnonymizeAsync(text);
    }

    /// <summary>
    /// As <see cref="ForAgentAsync"/>, for the text the queue shows, which is often cut off in the middle.
    /// </summary>
    public async Task<string> PreviewForAgentAsync(string preview)
    {
        if (Privacy is null || string.IsNullOrEmpty(preview)) return preview;
        // A preview cut at its length, with no sentence end, loses its last word and any number it
        // was cut into, and is marked as text the mail continues.
        var shown = preview.TrimEnd();
        // Only a preview of 190 characters or more that does not end like a sentence is taken as
        // cut off; shorter text is passed through whole.
        if (shown.Length >= 190 && !EndsASentence().IsMatch(shown))
        {
            // Cut back to the last space, and not past a number though: cut in the middle of a digit
            // group, what goes to the model is the beginning of a number, and it places none of it.
            var cut = shown.LastIndexOfAny([' ', '\t', '\n', '\r']);
            // For example, a 200-character preview ending "call me on 555 12" is cut back to
            // "…call me on 555". The trailing digits are then stripped, giving "…call me on …".
            // With no whitespace at all the preview becomes just " …".
            shown = PartOfANumber().Replace(cut > 0 ? shown[..cut] : "", "").TrimEnd() + " …";
        }
        return await ForAgentAsync(shown);
    }

    /// <summary>
    /// What Presidio's failure is said to be: one sentence, in the same words whether it is being
    /// local since boot or the one just now, so the two are recognised and not said twice.
    /// </summary>
    public static string PresidioReason(string message)
    {
        var m = message.Trim();
        // A message already in the canonical form is returned as it is, so a reason given twice
        // reads the same.
        if (PresidioSaid().IsMatch(m)) return m;
        var status = PresidioStatus().Match(m);
        // For example, "Presidio's analyzer at host answered 503 …" becomes "Presidio did not
        // answer (HTTP 503)".
        if (status.Success) return "Presidio did not answer (HTTP " + status.Groups[1].Value + ")";
        return m.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
            || m.Contains("timed out", StringComparison.OrdinalIgnoreCase) ? "Presidio did not answer (timed out)"
                                                                          : "Presidio did not answer";
    }

    [GeneratedRegex(@"^Presidio did not answer( \((HTTP \d{3}|timed out|no connection)\))?$")]
    private static partial Regex PresidioSaid();

    [GeneratedRegex(@"^Presidio's analyzer at \S* answered (\d{3})\b")]
    private static partial Regex PresidioStatus();

    [GeneratedRegex("[.!?:)\\]\"»>]$")]
    private static partial Regex EndsASentence();

    [GeneratedRegex(@"[+(]?\d[\d \t().\-/]*$")]
    private static partial Regex PartOfANumber();

    /// <summary>A person, for the model: the name <em>and</em> the mailbox, each given its own token.</summary>
    public async Task<(string Name, string Address)> PersonForAgentAsync(MailPerson p)
    {
        if (Privacy is null) return (p.Name, p.Address);
        // Your own mailbox is not a customer's name or address: it goes where it will be understood.
        if (IsMailbox(p)) return (MailboxName, p.Address);
        var learning = _learning;
        if (learning is not null) await learning;
        LearnPeople([p]);
        // A blank name, or one that only repeats the address, becomes "" rather than a token, so
        // the same address is not given two placeholders.
        var name = p.Name.Trim().Length == 0 || string.Equals(p.Name.Trim(), p.Address, StringComparison.OrdinalIgnoreCase)
            ? "" : await Privacy.AnonymizeNameAsync(p.Name);
        var address = await Privacy.AnonymizeAsync(p.Address);   // placed by shape as well as by detection
        if (address == p.Address && p.Address.Trim().Length > 0)
            address = Privacy.TokenFor("EMAIL", p.Address.Trim());  // never said in clear, whatever the detector made of this host
        return (name, address);
    }

    /// <summary>A value with its column: the column is a name's, a number's or a secret's, so say which.</summary>
    public async Task<string> ValueForAgentAsync(string value, string column, bool isText)
    {
        if (Privacy is null || value.Length == 0) return value;
        var kind = ColumnKind(column);
        var masked = isText ? await ForAgentAsync(value)
            : IdentifierDetector.NumberKind(value) is { } number ? Privacy.TokenFor(number, value) : value;
        // Left as it was, the column's name says what the value is, and the placeholder has to carry it.
        if (kind is not null && masked == value && value.Any(char.IsLetterOrDigit))
            masked = Privacy.TokenFor(kind, value);
        return masked;
    }

    /// <summary>What a column's name says its values are, for placing them even when the number's own shape says otherwise.</summary>
    public static string? ColumnKind(string column)
    {
        // Only the part after the last '[' is used. For example, "Customers[Phone Number]" gives
        // "Phone Number", which becomes the letters "phonenumber" and so PHONE.
        var i = column.LastIndexOf('[');
        var name = i >= 0 ? column[(i + 1)..].TrimEnd(']') : column;
        var letters = new string(name.ToLowerInvariant().Where(char.IsLetter).ToArray());
        foreach (var (kind, names) in ColumnKinds)
            if (names.Contains(letters)) return kind;
        // A name column holds the customer's name.
        return NameColumn().IsMatch(name.Trim()) ? "PERSON" : null;
    }

    private static readonly (string Kind, HashSet<string> Names)[] ColumnKinds =
    [
        ("PHONE", ["phone", "phonenumber", "telephone", "mobile", "mobilephone", "mobil", "mobilnummer", "mobiltelefon", "tlf", "telefon", "telefonnummer", "cell", "cellphone", "fax"]),
        ("NO_ID", ["fodselsnummer", "fødselsnummer", "fnr", "personnummer", "personnr", "nationalid", "nationalidentitynumber", "ssn", "socialsecuritynumber", "dnummer", "dnumber", "personalid", "personid"]),
        ("ACCOUNT", ["account", "accountnumber", "accountno", "bankaccount", "bankaccountnumber", "kontonummer", "kontonr", "konto", "bankkonto"]),
        ("CARD", ["card", "cardnumber", "cardno", "creditcard", "creditcardnumber", "kortnummer", "kortnr", "kort"]),
        ("EMAIL", ["email", "emailaddress", "mail", "epost", "epostadresse", "mailadresse"]),
        ("IBAN", ["iban"]),
    ];

    /// <summary>
    /// What an error is told to the model as: its message can quote the mail's own text.
    /// </summary>
    public async Task<Exception> ForAgentAsync(Exception ex)
    {
        // Reflection wraps the real error; its inner exception is what gets reported.
        var inner = ex is System.Reflection.TargetInvocationException ? ex.InnerException ?? ex : ex;
        // With masking on, the error is replaced by a new exception carrying only the masked
        // message; the type and stack are not passed to the model.
        return Privacy is null ? inner : new InvalidOperationException(await ForAgentAsync(inner.Message));
    }

    /// <summary>Logs in the same form the model is given the text.</summary>
    public async Task LogAsync(string title, string detail = "", bool error = false, bool byAgent = false,
        bool toAgent = true, bool ok = false)
        => _host.Log(await ForAgentAsync(title), await ForAgentAsync(detail), error, byAgent, toAgent, ok);

    /// <summary>
    /// A placeholder back into the name and number the user reads; a placeholder the agent has
    /// mangled is left as it is, and is not guessed at, because a guess is a private detail in
    /// somebody else's mail.
    /// </summary>
    public string? Restore(string? text) => Privacy?.Restore(text) ?? text;

    /// <summary>Your own mailboxes: the one open, and what the settings say your address is.</summary>
    private IEnumerable<string> OwnAddressesOf(IMailbox? mailbox) =>
        new[] { mailbox?.Address, Config.Account?.Address, Config.Account?.SharedMailbox, Config.Account?.User }
            .Where(a => a is { Length: > 0 } && a.Contains('@'))
            .Select(a => a!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase);

    private IEnumerable<string> OwnAddresses => OwnAddressesOf(Mailbox);

    /// <summary>Whether the person is one of your own mailboxes.</summary>
    public bool IsMailbox(MailPerson p) => p.Address.Trim().Length > 0
        && OwnAddresses.Contains(p.Address.Trim(), StringComparer.OrdinalIgnoreCase);

    private void LearnPeople(IEnumerable<MailPerson> people)
        => Privacy?.Names.AddPeople(people.Where(p => p.Name.Trim().Length > 0 && !IsMailbox(p)).Select(p => p.Name));

    /// <summary>Learns the model's customer's names: the detector only trusts their shape, and nearly
    /// every Norwegian name has one it does not.</summary>
    private Task? _learning;

    [GeneratedRegex(@"^(full ?name|name|navn|fullt navn|customer ?name|kundenavn|contact( ?name)?|kontakt(person)?|first ?name|fornavn|last ?name|etternavn|surname)$", RegexOptions.IgnoreCase)]
    private static partial Regex NameColumn();

    private async Task LearnNamesAsync()
    {
        // There are no names to learn without a project. A failure is logged and swallowed, so
        // awaiting _learning elsewhere never throws from here.
        if (!_host.HasProject || Privacy is null) return;
        try
        {
            foreach (var table in _host.Tables)
                foreach (var column in table.Columns.Where(c => NameColumn().IsMatch(c.Name)))
                {
                    var result = await _host.DaxAsync(
                        $"EVALUATE TOPN(20000, DISTINCT('{table.Name.Replace("'", "''")}'[{column.Name.Replace("]", "]]")}]))");
                    Privacy.Names.AddKnown(result.Rows.Select(row => row.Length > 0 ? QueryResult.Text(row[0]) : ""));
                }
        }
        catch (Exception ex) { _host.Log("Customer Service: the model's names were not read", ex.Message, error: true); }
    }

    public async ValueTask DisposeAsync()
    {
        if (Mailbox is not null) await Mailbox.DisposeAsync();
        Mailbox = null;
        // Current is cleared only if no newer session has taken its place, since each constructor
        // overwrites it.
        if (ReferenceEquals(Current, this)) Current = null;
    }

    private sealed record SavedDraft(string Text, string By);

    private sealed record SavedWork(Dictionary<string, SavedDraft> Drafts, Dictionary<string, string> Guidance);
}
