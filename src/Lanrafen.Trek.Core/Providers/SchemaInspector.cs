using System.Collections.Immutable;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Reads the schema of a database as a snapshot document, which <see cref="Parse"/> turns
/// into entries that can be compared before and after a change.
/// </summary>
/// <remarks>
/// The text <c>CaptureAsync</c> returns is an opaque format owned by the implementation.
/// <see cref="Parse"/> hands it back to the model as <see cref="SchemaEntry"/> values.
/// </remarks>
public interface ISchemaInspector
{
    /// <summary>The format version this provider's snapshots are written in.</summary>
    int FormatVersion => 1;

    /// <summary>
    /// The engine's snapshot, in its own serialized form: what <see cref="Parse"/> turns into
    /// <see cref="SchemaEntry"/>s.
    /// </summary>
    Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken);

    /// <summary>
    /// A snapshot document as entries.
    /// </summary>
    /// <remarks>
    /// The default treats every non-empty line of the document as one entry whose key and
    /// text are both the line.
    /// </remarks>
    IReadOnlyList<SchemaEntry> Parse(string dump) =>
        dump.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => new SchemaEntry(line, line))
            .ToList();
}

/// <summary>One entry of a schema snapshot.</summary>
/// <param name="Key">Identity of the entry.</param>
/// <param name="Text">What the object is.</param>
public sealed record SchemaEntry(string Key, string Text);

/// <summary>Options for writing a schema script.</summary>
public sealed record SchemaScriptOptions
{
    /// <summary>The schema that holds the deployment state.</summary>
    public required string StateSchema { get; init; }

    /// <summary>Objects kept out of the summary and the revert script.</summary>
    public IReadOnlyList<string> Exclude { get; init; } = [];

    /// <summary>Repeatable scripts that exist on this database.</summary>
    public IReadOnlyList<string> RepeatableScripts { get; init; } = [];
}

/// <summary>A generated schema change: the deploy and revert text, a summary of the
/// differences, warnings, and whether the change may lose data.</summary>
public sealed record SchemaScript(
    string Deploy, string Revert, IReadOnlyList<string> Summary, IReadOnlyList<string> Warnings, bool DataLoss)
{
    /// <summary>
    /// Empty means no deploy text and no warnings. The summary and revert script don't count, so a
    /// result that only carries warnings is still not empty.
    /// </summary>
    public bool IsEmpty => Deploy.Length == 0 && Warnings.Count == 0;
}
