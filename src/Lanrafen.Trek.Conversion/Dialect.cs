namespace Lanrafen.Trek.Conversion;

/// <summary>A target this module can translate a whole schema into.</summary>
public enum Dialect
{
    /// <summary>
    /// Each value names a dialect a whole schema can be translated into.
    /// </summary>
    PostgreSql,
    SqlServer,
    Sqlite,
    MySql,
}
