// A stand-in for the studio's query result (the studio's engine is not rebuilt here).
using System.Globalization;
using System.Text.Json;

namespace TorbeRex.Studio.Core.Engine;

public sealed record QueryColumn(string Name);

/// <summary>A query's answer: its columns, and its rows as JSON values.</summary>
public sealed record QueryResult(IReadOnlyList<QueryColumn> Columns, IReadOnlyList<JsonElement[]> Rows)
{
    /// <summary>A value as text: a string as it is, a number invariant, null as "".</summary>
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.TryGetInt64(out var n) ? n.ToString(CultureInfo.InvariantCulture)
                                                             : value.GetDouble().ToString(CultureInfo.InvariantCulture),
        JsonValueKind.True => "True",
        JsonValueKind.False => "False",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText(),
    };
}
