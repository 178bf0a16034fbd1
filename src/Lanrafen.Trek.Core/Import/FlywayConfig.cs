using System.Text;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Flyway's configuration: flyway.conf (Java properties), or flyway.toml (TOML with the same dotted
/// keys). The migrations themselves are plain .sql files, so the configuration is what carries the
/// connection and the directory.
/// </summary>
/// <remarks>
/// <para>
/// Keys follow Flyway's own casing (driverClassName, installedBy): lookups ignore it, as Flyway's
/// properties do. A TOML table's name prefixes its keys (flyway.environments.dev.url).
/// </para>
/// <para>
/// In flyway.toml, comments are cut, arrays (also over several lines) become comma-separated lists,
/// basic strings have their escape sequences expanded and literal strings (<c>'...'</c>) are taken as
/// they stand.
/// </para>
/// </remarks>
public sealed class FlywayConfig
{
    /// <summary>A configuration with no keys.</summary>
    public static FlywayConfig Empty { get; } = new();

    /// <summary>
    /// Case-insensitive keys, so driverClassName and driverclassname are the same entry; a later
    /// line with the same key replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A value by exact key; null when it is not there.</summary>
    public string? this[string key] => this.values.TryGetValue(key, out var value) ? value : null;

    /// <summary>The entries under <paramref name="prefix"/> (after it), e.g. ("environments.dev.").</summary>
    public IEnumerable<KeyValuePair<string, string>> WithPrefix(string prefix)
        => this.values.Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(kv => KeyValuePair.Create(kv.Key[prefix.Length..], kv.Value));

    /// <summary>
    /// An empty value counts as absent, so "url=" falls back just like a missing url.
    /// </summary>
    public string Get(string key, string fallback) => string.IsNullOrEmpty(this[key]) ? fallback : this[key]!;

    /// <summary>
    /// Any value other than "true", in any case, reads as false; only a missing key uses the
    /// fallback.
    /// </summary>
    public bool GetBool(string key, bool fallback)
        => this[key] is { } value ? string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase) : fallback;

    /// <summary>A comma-separated value, entries trimmed: a TOML array (flyway.toml) is stored that way.</summary>
    public IReadOnlyList<string> GetList(string key)
        => this[key] is not { } value ? [] : value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The environment names keys refer to (flyway.environments.<em>dev</em>.*), in ordinal order.</summary>
    public IReadOnlyList<string> EnvironmentNames
        => this.values.Keys.Where(k => k.StartsWith("environments.", StringComparison.OrdinalIgnoreCase))
            .Select(k => k.Split('.')[1]).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList();

    public static FlywayConfig Load(string path)
    {
        var text = File.ReadAllText(path, Encoding.UTF8);
        // Anything not ending in .toml is read as Java properties, flyway.conf included.
        return path.EndsWith(".toml", StringComparison.OrdinalIgnoreCase) ? ParseToml(text, path) : ParseConf(text);
    }

    /// <summary>Java properties: key=value, '#' and '!' comment lines, backslash continuations.</summary>
    public static FlywayConfig ParseConf(string text)
    {
        var config = new FlywayConfig();
        string? logical = null;
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // A continued line is joined after trimming, so indentation on the next line is
            // dropped, as in Java properties.
            var whole = logical == null ? line.Trim() : logical + line.Trim();
            logical = null;
            // Comment markers are only recognised at the start of the joined line, never after a
            // value.
            if (whole.Length == 0 || whole.StartsWith('#') || whole.StartsWith('!'))
            {
                continue;
            }

            if (whole.EndsWith('\\'))
            {
                // The trailing backslash is cut and the next line appended; a continuation on the
                // last line is lost.
                logical = whole[..^1];
                continue;
            }

            var separator = whole.IndexOf('=', StringComparison.Ordinal);
            // A line with no '=' or one starting with it is skipped silently.
            if (separator > 0)
            {
                config.values[whole[..separator].Trim()] = whole[(separator + 1)..].Trim();
            }
        }

        return config;
    }

    /// <summary>Flyway's TOML configuration: the same dotted keys, over a small subset of TOML.</summary>
    public static FlywayConfig ParseToml(string text, string source = "flyway.toml")
    {
        var config = new FlywayConfig();
        var section = string.Empty;
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripComment(lines[i]).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('['))
            {
                // a table, possibly dotted/quoted: [flyway.environments.dev]
                var table = line.Trim('[', ']').Trim();
                // Each dotted part is trimmed and unquoted, so [flyway."environments".dev] gives
                // the section flyway.environments.dev.
                section = string.Join('.', SplitKey(table));
                continue;
            }

            var equals = IndexOutsideQuotes(line, '=');
            // Unlike the properties form, a TOML line with no key is an error, reported with its
            // 1-based line number.
            if (equals <= 0)
            {
                throw new MigrationException($"{source} line {i + 1}: expected 'key = value'.");
            }

            var key = string.Join('.', SplitKey(line[..equals].Trim()));
            var value = line[(equals + 1)..].Trim();
            // an array that continues on the next lines, as TOML allows
            while (value.StartsWith('[') && !BalancedArray(value) && i + 1 < lines.Length)
            {
                value += " " + StripComment(lines[++i]).Trim();
            }

            // The table name prefixes the key: under [flyway] the key url is stored as flyway.url.
            config.values[section.Length == 0 ? key : section + "." + key] = ParseValue(value);
        }

        return config;
    }

    /// <summary>
    /// A TOML value as Flyway reads it: escapes in a basic string expand, and an array becomes the
    /// comma-separated list the rest of the codebase splits on.
    /// </summary>
    private static string ParseValue(string value)
    {
        if (value.StartsWith('['))
        {
            var items = new List<string>();
            var current = new StringBuilder();
            char? quote = null;
            // The outer brackets are cut; commas inside quotes do not end an item.
            foreach (var c in value.Trim()[1..^1])
            {
                if (quote == null && c is '"' or '\'')
                {
                    quote = c;
                }
                else if (quote == c)
                {
                    quote = null;
                }
                else if (quote == null && c == ',')
                {
                    items.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }

                current.Append(c);
            }

            items.Add(current.ToString().Trim());
            // Each item is parsed again, so quoted items lose their quotes and escapes expand;
            // empty items, such as after a trailing comma, are dropped.
            return string.Join(',', items.Where(s => s.Length > 0).Select(item => ParseValue(item)));
        }

        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            return Unescape(value[1..^1]);
        }

        // a literal string is taken as it stands, without escapes
        return value.Length >= 2 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1] : value;
    }

    private static string Unescape(string s)
    {
        var output = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A lone backslash at the end is kept as written.
            if (s[i] != '\\' || i + 1 == s.Length)
            {
                output.Append(s[i]);
                continue;
            }

            switch (s[++i])
            {
                case 'n': output.Append('\n'); break;
                case 't': output.Append('\t'); break;
                case 'r': output.Append('\r'); break;
                case 'u' when i + 4 < s.Length:
                    output.Append((char)int.Parse(s.AsSpan(i + 1, 4), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                // Any other escaped character is kept without its backslash, so \\ gives \ and \"
                // gives ".
                default: output.Append(s[i]); break;
            }
        }

        return output.ToString();
    }

    private static IEnumerable<string> SplitKey(string key) => key.Split('.').Select(p => p.Trim().Trim('"', '\''));

    /// <summary>Cuts the line at the first '#' outside a TOML string.</summary>
    private static string StripComment(string line)
    {
        var comment = IndexOutsideQuotes(line, '#');
        return comment >= 0 ? line[..comment] : line;
    }

    /// <summary>Position of <paramref name="target"/> outside '...' or "..." strings.</summary>
    private static int IndexOutsideQuotes(string line, char target)
    {
        char? quote = null;
        for (var index = 0; index < line.Length; index++)
        {
            var c = line[index];
            if (quote == null && (c == '"' || c == '\''))
            {
                quote = c;
            }
            else if (quote == c && (index == 0 || line[index - 1] != '\\'))
            {
                quote = null;
            }
            else if (quote == null && c == target)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>True when the value has as many ']' as '['.</summary>
    private static bool BalancedArray(string value) => value.Count(c => c == '[') == value.Count(c => c == ']');
}
