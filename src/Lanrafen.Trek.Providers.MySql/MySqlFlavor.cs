namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// Identifies which MySQL-compatible server is on the other end of the connection.
/// </summary>
public enum MySqlFlavor
{
    /// <summary>
    /// Listed first, so default and uninitialized values mean MySql.
    /// </summary>
    MySql,
    MariaDb,
}
