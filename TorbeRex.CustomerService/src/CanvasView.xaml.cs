using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using TorbeRex.CustomerService.Agent;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

/// <summary>
/// The operator's screen: the queue, the open message with its thread, the reply, the agent beside
/// it, and what was found. Everything it shows comes from the session; the session's events come on
/// other threads and are handed to the Dispatcher.
/// </summary>
public partial class CanvasView : UserControl
{
    private readonly IStudioHost _host;
    private readonly IPluginStorage _store;
    private readonly CsConfig _config;
    private readonly Action<bool> _setUp;
    private readonly CsSession _session;
    private CsAgent? _agent;
    private CancellationTokenSource? _asking;
    // Set while the boxes are filled from the session, so that filling them is not taken as an edit.
    private bool _loading;

    public CanvasView(IStudioHost host, IPluginStorage store, CsConfig config, Action<bool> setUp)
    {
        _host = host;
        _store = store;
        _config = config;
        _setUp = setUp;
        InitializeComponent();

        _session = new CsSession(host, store, config);
        QueueList.ItemsSource = _session.Queue;
        _session.QueueChanged += OnQueueChanged;
        _session.SelectionChanged += OnSelectionChanged;
        _session.DraftChanged += OnDraftChanged;
        _session.FindingAdded += OnFindingAdded;
        _session.RequestChanged += OnRequestChanged;
        _session.ListeningChanged += OnListeningChanged;
        _ = OpenAsync();
    }

    private string? SelectedId => _session.Selected?.Summary.Id;

    private async Task OpenAsync()
    {
        Status.Text = "Opening the mailbox…";
        try
        {
            await _session.OpenAsync(interactive: true);
            FocusBox.Visibility = _session.Mailbox!.HasFocused ? Visibility.Visible : Visibility.Collapsed;
            Status.Text = _session.Mailbox.Address;
        }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    /// <summary>Runs a session call from a control; its failure is said in the status line.</summary>
    private async Task Try(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { Status.Text = ex.Message; }
    }

    // ---- the session's events, on the Dispatcher --------------------------

    private void OnQueueChanged() => Dispatcher.BeginInvoke(() => QueueList.Items.Refresh());

    private void OnSelectionChanged() => Dispatcher.BeginInvoke(ShowMessage);

    private void OnDraftChanged(string id) => Dispatcher.BeginInvoke(() =>
    {
        QueueList.Items.Refresh();
        if (id == SelectedId) ShowDraft(id);
    });

    private void OnFindingAdded(string id) => Dispatcher.BeginInvoke(() =>
    {
        if (id == SelectedId) FindingList.ItemsSource = _session.FindingsOf(id);
    });

    private void OnRequestChanged(AgentRequest request) => Dispatcher.BeginInvoke(() =>
    {
        if (request.MessageId == SelectedId) ShowBanner(request.MessageId);
    });

    private void OnListeningChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (SelectedId is { } id) ShowBanner(id);
    });

    // ---- the queue -----------------------------------------------------

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Fires while the XAML loads, before the session is there.
        if (_session is null) return;
        _session.Filter = (string)((ComboBoxItem)FilterBox.SelectedItem).Tag;
        _session.Focus = (string)((ComboBoxItem)FocusBox.SelectedItem).Tag;
        await Try(_session.RefreshAsync);
    }

    private async void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _session.Search = SearchBox.Text.Trim().Length > 0 ? SearchBox.Text.Trim() : null;
        await Try(_session.RefreshAsync);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Try(_session.RefreshAsync);

    private void SetUp_Click(object sender, RoutedEventArgs e) => _setUp(false);

    private async void Queue_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QueueList.SelectedItem is MailSummary m && m.Id != SelectedId)
            await Try(() => _session.SelectAsync(m.Id));
    }

    // ---- the open message ------------------------------------------------

    private void ShowMessage()
    {
        if (_session.Selected is not { } message) return;
        var id = message.Summary.Id;
        MessagePane.Visibility = Visibility.Visible;
        Subject.Text = message.Summary.Subject;
        ThreadList.ItemsSource = _session.Thread;
        AttachmentList.ItemsSource = message.Attachments;
        _loading = true;
        GuidanceBox.Text = _session.GuidanceOf(id);
        _loading = false;
        ShowDraft(id);
        ShowBanner(id);
        FindingList.ItemsSource = _session.FindingsOf(id);
        AgentAnswer.Text = "";
        AgentDoing.Text = "";
    }

    private async void Attachment_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Selected is not { } message || ((Button)sender).DataContext is not MailAttachment file) return;
        var dialog = new SaveFileDialog { FileName = file.Name };
        if (dialog.ShowDialog() != true) return;
        await Try(async () =>
            await File.WriteAllBytesAsync(dialog.FileName, await _session.Mailbox!.AttachmentAsync(message.Summary.Id, file.Id)));
    }

    // ---- the reply -----------------------------------------------------

    private void ShowDraft(string id)
    {
        var draft = _session.DraftOf(id);
        _loading = true;
        ReplyBox.Text = draft.Text;
        _loading = false;
        DraftBy.Text = draft.Text.Length > 0 ? (draft.By == "agent" ? "Drafted by the agent" : "Written by you") : "";
        FileList.Text = string.Join(", ", draft.Files.Select(f => f.Name));
    }

    private void Reply_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || SelectedId is not { } id) return;
        _session.DraftOf(id).Text = ReplyBox.Text;
        _session.SaveWork();
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is not { } id) return;
        var dialog = new OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        foreach (var path in dialog.FileNames)
            _session.DraftOf(id).Files.Add(new OutgoingFile(Path.GetFileName(path), MimeKit.MimeTypes.GetMimeType(path), File.ReadAllBytes(path)));
        ShowDraft(id);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is not { } id) return;
        await Try(async () =>
        {
            await _session.SendAsync(id);
            // The conversation about a message ends with its reply.
            _agent?.Forget(id);
            Status.Text = "Sent.";
        });
    }

    private async void Done_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is { } id) await Try(() => _session.SetStateAsync(id, QueueState.Done));
    }

    private async void OpenAgain_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is { } id) await Try(() => _session.SetStateAsync(id, QueueState.Open));
    }

    // ---- the agent -----------------------------------------------------

    private void Guidance_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading || SelectedId is not { } id) return;
        _session.SetGuidance(id, GuidanceBox.Text);
        _session.SaveWork();
    }

    /// <summary>Your own agent: what the request is doing, and whether an agent is listening at all.</summary>
    private void ShowBanner(string id)
    {
        var request = _session.RequestOf(id);
        if (_config.Agent != "own" || request is null) { Banner.Visibility = Visibility.Collapsed; return; }
        Banner.Visibility = Visibility.Visible;
        BannerText.Text = request.State switch
        {
            "working" => "Your agent is working on it.",
            "drafted" => "Your agent drafted the reply.",
            _ => "Waiting for your agent to pick it up.",
        } + (_session.AgentListening ? "" : $" No agent is listening: start one with {_host.Agent.ClaudeCommand}");
    }

    private async void SendToAgent_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Selected is not { } message) return;
        var id = message.Summary.Id;
        if (_config.Agent == "own")
        {
            _session.SendToAgent(id, GuidanceBox.Text);
            return;
        }
        _agent ??= new CsAgent(_host, _session, _store.Secret(CsConfig.AnthropicSecret) ?? "", _config.Model);
        _asking = new CancellationTokenSource();
        CancelButton.Visibility = Visibility.Visible;
        AgentAnswer.Text = "";
        try
        {
            AgentAnswer.Text = await _agent.AskAsync(id, message.Summary.Subject, GuidanceBox.Text,
                doing => Dispatcher.BeginInvoke(() => AgentDoing.Text = doing), _asking.Token);
        }
        catch (OperationCanceledException) { AgentAnswer.Text = "Cancelled."; }
        catch (Exception ex) { AgentAnswer.Text = ex.Message; }
        finally
        {
            CancelButton.Visibility = Visibility.Collapsed;
            AgentDoing.Text = "";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _asking?.Cancel();

    /// <summary>The page lets go of the Canvas: the work is saved and the mailbox closed.</summary>
    public void Close()
    {
        _asking?.Cancel();
        _session.SaveWork();
        _session.QueueChanged -= OnQueueChanged;
        _session.SelectionChanged -= OnSelectionChanged;
        _session.DraftChanged -= OnDraftChanged;
        _session.FindingAdded -= OnFindingAdded;
        _session.RequestChanged -= OnRequestChanged;
        _session.ListeningChanged -= OnListeningChanged;
        _ = _session.DisposeAsync().AsTask();
    }
}

/// <summary>Marks a message of the queue that has a reply drafted.</summary>
public sealed class DraftMark : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string id && CsSession.Current?.HasDraft(id) == true ? "✎ Draft" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
