namespace Lanrafen.Trek.Providers.Sqlite.Scripting;

internal sealed record SqliteColumn(string Name, string Normalized, string Rest, int Hidden);

internal sealed record SqliteTable(string Name, string Sql, string Options, IReadOnlyList<SqliteColumn> Columns,
   IReadOnlyList<string> Constraints, string Normalized, bool Virtual, long Order,
   IReadOnlyList<(string Table, string OnDelete)> OutgoingReferences);

/// <summary>
/// Order is the sqlite_master rowid, which keeps creation order.
/// </summary>
internal sealed record SqliteObject(string Type, string Name, string Table, string Sql, string Normalized,
   long Order, IReadOnlySet<string> Referenced);
