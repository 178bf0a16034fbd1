using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.Sqlite;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// Translates an environment's settings into a <see cref="SqliteConnectionStringBuilder"/>: the file is
/// <c>database</c>, else the connection string's <c>Data Source</c>; <c>connectionProperties</c> go on top.
/// </summary>
public static class SqliteConnectionFactory
{
    /// <summary>Structural checks that need no file access.</summary>
    public static IReadOnlyList<string> Validate(DeploymentEnvironment environment)
    {
        List<string> problems = [];
        string name = environment.Name;
        try
        {
            if (string.IsNullOrEmpty(Build(environment).DataSource))
                problems.Add($"environment '{name}': set 'database' to the SQLite file, or give a connectionString with Data Source.");
        }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            problems.Add($"environment '{name}': invalid connectionString or connectionProperties: {e.Message}");
        }

        // A file is opened where trek runs: there is no server to reach, directly or through a tunnel.
        if (!string.IsNullOrWhiteSpace(environment.Host))
            problems.Add($"environment '{name}': 'host' does not apply to SQLite, which opens a file; set 'database' instead.");
        if (environment.Ssh is not null)
            problems.Add($"environment '{name}': 'ssh' does not apply to SQLite, which opens a local file.");
        return problems;
    }

    /// <summary>A file has no network endpoint.</summary>
    public static Endpoint? ResolveEndpoint(DeploymentEnvironment environment) => null;

    /// <summary>The file this environment deploys to, or <see langword="null"/> when none is configured.</summary>
    public static string? ResolveDatabaseName(DeploymentEnvironment environment)
    {
        string dataSource = Build(environment).DataSource;
        return dataSource.Length == 0 ? null : dataSource;
    }

    /// <summary>
    /// The connection string of every session for the environment. A <c>~</c> at the start of
    /// <c>database</c> is the user's home folder; relative paths start at the working directory.
    /// </summary>
    public static SqliteConnectionStringBuilder Build(DeploymentEnvironment environment)
    {
        SqliteConnectionStringBuilder builder = new(environment.ConnectionString ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(environment.Database))
        {
            string database = environment.Database;
            builder.DataSource = database == "~" || database.StartsWith("~/", StringComparison.Ordinal) || database.StartsWith("~\\", StringComparison.Ordinal)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + database[1..]
                : database;
        }

        foreach ((string key, string value) in environment.ConnectionProperties)
            builder[key] = value;
        return builder;
    }

    /// <summary>A failure to open the file, as one sentence that names it.</summary>
    public static MigrationException CannotOpen(string dataSource, Exception e) =>
        new($"Could not open the SQLite database '{dataSource}': {e.Message}", e);
}
