namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Per-statement parse output for a single file's contents.
/// </summary>
public sealed record SqlStatementInfo
{
    /// <summary>What kind of object this statement creates (or, for indexes / column defaults,
    /// what kind it applies to).</summary>
    public required SqlObjectKind Kind { get; init; }

    /// <summary>
    /// The name the statement creates / modifies. <c>null</c> when no name was spelled in source.
    /// </summary>
    public SqlObjectName? Target { get; init; }

    /// <summary>
    /// Name of the child object (such as an index or column) the statement applies to, if any.
    /// </summary>
    public string? ChildName { get; init; }

    /// <summary>
    /// Offset in the original source file where this statement begins. Always set.
    /// </summary>
    public required int Offset { get; init; }

    /// <summary>Length of the statement in the source file.</summary>
    public required int Length { get; init; }

    /// <summary>
    /// Batch number of the statement, as split by <c>GO</c> separators.
    /// </summary>
    public required int Batch { get; init; }

    /// <summary>
    /// Identifiers this statement references. Multiple references may point at the same
    /// target.
    /// </summary>
    public IReadOnlyList<SqlReference> References { get; init; } = [];

    /// <summary>
    /// Edit turning the <c>CREATE</c> form of the statement into its create-or-alter form.
    /// <c>null</c> when no such edit applies.
    /// </summary>
    public SqlTextEdit? CreateOrAlter { get; init; }

    /// <summary>True when the parsed CREATE carried <c>WITH SCHEMABINDING</c>.</summary>
    public bool SchemaBound { get; init; }

    /// <summary>
    /// True when the statement is deferred.
    /// </summary>
    public bool Deferred { get; init; }

    /// <summary>
    /// Generated revert-script body for this statement; <c>null</c> when none was generated.
    /// </summary>
    public string? Revert { get; init; }

    /// <summary>
    /// Inline foreign keys parsed out of a <c>CREATE TABLE</c> body. Empty by default.
    /// </summary>
    public IReadOnlyList<SqlForeignKey> ForeignKeys { get; init; } = [];
}
