// A stand-in for the studio's SDK (TorbeRex Studio is the host program and is not rebuilt here):
// only the types and members that the plug-in calls.
using TorbeRex.Studio.Core.Engine;
using TorbeRex.Studio.Core.Privacy;

namespace TorbeRex.Studio.Sdk;

/// <summary>What the studio loads: its pages, and the tools it serves to an agent.</summary>
public interface IStudioPlugin
{
    void Initialize(IStudioHost host);
    IReadOnlyList<PluginView> Views { get; }
    IReadOnlyList<Type> AgentTools { get; }
    string? AgentInstructions { get; }
    void Shutdown();
}

/// <summary>A page of the plug-in; the SDK has no WPF, so the page is made as an object.</summary>
public sealed record PluginView(string Id, string Title, string Icon, string Description,
    Func<object> Create, bool NeedsProject);

/// <summary>The studio's services to a plug-in.</summary>
public interface IStudioHost
{
    IPluginStorage Storage(string pluginId);
    AgentEndpoint Agent { get; }
    PrivacySettings Privacy { get; }
    void SetPrivacy(string mode, string? presidioUrl, string language);
    Pseudonymizer NewPseudonymizer();
    /// <summary>A line in the studio's log; toAgent says whether the agent is told of it.</summary>
    void Log(string title, string detail = "", bool error = false, bool byAgent = false,
        bool toAgent = true, bool ok = false);
    Task InvokeAsync(Action work);
    void Post(Action work);
    Task<string?> MicrosoftTokenAsync(string[] scopes, bool interactive, string? authority = null,
        string? loginHint = null, CancellationToken ct = default);
    bool HasProject { get; }
    string? ProjectName { get; }
    IReadOnlyList<ModelTable> Tables { get; }
    Task<QueryResult> DaxAsync(string dax, CancellationToken ct = default);
    object? MainWindow { get; }
}

/// <summary>A plug-in's own settings and secrets.</summary>
public interface IPluginStorage
{
    /// <summary>What was saved under the key, or a new T when nothing is.</summary>
    T Load<T>(string key) where T : new();
    void Save<T>(string key, T value);
    string? Secret(string key);
    /// <summary>Null removes the secret.</summary>
    void SetSecret(string key, string? value);
}

/// <summary>The studio's MCP address for an agent, and the command that connects Claude Code to it.</summary>
public sealed class AgentEndpoint
{
    public string Url { get; set; } = "http://127.0.0.1:5151/mcp";
    public bool Listening { get; set; }
    public string ClaudeCommand => $"claude mcp add --transport http torberex {Url}";
}

/// <summary>What may leave the machine: off, identifiers, or presidio.</summary>
public sealed record PrivacySettings
{
    public string Mode { get; init; } = "off";
    public string? PresidioUrl { get; init; }
    public string Language { get; init; } = "en";
    public bool Enforced { get; init; }
    public bool On => Mode is "identifiers" or "presidio";
}

public sealed record ModelColumn(string Name);

public sealed record ModelTable(string Name, IReadOnlyList<ModelColumn> Columns);
