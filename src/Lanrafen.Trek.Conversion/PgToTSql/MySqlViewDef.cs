namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>A normalized view of a PostgreSQL view: optional explicit column list, the defining query and the optional check option.</summary>
internal sealed record MySqlViewDef(string Name, IReadOnlyList<string> Columns, PgQuery Query, string? CheckOption);
