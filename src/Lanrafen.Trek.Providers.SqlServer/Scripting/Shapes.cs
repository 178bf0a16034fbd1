/*
 * Models SQL Server keys, indexes, foreign keys and their storage targets as records. Each exposes
 * a Shape string joining its defining settings with '|', but not its name, so two definitions can
 * be compared as text.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

sealed record class DataSpace(string Name, string? PartitionColumn)
{
    /// <summary>
    /// Appends the quoted partition column in parentheses only when one is set.
    /// </summary>
    public string Script => PartitionColumn is not null ? $"{Sql.Quote(Name)} ({Sql.Quote(PartitionColumn)})" : Sql.Quote(Name);
}

sealed record class KeyConstraint(string Name, bool Primary, bool Clustered, IReadOnlyList<IndexColumn> Columns, DataSpace? DataSpace)
{
    /// <summary>
    /// Null parts, such as a missing data space, join as empty text.
    /// </summary>
    public string Shape => string.Join('|', Primary, Clustered, string.Join(',', Columns), DataSpace);
}

sealed record class IndexDefinition(string Name, string Kind, bool Unique, IReadOnlyList<IndexColumn> Columns,
    IReadOnlyList<string> Included, string? Filter, DataSpace? DataSpace, string Compression)
{
    public string Shape => string.Join('|', Kind, Unique, string.Join(',', Columns), string.Join(',', Included), Filter, DataSpace, Compression);
}

sealed record class ForeignKey(string? Name, IReadOnlyList<string> Columns, ObjectName Referenced, IReadOnlyList<string> ReferencedColumns,
    string OnDelete, string OnUpdate, bool Disabled, bool NotTrusted)
{
    public string Shape => string.Join('|', string.Join(',', Columns), Referenced.Key, string.Join(',', ReferencedColumns), OnDelete, OnUpdate, Disabled, NotTrusted);
    /// <summary>
    /// Unnamed keys fall back to their lower-cased columns plus the referenced key: columns A,B
    /// give "&lt;fk&gt;a,b&gt;" followed by Referenced.Key.
    /// </summary>
    public string Match => Name ?? $"<fk>{string.Join(',', Columns).ToLowerInvariant()}>{Referenced.Key}";
}
