using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.Sqlite.Scripting;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Fingerprints the target database's schema for <c>trek verify</c>: the provider's own model, captured the same
/// way a conversion snapshots a source, which SQLite's shared state schema is — state and target are one file.
/// </summary>
public sealed class SqliteSchemaInspector : ISchemaInspector
{
    /// <summary>Captures the database's model as its canonical dump.</summary>
    public async Task<string> CaptureAsync(IDatabaseSession session, string? stateSchema, CancellationToken cancellationToken) =>
        (await SqliteModel.ReadAsync(session, stateSchema: stateSchema, excluded: static _ => false, cancellationToken).ConfigureAwait(false)).Dump();

    /// <summary>Splits the canonical dump back into objects and columns; lines read as the object that is open above them.</summary>
    public IReadOnlyList<SchemaEntry> Parse(string dump)
    {
        var entries = new List<SchemaEntry>();
        var lines = new List<string>();
        foreach (var line in dump.Split('\n'))
        {
            var bar = line.IndexOf('|', StringComparison.Ordinal);
            // A line starts a new entry only when the text before its first bar is a known kind;
            // other lines, including ones with bars, continue the open entry.
            if (bar > 0 && Kinds.Contains(line[..bar]) && lines.Count > 0)
            {
                entries.Add(Entry(lines));
                lines.Clear();
            }
            lines.Add(line);
        }

        // A dump that is empty, or ends in a trailing newline, leaves one empty line, which would
        // otherwise become a spurious entry.
        if (lines.Count > 0 && !(lines.Count == 1 && lines[0].Length == 0))
            entries.Add(Entry(lines));
        return entries;
    }

    /// <summary>
    /// Ordinal, so "Table" does not start an entry; "virtual table" needs the whole prefix, which
    /// is why the text before the bar is matched rather than the first word.
    /// </summary>
    private static readonly HashSet<string> Kinds =
        new(StringComparer.Ordinal) { "table", "virtual table", "column", "constraint", "index", "view", "trigger" };

    /// The description is the object a row belongs to — its table on an index, trigger or column — and the lines hash it.
    internal static SchemaEntry Entry(List<string> lines)
    {
        // The signature covers every line of the object, so a change to any column or clause
        // alters the entry.
        var signature = string.Join('\n', lines);
        var fields = lines[0].Split('|');
        var description = fields[0] switch
        {
            "column" => "column " + At(1) + "." + At(3),
            "index" or "trigger" => $"{fields[0]} {At(1)}.{At(2)}",
            "constraint" => "constraint " + At(1) + " " + string.Join('|', fields.Skip(2)),
            _ => fields[0] + " " + At(1),
        };
        return new SchemaEntry(description, signature);

        // Missing fields read as empty, so a short first line still yields a description instead
        // of throwing.
        string At(int i) => i < fields.Length ? fields[i] : string.Empty;
    }
}
