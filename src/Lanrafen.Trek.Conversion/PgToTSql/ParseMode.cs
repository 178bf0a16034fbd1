using Lanrafen.Trek.Core.Conversion;


namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// The dialect the parser reads: PostgreSQL, or SQLite and MySQL code read with the same
/// grammar.
/// </summary>
internal enum ParseMode { PostgreSql, Sqlite, MySql }
