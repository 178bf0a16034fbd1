using System.Globalization;
using System.Text.Json.Nodes;
using Lanrafen.Trek.Core;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Options the SQLite provider reads from <c>trek.yaml</c>'s <c>sqlite:</c> section: the oldest SQLite it may need to run on.
/// </summary>
/// <remarks>SQLite is embedded, so there is no server version to detect; trek decides which statements it may generate — a <c>DROP COLUMN</c> needs 3.35 — from this floor instead.</remarks>
public sealed record SqliteOptions
{
    /// <summary>The <c>trek.yaml</c> key the section is read from.</summary>
    public const string SectionName = "sqlite";

    /// <summary>The oldest version a value may name: SQLite 3.26 shipped in 2018.</summary>
    public static readonly Version Oldest = new(3, 26);

    /// <summary>The version <c>ALTER TABLE … DROP COLUMN</c> arrived in; an older target reports a column instead of dropping it.</summary>
    public static readonly Version DropColumn = new(3, 35);

    /// <summary>The defaults: every feature a supported SQLite release has.</summary>
    public static SqliteOptions Default { get; } = new();

    /// <summary>The oldest SQLite the migration may need to run on; <c>3.26</c> when not configured.</summary>
    public Version MinVersion { get; init; } = Oldest;

    /// <summary>Whether SQLite <paramref name="feature"/> may be used: the target is at least the version it arrived in.</summary>
    public bool Supports(Version feature) => MinVersion >= feature;

    /// <summary>Reads a <c>sqlite:</c> section, which is absent when the settings are all defaults.</summary>
    /// <exception cref="MigrationException">A key is unknown or a value will not read.</exception>
    public static SqliteOptions Parse(JsonObject? section)
    {
        // An absent section means every setting keeps its default, so nothing is checked.
        if (section is null)
            return Default;

        // Each key refines this copy through a with-expression, so the shared Default instance is
        // never changed.
        var options = Default;
        foreach (var (key, node) in section)
        {
            if (!string.Equals(key, "minVersion", StringComparison.OrdinalIgnoreCase))
                throw new MigrationException($"trek.yaml: unknown setting 'sqlite.{key}'. Known: minVersion.");

            var text = node is JsonValue v ? Convert.ToString(v.GetValue<object>(), CultureInfo.InvariantCulture)?.Trim() : null;
            // An unquoted number reaches here as a double, which has already lost trailing zeros,
            // so "3.30" would arrive as 3.3.
            if (node is JsonValue w && w.TryGetValue<double>(out _) && text is not null)
            {
                var parts = text.Split('.');
                // One digit after the dot is the ambiguous case: 3.3 could be 3.30 or 3.3, so the
                // user must quote it; 3.35 passes through.
                if (parts is [_, { Length: 1 }])
                    throw new MigrationException($"trek.yaml: write sqlite.minVersion in quotes (\"{text}0\" or \"{text}\"): unquoted, YAML reads 3.30 as 3.3.");
            }

            // A non-string value leaves text null, and TryParse fails on null, so objects and
            // arrays end up here.
            if (!Version.TryParse(text, out var value) || value.Major != 3)
                throw new MigrationException($"trek.yaml: sqlite.minVersion '{text}' is not a SQLite 3 version such as \"3.35\" (quote it so YAML keeps it as text).");
            if (value < Oldest)
                throw new MigrationException($"trek.yaml: sqlite.minVersion {text} is older than the oldest SQLite trek supports ({Oldest}).");

            // Build and revision are dropped, so "3.35.2" compares as 3.35 against feature floors
            // such as DropColumn.
            options = options with { MinVersion = new Version(value.Major, value.Minor) };
        }

        return options;
    }
}
