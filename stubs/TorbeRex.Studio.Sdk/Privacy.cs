// A stand-in for the studio's privacy engine (the studio is not rebuilt here): it does the real
// masking with its own detection, and with Presidio's analyzer where one is set.
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorbeRex.Studio.Core.Privacy;

/// <summary>Puts tokens such as &lt;PERSON_1&gt; for people's names, addresses and identifiers, the same
/// token for the same value every time, and puts the values back.</summary>
public sealed partial class Pseudonymizer(string? presidioUrl = null, string language = "en")
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly Dictionary<string, string> _tokenOf = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _valueOf = [];
    private readonly Dictionary<string, int> _count = [];
    private readonly HashSet<string> _kept = new(StringComparer.OrdinalIgnoreCase);
    private bool _presidioDown;

    /// <summary>Names to mask wherever they stand.</summary>
    public NameList Names { get; } = new();

    /// <summary>Presidio did not answer, with the reason; said once until it answers again.</summary>
    public event Action<string>? PresidioFailed;

    /// <summary>A value never to be masked.</summary>
    public void Keep(string value) { lock (_kept) _kept.Add(value.Trim()); }

    public string TokenFor(string kind, string value)
    {
        lock (_tokenOf)
        {
            var key = kind + "\n" + value.Trim();
            if (_tokenOf.TryGetValue(key, out var token)) return token;
            _count[kind] = _count.GetValueOrDefault(kind) + 1;
            token = $"<{kind}_{_count[kind]}>";
            _tokenOf[key] = token;
            _valueOf[token] = value.Trim();
            return token;
        }
    }

    /// <summary>The values back for the tokens made here; any other text stays as it is.</summary>
    public string? Restore(string? text) => text is null ? null : Token().Replace(text, m =>
    {
        lock (_tokenOf) return _valueOf.TryGetValue(m.Value, out var v) ? v : m.Value;
    });

    /// <summary>A person's name, learnt and given its token.</summary>
    public Task<string> AnonymizeNameAsync(string name)
    {
        Names.AddPeople([name]);
        return Task.FromResult(Kept(name) ? name : TokenFor("PERSON", name));
    }

    public async Task<string> AnonymizeAsync(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (presidioUrl is { Length: > 0 }) text = await PresidioAsync(text);
        text = Email().Replace(text, m => Kept(m.Value) ? m.Value : TokenFor("EMAIL", m.Value));
        text = Iban().Replace(text, m => IdentifierDetector.IsIban(m.Value) ? TokenFor("IBAN", m.Value) : m.Value);
        text = Number().Replace(text, m =>
            IdentifierDetector.NumberKind(m.Value) is { } kind && !Kept(m.Value) ? TokenFor(kind, m.Value) : m.Value);
        if (Names.Pattern() is { } names)
            text = names.Replace(text, m => Kept(m.Value) ? m.Value : TokenFor("PERSON", m.Value));
        return text;
    }

    /// <summary>Masks what Presidio's analyzer finds; when it fails, says why and leaves the rest to
    /// this engine's own detection.</summary>
    private async Task<string> PresidioAsync(string text)
    {
        List<PresidioHit>? hits;
        try
        {
            using var r = await Http.PostAsJsonAsync(presidioUrl!.TrimEnd('/') + "/analyze", new { text, language });
            if (!r.IsSuccessStatusCode)
                throw new HttpRequestException($"Presidio's analyzer at {presidioUrl} answered {(int)r.StatusCode} {r.ReasonPhrase}");
            hits = await r.Content.ReadFromJsonAsync<List<PresidioHit>>();
            _presidioDown = false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            if (!_presidioDown) PresidioFailed?.Invoke(ex is TaskCanceledException ? "Presidio timed out" : ex.Message);
            _presidioDown = true;
            return text;
        }
        // From the end, so the earlier offsets stay right.
        foreach (var hit in (hits ?? []).Where(h => h.start >= 0 && h.end <= text.Length && h.start < h.end).OrderByDescending(h => h.start))
        {
            var value = text[hit.start..hit.end];
            if (Kept(value) || Token().IsMatch(value)) continue;
            var kind = hit.entity_type switch
            {
                "EMAIL_ADDRESS" => "EMAIL", "PHONE_NUMBER" => "PHONE", "IBAN_CODE" => "IBAN",
                "CREDIT_CARD" => "CARD", var other => other,
            };
            if (kind == "PERSON") Names.AddPeople([value]);
            text = text[..hit.start] + TokenFor(kind, value) + text[hit.end..];
        }
        return text;
    }

    private bool Kept(string value) { lock (_kept) return _kept.Contains(value.Trim()); }

    private sealed record PresidioHit(string entity_type, int start, int end, double score);

    [GeneratedRegex(@"<[A-Z_]+_\d+>")]
    private static partial Regex Token();

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*")]
    private static partial Regex Email();

    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}\b")]
    private static partial Regex Iban();

    [GeneratedRegex(@"(?<![\w,.])\+?\(?\d[\d \-.()/]{5,}\d(?![\w,]|\.\d)")]
    private static partial Regex Number();
}

/// <summary>The names learnt: people seen in mail, and the model's customers.</summary>
public sealed class NameList
{
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    private Regex? _pattern;

    public void AddPeople(IEnumerable<string> names) => Add(names);

    public void AddKnown(IEnumerable<string> names) => Add(names);

    /// <summary>A full name, and each part of it long enough to be a name on its own.</summary>
    private void Add(IEnumerable<string> names)
    {
        lock (_names)
            foreach (var name in names.Select(n => n.Trim()).Where(n => n.Length > 1))
            {
                if (!_names.Add(name)) continue;
                foreach (var part in name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length > 2 && char.IsUpper(p[0])))
                    _names.Add(part);
                _pattern = null;
            }
    }

    /// <summary>Every name as a whole word, the longest first; null while there is none.</summary>
    internal Regex? Pattern()
    {
        lock (_names)
            return _names.Count == 0 ? null : _pattern ??= new Regex(
                @"(?<![\w<])(" + string.Join("|", _names.OrderByDescending(n => n.Length).Select(Regex.Escape)) + @")(?![\w>])",
                RegexOptions.IgnoreCase);
    }
}

/// <summary>Tells identifiers by their shape: phone numbers, national ids, accounts, cards and IBANs;
/// not amounts or dates.</summary>
public static partial class IdentifierDetector
{
    /// <summary>PHONE, NO_ID, ACCOUNT or CARD, or null for anything else.</summary>
    public static string? NumberKind(string value)
    {
        var v = value.Trim();
        if (v.Length == 0 || DateShape().IsMatch(v) || !NumberShape().IsMatch(v)) return null;
        var digits = new string(v.Where(char.IsDigit).ToArray());
        if (AccountShape().IsMatch(v)) return "ACCOUNT";
        if (digits.Length == 11) return IsNationalId(digits) ? "NO_ID" : "ACCOUNT";
        if (digits.Length is >= 13 and <= 19 && Luhn(digits)) return "CARD";
        if (v.StartsWith('+') && digits.Length is >= 8 and <= 15) return "PHONE";
        // Ten digits as in the US; eight as in Norway, whose numbers start neither 0, 1 nor 8.
        return digits.Length == 10 || digits.Length == 8 && digits[0] is not ('0' or '1' or '8') ? "PHONE" : null;
    }

    /// <summary>An IBAN whose check digits hold (ISO 13616, mod 97).</summary>
    public static bool IsIban(string value)
    {
        var v = value.Replace(" ", "").ToUpperInvariant();
        if (v.Length is < 15 or > 34) return false;
        var remainder = 0;
        foreach (var c in v[4..] + v[..4])
        {
            var n = char.IsDigit(c) ? c - '0' : char.IsAsciiLetterUpper(c) ? c - 'A' + 10 : -1;
            if (n < 0) return false;
            remainder = (n > 9 ? remainder * 100 + n : remainder * 10 + n) % 97;
        }
        return remainder == 1;
    }

    /// <summary>A Norwegian birth or D number: a date, and its two check digits.</summary>
    private static bool IsNationalId(string d)
    {
        int[] w1 = [3, 7, 6, 1, 8, 9, 4, 5, 2], w2 = [5, 4, 3, 2, 7, 6, 5, 4, 3, 2];
        int Check(int[] w) { var s = 11 - w.Select((x, i) => x * (d[i] - '0')).Sum() % 11; return s == 11 ? 0 : s; }
        var day = int.Parse(d[..2]) % 40;
        var month = int.Parse(d[2..4]);
        return day is >= 1 and <= 31 && month is >= 1 and <= 12
            && Check(w1) == d[9] - '0' && Check(w2) == d[10] - '0';
    }

    private static bool Luhn(string d)
    {
        var sum = 0;
        for (var i = 0; i < d.Length; i++)
        {
            var n = d[d.Length - 1 - i] - '0';
            if (i % 2 == 1) n = n * 2 > 9 ? n * 2 - 9 : n * 2;
            sum += n;
        }
        return sum % 10 == 0;
    }

    [GeneratedRegex(@"^\+?\(?\d[\d \-.()/]*\d$")]
    private static partial Regex NumberShape();

    [GeneratedRegex(@"^\d{4}\.\d{2}\.\d{5}$")]
    private static partial Regex AccountShape();

    [GeneratedRegex(@"^(\d{4}[-./]\d{1,2}[-./]\d{1,2}|\d{1,2}[-./]\d{1,2}[-./]\d{2,4})$")]
    private static partial Regex DateShape();
}
