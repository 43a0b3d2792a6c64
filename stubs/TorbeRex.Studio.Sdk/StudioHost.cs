// A stand-in for the studio (TorbeRex Studio is the host program and is not rebuilt here): its
// services over one data folder, a plain Microsoft sign-in, and a small DAX engine over model.json.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Privacy;

namespace TorbeRex.Studio.Sdk;

/// <summary>The studio's services over a data folder: a plug-in's settings under &lt;id&gt;/, privacy.json,
/// the kept sign-ins, and the project's model in model.json.</summary>
public sealed partial class StudioHost(string folder) : IStudioHost
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly object _ui = new();

    public string Folder { get; } = Directory.CreateDirectory(folder).FullName;

    public AgentEndpoint Agent { get; } = new();

    public object? MainWindow => null;

    public IPluginStorage Storage(string pluginId) => new FolderStorage(Path.Combine(Folder, pluginId));

    public PrivacySettings Privacy => Read<PrivacySettings>(Path.Combine(Folder, "privacy.json")) ?? new();

    public void SetPrivacy(string mode, string? presidioUrl, string language) =>
        Write(Path.Combine(Folder, "privacy.json"), Privacy with { Mode = mode, PresidioUrl = presidioUrl, Language = language });

    public Pseudonymizer NewPseudonymizer()
    {
        var p = Privacy;
        return new Pseudonymizer(p.Mode == "presidio" ? p.PresidioUrl : null, p.Language);
    }

    public void Log(string title, string detail = "", bool error = false, bool byAgent = false,
        bool toAgent = true, bool ok = false) =>
        Console.WriteLine($"[{(error ? "error" : ok ? "ok" : "log")}{(byAgent ? ", agent" : "")}] {title}{(detail.Length > 0 ? ": " + detail : "")}");

    /// <summary>Runs the work at once, one piece at a time, as the studio's UI thread would.</summary>
    public Task InvokeAsync(Action work)
    {
        lock (_ui) work();
        return Task.CompletedTask;
    }

    public void Post(Action work) { lock (_ui) work(); }

    /// <summary>A plain sign-in stand-in: an interactive call signs the account in and keeps a token
    /// for it; a silent one gives the kept token, or null before any sign-in.</summary>
    public Task<string?> MicrosoftTokenAsync(string[] scopes, bool interactive, string? authority = null,
        string? loginHint = null, CancellationToken ct = default)
    {
        var path = Path.Combine(Folder, "microsoft-sign-in.json");
        var tokens = Read<Dictionary<string, string>>(path) ?? [];
        var account = $"{authority}/{loginHint}";
        if (interactive && !tokens.ContainsKey(account))
        {
            tokens[account] = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            Write(path, tokens);
        }
        return Task.FromResult(tokens.GetValueOrDefault(account));
    }

    // ---- the project's model -----------------------------------------------

    private Model? ModelFile => Read<Model>(Path.Combine(Folder, "model.json"));

    public bool HasProject => ModelFile is not null;

    public string? ProjectName => ModelFile?.Name;

    public IReadOnlyList<ModelTable> Tables =>
        ModelFile?.Tables.Select(t => new ModelTable(t.Name, t.Columns.Select(c => new ModelColumn(c)).ToList())).ToList() ?? [];

    /// <summary>The DAX forms the plug-in and an agent need: a table, FILTER on equalities joined by
    /// &amp;&amp;, DISTINCT of a column and TOPN of that; a plain error for any other form.</summary>
    public Task<QueryResult> DaxAsync(string dax, CancellationToken ct = default)
    {
        var model = ModelFile ?? throw new InvalidOperationException("No project is open.");
        var q = dax.Trim();
        if (Evaluate().Match(q) is not { Success: true } e)
            throw new InvalidOperationException("The query must start with EVALUATE.");
        q = e.Groups[1].Value.Trim();
        int? top = null;
        if (TopN().Match(q) is { Success: true } t) { top = int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture); q = t.Groups[2].Value.Trim(); }
        if (Distinct().Match(q) is { Success: true } d)
        {
            var (table, column) = ColumnOf(model, d.Groups[1].Value);
            var i = table.Columns.IndexOf(column);
            // Values count as the same only when their raw JSON matches, so "a" and "A", or 1 and
            // 1.0, come back as separate values. DAX compares text without regard to case, so its
            // DISTINCT gives one value for "a" and "A".
            var values = table.Rows.Select(r => r[i]).DistinctBy(v => v.GetRawText()).Take(top ?? int.MaxValue);
            return Task.FromResult(Result([$"{table.Name}[{column}]"], values.Select(v => new[] { v })));
        }
        if (top is not null) throw Unknown(dax);
        if (Filter().Match(q) is { Success: true } f)
        {
            var table = TableOf(model, f.Groups[1].Value);
            var rows = table.Rows.AsEnumerable();
            foreach (var condition in f.Groups[2].Value.Split("&&"))
            {
                var c = Condition().Match(condition.Trim());
                if (!c.Success) throw Unknown(dax);
                var (of, column) = ColumnOf(model, c.Groups[1].Value);
                if (of != table) throw Unknown(dax);
                var i = table.Columns.IndexOf(column);
                var wanted = c.Groups[2].Success ? c.Groups[2].Value.Replace("\"\"", "\"") : c.Groups[3].Value;
                // Each cell is compared as its text, so a number literal must match a number's
                // written form. In DAX, 1 = 1.0 is true. Here a cell of 1 gives "1" while the
                // literal 1.0 stays "1.0", so that row is dropped.
                rows = rows.Where(r => string.Equals(QueryResult.Text(r[i]), wanted, StringComparison.OrdinalIgnoreCase));
            }
            return Task.FromResult(Result(table.Columns.Select(c => $"{table.Name}[{c}]"), rows));
        }
        if (TableRef().IsMatch(q))
        {
            var table = TableOf(model, q);
            return Task.FromResult(Result(table.Columns.Select(c => $"{table.Name}[{c}]"), table.Rows));
        }
        throw Unknown(dax);
    }

    private static QueryResult Result(IEnumerable<string> columns, IEnumerable<JsonElement[]> rows) =>
        new(columns.Select(c => new QueryColumn(c)).ToList(), rows.ToList());

    private static InvalidOperationException Unknown(string dax) =>
        new($"The stand-in's DAX engine answers EVALUATE 'T', FILTER('T', 'T'[C] = \"v\" && …), DISTINCT('T'[C]) and TOPN(n, DISTINCT('T'[C])); not: {dax}");

    private static ModelTableData TableOf(Model model, string reference)
    {
        var name = reference.Trim();
        name = name.StartsWith('\'') ? name[1..^1].Replace("''", "'") : name;
        return model.Tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"The model has no table '{name}'.");
    }

    private static (ModelTableData Table, string Column) ColumnOf(Model model, string reference)
    {
        var c = ColumnRef().Match(reference.Trim());
        if (!c.Success) throw new InvalidOperationException($"'{reference}' is not a column such as 'Table'[Column].");
        var table = TableOf(model, c.Groups[1].Value);
        var name = c.Groups[2].Value.Replace("]]", "]");
        return (table, table.Columns.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase))
                       ?? throw new InvalidOperationException($"The table '{table.Name}' has no column [{name}]."));
    }

    private const string Table = @"(?:'(?:[^']|'')+'|[A-Za-z_][\w]*)";
    private const string Column = Table + @"\[(?:[^\]]|\]\])+\]";

    [GeneratedRegex(@"^EVALUATE\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Evaluate();

    [GeneratedRegex(@"^TOPN\s*\(\s*(\d+)\s*,\s*(.+)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TopN();

    [GeneratedRegex(@"^DISTINCT\s*\(\s*(" + Column + @")\s*\)$", RegexOptions.IgnoreCase)]
    private static partial Regex Distinct();

    [GeneratedRegex(@"^FILTER\s*\(\s*(" + Table + @")\s*,(.+)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Filter();

    [GeneratedRegex(@"^(" + Column + @")\s*=\s*(?:""((?:[^""]|"""")*)""|(-?\d+(?:\.\d+)?))$")]
    private static partial Regex Condition();

    [GeneratedRegex(@"^(" + Table + @")\[((?:[^\]]|\]\])+)\]$")]
    private static partial Regex ColumnRef();

    [GeneratedRegex(@"^" + Table + @"$")]
    private static partial Regex TableRef();

    private sealed record Model(string Name, List<ModelTableData> Tables);

    private sealed record ModelTableData(string Name, List<string> Columns, List<JsonElement[]> Rows);

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal static T? Read<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Web) : null; }
        catch (JsonException) { return null; }
    }

    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Indented));
    }

    /// <summary>A plug-in's folder: &lt;key&gt;.json for its settings, and its secrets in secrets.json beside
    /// them (the studio's protected store is not rebuilt).</summary>
    private sealed class FolderStorage(string folder) : IPluginStorage
    {
        private static readonly object SecretsLock = new();
        private string Secrets => Path.Combine(folder, "secrets.json");

        public T Load<T>(string key) where T : new()
        {
            var path = Path.Combine(folder, key + ".json");
            try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Web) ?? new T() : new T(); }
            catch (JsonException) { return new T(); }
        }

        public void Save<T>(string key, T value) => Write(Path.Combine(folder, key + ".json"), value);

        public string? Secret(string key)
        {
            lock (SecretsLock) return Read<Dictionary<string, string>>(Secrets)?.GetValueOrDefault(key);
        }

        public void SetSecret(string key, string? value)
        {
            lock (SecretsLock)
            {
                var secrets = Read<Dictionary<string, string>>(Secrets) ?? [];
                if (value is null) secrets.Remove(key); else secrets[key] = value;
                Write(Secrets, secrets);
            }
        }
    }
}
