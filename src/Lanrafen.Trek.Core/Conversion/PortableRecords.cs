/*
 * Immutable records describe a table's columns, keys, foreign keys, checks and indexes as data,
 * with expressions kept as strings. Init-only extras default to null or false when unset.
 */
using System.Collections.Generic;

namespace Lanrafen.Trek.Core.Conversion;

public sealed record PortableColumn(string Name, string Type, bool Nullable)
{
    public string? Default { get; init; }
    public PortableIdentity? Identity { get; init; }
    public string? Computed { get; init; }
    public bool ComputedStored { get; init; }
    public string? Collation { get; init; }
    public string? Comment { get; init; }
}

/// <summary>
/// Record equality compares the Columns list by reference, so two keys with equal column names are
/// unequal unless they share one list instance.
/// </summary>
public sealed record PortableKey(string? Name, IReadOnlyList<string> Columns);

public sealed record PortableForeignKey(
    string? Name,
    IReadOnlyList<string> Columns,
    PortableName Referenced,
    IReadOnlyList<string> ReferencedColumns,
    string? OnDelete,
    string? OnUpdate);

public sealed record PortableCheck(string? Name, string Expression);

public sealed record PortableIndexColumn(string Text, bool IsExpression, bool Descending);

/// <summary>
/// Name, Filter and Method are nullable, so each may be absent.
/// </summary>
public sealed record PortableIndex(
    string? Name,
    bool Unique,
    IReadOnlyList<PortableIndexColumn> Columns,
    IReadOnlyList<string> Included,
    string? Filter,
    string? Method);
