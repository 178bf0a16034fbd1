namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

internal sealed record CheckConstraint(string Name, string Definition, bool Disabled)
{
    /// <summary>
    /// An unnamed check is matched by its definition text, prefixed so it cannot collide with a
    /// real name.
    /// </summary>
    public string Match => Name ?? "<check>" + Definition;
}

internal sealed record Temporal(string Start, string End, ObjectName? History, bool HistoryNamedBySystem, string Retention);

internal sealed record Table(
    ObjectName Name, IReadOnlyList<Column> Columns, KeyConstraint? PrimaryKey, IReadOnlyList<KeyConstraint> Uniques,
    IReadOnlyList<IndexDefinition> Indexes, IReadOnlyList<ForeignKey> ForeignKeys, IReadOnlyList<CheckConstraint> Checks, DataSpace? DataSpace, Temporal? Temporal, string Compression)
{
    public ObjectName? HistoryOf { get; init; }

    // Anything that was not reproduced from the source table.
    public IReadOnlyList<string> Unsupported { get; init; } = [];
}

// A programmable object, kept as its source text together with the names it references.
internal sealed record Module(ObjectName Name, string Type, string Definition, IReadOnlyList<string> References);

// A user-defined table type. Shape joins its columns, primary key and checks into a single
// comparison key.
internal sealed record TableType(ObjectName Name, IReadOnlyList<Column> Columns, KeyConstraint? PrimaryKey, IReadOnlyList<CheckConstraint> Checks)
{
    /// <summary>
    /// Check names are left out, so types differing only in constraint names compare equal, but
    /// column and check order still count. A missing default or primary key leaves an empty
    /// segment, so one column "Id" with no key or checks gives "Id:&lt;shape&gt;:;;".
    /// </summary>
    public string Shape => $"{string.Join(';', Columns.Select(c => $"{c.Name}:{c.Shape}:{c.Default?.Definition}"))};{PrimaryKey?.Shape};{string.Join(',', Checks.Select(c => c.Definition))}";
}
