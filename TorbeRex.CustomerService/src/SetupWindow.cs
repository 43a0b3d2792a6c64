/*
 * Runs a four-page setup wizard that collects the support role, the mailbox connection, the
 * drafting agent and the privacy mode, then saves them. The constructor fills the controls from an
 * existing CsConfig and from the host's privacy settings. ShowPage and Next_Click move between
 * pages, and Next_Click will not leave page 2 or 3 until its checks pass. TestMail_Click sets
 * _mailOk and _account only after a live connection check, and any change of provider or address
 * clears _mailOk again. Finish stores the API key, saves the config under "config", hands the
 * privacy mode to the host, and then sets Result and DialogResult.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorbeRex.CustomerService.Mail;
using TorbeRex.Studio.Sdk;

namespace TorbeRex.CustomerService;

/// <summary>
/// Four steps: who this is for, where the mail is, who drafts, and
/// what may leave the machine.
/// </summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Gives the window its agent endpoint details, privacy settings, owner window and log, and is
    /// passed on to MailConnect for Microsoft sign-in.
    /// </summary>
    private readonly IStudioHost _host;
    /// <summary>
    /// Holds the mail password and the Anthropic key as secrets, and receives the finished config
    /// through Save.
    /// </summary>
    private readonly IPluginStorage _store;
    /// <summary>
    /// True only after TestMail_Click's check has succeeded. Provider_Checked, Address_TextChanged
    /// and the start of every test set it back to false.
    /// </summary>
    private bool _mailOk;
    /// <summary>
    /// The account that passed the last test. Finish saves this object rather than reading the
    /// fields again, and Next_Click compares it with an account built fresh from the fields.
    /// </summary>
    private MailAccount? _account;

    /// <summary>What was chosen, or <c>null</c> if the operator backed out.</summary>
    public CsConfig? Result { get; private set; }

    /// <summary>
    /// Opens with the current settings, if any. Without a saved role,
    /// <paramref name="ownMail"/> picks the operator's own mailbox as the role.
    /// </summary>
    public SetupWindow(IStudioHost host, IPluginStorage store, CsConfig? current, bool ownMail)
    {
        _host = host;
        _store = store;
        InitializeComponent();
        // The "as" cast leaves Owner null when the host's main window is not a WPF Window.
        Owner = host.MainWindow as Window;

        Command.Text = host.Agent.ClaudeCommand;
        EndpointState.Text = host.Agent.Listening
            ? $"TorbeRex Studio is listening at {host.Agent.Url}."
            : "The agent endpoint is off: turn it on with the Agent button on the ribbon.";

        // restore what was chosen before
        var role = current?.Role is { Length: > 0 } r ? r : ownMail ? "own" : "service";
        (role switch
        {
            "powerbi" => RolePowerBi,
            "torberex" => RoleTorbeRex,
            "own" => RoleOwn,
            _ => (RadioButton)RoleService,
        }).IsChecked = true;

        // The provider radio is chosen by Kind first: a Microsoft account wins over any preset,
        // and an unknown preset falls to Other. Setting Address first may auto-pick a provider,
        // but the explicit choice that follows overrides it.
        if (current?.Account is { } a)
        {
            Address.Text = a.Address;
            (a.Kind == "microsoft" ? ProvMicrosoft : a.Preset switch
            {
                "gmail" => (RadioButton)ProvGmail,
                "icloud" => ProvICloud,
                "yahoo" => ProvYahoo,
                _ => ProvOther,
            }).IsChecked = true;
            // This runs after the role radio was checked, so it overrides the Shared value that
            // Role_Checked derived from the role.
            Shared.IsChecked = a.SharedMailbox is not null;
            (a.Authority == "consumers" ? Personal : Work).IsChecked = true;
            // The host and port fields are set after the provider radio on purpose. Checking Other
            // with an empty host makes Provider_Checked write 993 and 465, and these lines then
            // overwrite those defaults with the saved values.
            ImapHost.Text = a.ImapHost;
            ImapPort.Text = a.ImapPort.ToString();
            SmtpHost.Text = a.SmtpHost;
            SmtpPort.Text = a.SmtpPort.ToString();
            UserName.Text = a.User;
            // Selects the combo item whose text equals the saved security value, or the first item
            // when nothing matches.
            foreach (var (c, v) in new[] { (ImapSecurity, a.ImapSecurity), (SmtpSecurity, a.SmtpSecurity) })
                c.SelectedItem = c.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string)i.Content == v) ?? c.Items[0];
        }

        // If the saved agent is neither value, no radio is checked and page 3 will ask for a
        // choice.
        if (current?.Agent == "builtin") AgentBuiltIn.IsChecked = true;
        else if (current?.Agent == "own") AgentOwn.IsChecked = true;
        // If no item's Tag matches the saved or default model, the model selection is left as the
        // markup set it.
        foreach (ComboBoxItem i in Model.Items)
            if ((string)i.Tag! == (current?.Model ?? "claude-sonnet-5-5")) Model.SelectedItem = i;

        var privacy = host.Privacy;
        // Any unknown privacy mode falls back by role: "own" gets Off, and every other role gets
        // the identifiers option.
        PresidioUrl.Text = privacy.PresidioUrl ?? "";
        (privacy.Mode switch
        {
            "presidio" => PrivPresidio,
            "identifiers" => (RadioButton)PrivOwn,
            "off" => PrivOff,
            _ => role == "own" ? PrivOff : PrivOwn,
        }).IsChecked = true;
        // An enforced policy locks every privacy radio and the URL box, and Finish then skips its
        // Presidio URL check.
        if (privacy.Enforced)
        {
            PrivacyEnforced.Visibility = Visibility.Visible;
            PrivOff.IsEnabled = PrivOwn.IsEnabled = PrivPresidio.IsEnabled = false;
            PresidioUrl.IsEnabled = false;
        }

        // ShowPage also clears the footer note and disables Back on the first page.
        ShowPage(1);
    }

    private int _page = 1;
    /// <summary>
    /// Shows only page n. Steps up to n stay fully opaque and the current step is semibold; for n =
    /// 3, Step1 to Step3 have opacity 1 and Step4 has 0.6.
    /// </summary>
    private void ShowPage(int n)
    {
        _page = n;
        Page1.Visibility = n == 1 ? Visibility.Visible : Visibility.Collapsed;
        Page2.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
        Page3.Visibility = n == 3 ? Visibility.Visible : Visibility.Collapsed;
        Page4.Visibility = n == 4 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (t, i) in new[] { (Step1, 1), (Step2, 2), (Step3, 3), (Step4, 4) })
        {
            t.FontWeight = i == n ? FontWeights.SemiBold : FontWeights.Normal;
            t.Opacity = i <= n ? 1 : 0.6;
        }
        BackButton.IsEnabled = n > 1;
        NextButton.Content = n == 4 ? "Finish" : "Next";
        FooterNote.Text = "";
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 1) ShowPage(_page - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // A failing case shows a note and returns, and case 4 hands over to Finish. Page 1, and
        // pages 2 and 3 whose guards are false, match no case and fall through to ShowPage(_page +
        // 1).
        switch (_page)
        {
            // Nothing is saved for the mailbox unless a test succeeded on what the fields say now.
            // Reopening with saved settings also starts with _mailOk false, so the operator must test again.
            case 2 when !_mailOk || BuildAccount() != _account:
                FooterNote.Text = "Sign in and test the mailbox first.";
                return;
            case 3 when AgentBuiltIn.IsChecked != true && AgentOwn.IsChecked != true:
                FooterNote.Text = "Choose who drafts the replies.";
                return;
            // The built-in agent needs a key, either typed now or already stored under
            // CsConfig.AnthropicSecret.
            case 3 when AgentBuiltIn.IsChecked == true && ApiKey.Password.Trim().Length == 0
                                                       && _store.Secret(CsConfig.AnthropicSecret) is null:
                FooterNote.Text = "Give the Anthropic API key (or choose your own agent).";
                return;
            case 4:
                // Finish can still return without closing when the Presidio address is missing.
                Finish();
                return;
        }
        ShowPage(_page + 1);
    }

    // ---- page 1 -------------------------------------------------------

    private string Role => RolePowerBi.IsChecked == true ? "powerbi"
                         : RoleTorbeRex.IsChecked == true ? "torberex"
                         : RoleOwn.IsChecked == true ? "own" : "service";

    /// <summary>
    /// Runs for every role radio. The null check covers calls made before the Shared control
    /// exists.
    /// </summary>
    private void Role_Checked(object sender, RoutedEventArgs e)
    {
        // serving an organisation means serving a shared mailbox
        if (Shared != null) Shared.IsChecked = Role != "own";
    }

    // ---- page 2 -------------------------------------------------------

    private string Provider => ProvMicrosoft.IsChecked == true ? "microsoft"
                             : ProvGmail.IsChecked == true ? "gmail"
                             : ProvICloud.IsChecked == true ? "icloud"
                             : ProvYahoo.IsChecked == true ? "yahoo"
                             : ProvOther.IsChecked == true ? "other" : "";

    /// <summary>
    /// Shows the field group for the chosen provider and loads the preset's password hint. Any
    /// provider change invalidates an earlier test.
    /// </summary>
    private void Provider_Checked(object sender, RoutedEventArgs e)
    {
        var p = Provider;
        MicrosoftFields.Visibility = p == "microsoft" ? Visibility.Visible : Visibility.Collapsed;
        ImapFields.Visibility = p is "gmail" or "icloud" or "yahoo" or "other" ? Visibility.Visible : Visibility.Collapsed;
        ServerFields.Visibility = p == "other" ? Visibility.Visible : Visibility.Collapsed;
        if (p is "gmail" or "icloud" or "yahoo" or "other")
        {
            var preset = MailPresets.Get(p);
            PasswordLabel.Text = p == "other" ? "Password" : "App password";
            PasswordHint.Text = preset.PasswordHint;
            // Default ports are written for Other only while the IMAP host is still empty, so they
            // never overwrite hand-entered servers.
            if (p == "other" && ImapHost.Text.Length == 0) { ImapPort.Text = "993"; SmtpPort.Text = "465"; }
        }
        _mailOk = false;
        MailStatus.Text = "";
    }

    /// <summary>
    /// Every edit invalidates the test. The provider is guessed from the address only while none is
    /// chosen; once one is, typing never switches it. A Microsoft guess also selects a personal
    /// account.
    /// </summary>
    private void Address_TextChanged(object sender, TextChangedEventArgs e)
    {
        _mailOk = false;
        if (Provider.Length > 0) return;
        switch (MailPresets.ForAddress(Address.Text))
        {
            case "microsoft": ProvMicrosoft.IsChecked = true; Personal.IsChecked = true; break;
            case "gmail": ProvGmail.IsChecked = true; break;
            case "icloud": ProvICloud.IsChecked = true; break;
            case "yahoo": ProvYahoo.IsChecked = true; break;
        }
    }

    /// <summary>Builds the account from what the operator filled in.</summary>
    private MailAccount BuildAccount()
    {
        var address = Address.Text.Trim();
        if (!address.Contains('@')) throw new System.ArgumentException(
            "Give the mailbox's address (name@example.com).");
        var provider = Provider;
        if (provider.Length == 0) throw new System.ArgumentException("Choose where the mail is.");
        // For a Microsoft account, the shared mailbox is the same address, and Authority is
        // "consumers" or "organizations" depending on the Personal radio.
        if (provider == "microsoft")
            return new MailAccount
            {
                Kind = "microsoft",
                Address = address,
                SharedMailbox = Shared.IsChecked == true ? address : null,
                Authority = Personal.IsChecked == true ? "consumers" : "organizations",
            };
        // A named provider takes every server setting from its preset, so the server fields are
        // ignored.
        var preset = MailPresets.Get(provider);
        if (provider != "other")
            return new MailAccount
            {
                Kind = "imap",
                Address = address,
                Preset = provider,
                ImapHost = preset.ImapHost,
                ImapPort = preset.ImapPort,
                ImapSecurity = preset.ImapSecurity,
                SmtpHost = preset.SmtpHost,
                SmtpPort = preset.SmtpPort,
                SmtpSecurity = preset.SmtpSecurity,
                User = address,
            };
        // Other reads the server boxes. Port falls back when a box holds no number in 1–65535, so
        // "0" or "70000" gives 993 for IMAP, and an empty user name falls back to the address.
        return new MailAccount
        {
            Kind = "imap",
            Address = address,
            Preset = "other",
            ImapHost = ImapHost.Text.Trim(),
            ImapPort = Port(ImapPort, 993),
            ImapSecurity = (string)((ComboBoxItem)ImapSecurity.SelectedItem).Content!,
            SmtpHost = SmtpHost.Text.Trim(),
            SmtpPort = Port(SmtpPort, 465),
            SmtpSecurity = (string)((ComboBoxItem)SmtpSecurity.SelectedItem).Content!,
            User = UserName.Text.Trim().Length > 0 ? UserName.Text.Trim() : address,
        };
    }

    /// <summary>
    /// Colours the status text with the OkBrush or ErrorBrush resource.
    /// </summary>
    private void Status(TextBlock t, string text, bool ok)
    {
        t.Text = text;
        t.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "OkBrush" : "ErrorBrush");
    }

    /// <summary>
    /// Validates the fields, signs in, and runs CheckAsync. Only on success does it record _account
    /// and set _mailOk, which is what page 2's Next needs.
    /// </summary>
    private async void TestMail_Click(object sender, RoutedEventArgs e)
    {
        _mailOk = false;
        MailAccount account;
        try { account = BuildAccount(); }
        catch (System.ArgumentException ex) { Status(MailStatus, ex.Message, false); return; }
        // An IMAP test needs a password, either typed now or already stored under the account's
        // SecretKey.
        if (account.Kind == "imap" && Password.Password.Length == 0
                                   && _store.Secret(account.SecretKey) is null)
        {
            Status(MailStatus, "Give the password.", false);
            return;
        }
        // Disabling the button prevents overlapping tests, and the finally block always turns it
        // back on.
        TestMail.IsEnabled = false;
        MailStatus.Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush");
        MailStatus.Text = account.Kind == "microsoft" ? "Signing in with Microsoft…" : "Signing in…";
        try
        {
            if (account.Kind == "imap")
            {
                // A typed password takes precedence over the stored one.
                var pw = Password.Password.Length > 0 ? Password.Password : _store.Secret(account.SecretKey);
                await using var box = new ImapMailbox(account, pw!);
                await box.CheckAsync();
                // The password is stored only after CheckAsync succeeds, so a wrong password is
                // never saved.
                _store.SetSecret(account.SecretKey, pw!);
            }
            else
            {
                // Microsoft sign-in may show an interactive prompt. The box is treated as a
                // GraphMailbox for the check and is disposed whether or not the check succeeds.
                var box = await MailConnect.OpenAsync(_host, _store, account, interactive: true);
                try { await ((GraphMailbox)box).CheckAsync(); }
                finally { await box.DisposeAsync(); }
            }
            _account = account;
            _mailOk = true;
            Status(MailStatus, $"Connected: {account.Address} can be read and answered.", true);
        }
        catch (System.Exception ex)
        {
            // the reason, not a bare error
            Status(MailStatus, ex.Message, false);
        }
        finally { TestMail.IsEnabled = true; }
    }

    // ---- page 3 -------------------------------------------------------

    private void Agent_Checked(object sender, RoutedEventArgs e)
    {
        // Shows the fields for the chosen agent and highlights its card border with the accent
        // brush.
        BuiltInFields.Visibility = AgentBuiltIn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        OwnFields.Visibility = AgentOwn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BuiltInCard.BorderBrush = (System.Windows.Media.Brush)FindResource(
            AgentBuiltIn.IsChecked == true ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush");
        OwnCard.BorderBrush = (System.Windows.Media.Brush)FindResource(
            AgentOwn.IsChecked == true ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush");
    }

    /// <summary>
    /// Clicking either card checks its radio, which in turn runs Agent_Checked.
    /// </summary>
    private void BuiltInCard_Click(object sender, MouseButtonEventArgs e) => AgentBuiltIn.IsChecked = true;
    private void OwnCard_Click(object sender, MouseButtonEventArgs e) => AgentOwn.IsChecked = true;

    private void CopyCommand_Click(object sender, RoutedEventArgs e)
        => System.Windows.Clipboard.SetText(Command.Text);

    /// <summary>
    /// Lists one model with a 20-second timeout to test the key. A 401 answer reads as refused, and
    /// any other failure shows its numeric status. The key is not saved here.
    /// </summary>
    private async void TestKey_Click(object sender, RoutedEventArgs e)
    {
        var key = ApiKey.Password.Trim().Length > 0 ? ApiKey.Password.Trim() : _store.Secret(CsConfig.AnthropicSecret);
        if (key is null) { Status(KeyStatus, "Give the key.", false); return; }
        KeyStatus.Text = "Trying the key…";
        try
        {
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/v1/models?limit=1");
            req.Headers.Add("x-api-key", key);
            req.Headers.Add("anthropic-version", "2023-06-01");
            using var res = await http.SendAsync(req);
            if (res.IsSuccessStatusCode) Status(KeyStatus, "The key works.", true);
            else Status(KeyStatus, res.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "Anthropic refused the key."
                : $"Anthropic answered {(int)res.StatusCode}.", false);
        }
        catch (System.Exception ex) { Status(KeyStatus, "Anthropic could not be reached: " + ex.Message, false); }
    }

    // ---- page 4 -------------------------------------------------------

    private void Privacy_Checked(object sender, RoutedEventArgs e)
        => PresidioFields.Visibility = PrivPresidio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    private async void TestPresidio_Click(object sender, RoutedEventArgs e)
    {
        // The trailing slash is trimmed so that "/analyze" joins cleanly, and the "http" check
        // also accepts https addresses.
        var url = PresidioUrl.Text.Trim().TrimEnd('/');
        if (!url.StartsWith("http")) { Status(PresidioStatus, "Give its address (http://host:5002).", false); return; }
        PresidioStatus.Text = "Asking Presidio…";
        try
        {
            using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(15) };
            // Counts as working only when the answer is a success status and its body starts with
            // a JSON array. Otherwise up to 160 characters of the body are shown.
            using var res = await http.PostAsJsonAsync($"{url}/analyze",
                new { text = "My name is David Johnson and my phone is 212-555-5555", language = "en" });
            var body = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode && body.TrimStart().StartsWith('['))
                Status(PresidioStatus, "Presidio answers.", true);
            else Status(PresidioStatus, $"Presidio answered {(int)res.StatusCode}: {body[..System.Math.Min(body.Length, 160)]}", false);
        }
        catch (System.Exception ex) { Status(PresidioStatus, "Presidio could not be reached: " + ex.Message, false); }
    }

    // ---- finish -------------------------------------------------------

    private void Finish()
    {
        // A Presidio address is required here unless the host enforces its own privacy settings.
        if (PrivPresidio.IsChecked == true && !PresidioUrl.Text.Trim().StartsWith("http") && !_host.Privacy.Enforced)
        {
            FooterNote.Text = "Give Presidio's address, or choose another option.";
            return;
        }
        // Account is the object from the last successful test, not the current fields.
        var config = new CsConfig
        {
            Role = Role,
            Account = _account,
            Agent = AgentBuiltIn.IsChecked == true ? "builtin" : "own",
            Model = (string)((ComboBoxItem)Model.SelectedItem).Tag!,
        };
        // A key is stored only for the built-in agent and only when one was typed; otherwise any
        // key already stored stays.
        if (config.Agent == "builtin" && ApiKey.Password.Trim().Length > 0)
            _store.SetSecret(CsConfig.AnthropicSecret, ApiKey.Password.Trim());
        _store.Save("config", config);
        // The URL text and "en" are passed even when Presidio is not the chosen mode.
        _host.SetPrivacy(
            PrivPresidio.IsChecked == true ? "presidio" :
            PrivOwn.IsChecked == true ? "identifiers" : "off",
            PresidioUrl.Text, "en");
        _host.Log("Customer Service set up", $"{config.Account?.Address} · {(config.Agent == "builtin" ? "built-in agent" : "your own agent")}");
        // Typed secrets are cleared from the password boxes once they are stored.
        ApiKey.Clear();
        Password.Clear();
        Result = config;
        // Setting DialogResult closes the dialog, and Result is non-null only on this path.
        DialogResult = true;
    }

    /// <summary>A port number from a box, or <paramref name="fallback"/> if it holds none.</summary>
    internal static int Port(TextBox t, int fallback)
        => int.TryParse(t.Text, out var n) && n > 0 && n < 65536 ? n : fallback;
}
