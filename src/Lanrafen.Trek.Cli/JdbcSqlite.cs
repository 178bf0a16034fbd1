/*
 * Turns a SQLite JDBC URL into a trek node that holds only the database file path, warning about
 * and dropping any options, and returns null for non-SQLite or in-memory URLs.
 */
using System.Text.Json.Nodes;
using Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Cli;

/// <summary>
/// Maps a 'jdbc:sqlite:' URL to trek's Sqlite provider.
/// </summary>
public static class JdbcSqlite
{
    private const string Prefix = "jdbc:sqlite:";

    public static JsonObject? Map(ConnectionToImport connection, List<string> warnings)
    {
        var scope = $"environment '{connection.EnvironmentName}'";

        var value = connection.Url.Trim();
        if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"{scope}: '{value}' is not a SQLite JDBC URL; set 'database' in trek.yaml by hand.");
            return null;
        }

        var path = value[Prefix.Length..];
        // Options after '?' are reported and cut off, and then a 'file:' prefix is stripped, so
        // 'jdbc:sqlite:file:data/app.db?mode=ro' gives 'data/app.db'.
        var options = path.IndexOf('?', StringComparison.Ordinal);
        if (options >= 0)
        {
            warnings.Add($"{scope}: the URL's options ({path[(options + 1)..]}) were not copied; " +
                "add the ones you need under connectionProperties.");
            path = path[..options];
        }
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            path = path[5..];
        }
        // An empty path or ':memory:' names no file for trek to use, so the URL is rejected.
        if (path.Length == 0 || path.Equals(":memory:", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add($"{scope}: '{value}' is an in-memory database; set 'database' to a file in trek.yaml.");
            return null;
        }

        return new JsonObject { ["database"] = Uri.UnescapeDataString(path) };
    }
}
