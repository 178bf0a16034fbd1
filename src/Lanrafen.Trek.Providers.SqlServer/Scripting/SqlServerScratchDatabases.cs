/*
 * Creates a uniquely named scratch database on the server of a given deployment environment and
 * returns its connection target together with a drop callback. CreateAsync connects to master,
 * issues CREATE DATABASE, then polls sys.databases until the new database reports ONLINE. If
 * polling fails, it tries to drop the database before rethrowing. The returned callback reopens a
 * master session and drops the database unless keep was set.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

/// <summary>Creates shadow databases on the deployment's server and drops them afterwards.</summary>
internal sealed class SqlServerScratchDatabases : IScratchDatabases
{
    private readonly SqlServerProvider _provider;

    public SqlServerScratchDatabases(SqlServerProvider provider) { _provider = provider; }

    public async Task<ScratchDatabase> CreateAsync(DeploymentEnvironment server, SessionContext context, bool keep, CancellationToken cancellationToken)
    {
        // A UTC timestamp to the second plus the first eight hex digits of a GUID, so two runs in
        // the same second still get different names.
        string name = $"trek_shadow_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        // Strips any catalog key, compared case-insensitively, so the session opens master rather
        // than a configured database.
        Dictionary<string, string> properties = server.ConnectionProperties
            .Where(kv => !kv.Key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) && !kv.Key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        DeploymentEnvironment master = server with { Database = "master", ConnectionProperties = properties };
        IDatabaseSession session = await _provider.OpenSessionAsync(master, context, cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await session.ExecuteAsync($"CREATE DATABASE {Sql.Quote(name)};", null, cancellationToken).ConfigureAwait(false);
            }
            catch (SqlException e)
            {
                // Only SqlException is wrapped with guidance; other failures propagate unchanged.
                throw new MigrationException($"Could not create the shadow database on {session.Description}: {e.Message} Pass --shadow-env with a server where you may create databases (a local SQL Server container works well).", e);
            }

            // Wait until the database is online.
            try
            {
                // At most 300 polls, two seconds apart, which is roughly ten minutes.
                for (int attempt = 0; attempt < 300; attempt++)
                {
                    IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync("SELECT state_desc FROM sys.databases WHERE name = @name;", new Dictionary<string, object?> { ["name"] = name }, cancellationToken).ConfigureAwait(false);
                    // A missing row or null state reads as empty, so polling continues.
                    string state = rows.Count == 0 ? "" : Convert.ToString(rows[0]["state_desc"], CultureInfo.InvariantCulture) ?? "";
                    if (string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase)) break;
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                try
                {
                    // Uses CancellationToken.None so a cancelled wait still removes the database;
                    // a failed drop is swallowed so the rethrow below carries the original error.
                    await session.ExecuteAsync($"DROP DATABASE {Sql.Quote(name)};", null, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
                throw;
            }
        }
        finally
        {
            await session.DisposeAsync();
        }

        // Captures master, name, keep and context; uncancellable, so cleanup runs even after the
        // caller cancels.
        async ValueTask DropAsync()
        {
            if (keep) return;
            // Closes pooled connections that could still hold the scratch database open and block
            // the drop.
            SqlConnection.ClearAllPools();
            IDatabaseSession s = await _provider.OpenSessionAsync(master, context, CancellationToken.None).ConfigureAwait(false);
            try
            {
                int engine = Convert.ToInt32((await s.QueryAsync("SELECT CONVERT(int, SERVERPROPERTY('EngineEdition')) AS e;", null, CancellationToken.None).ConfigureAwait(false))[0]["e"], CultureInfo.InvariantCulture);
                // For every edition except 5, forces single-user mode first, which rolls back and
                // disconnects other sessions; edition 5 gets a plain DROP.
                string kill = engine == 5 ? "" : $"ALTER DATABASE {Sql.Quote(name)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; ";
                await s.ExecuteAsync($"{kill}DROP DATABASE {Sql.Quote(name)};", null, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await s.DisposeAsync();
            }
        }

        return new ScratchDatabase(master with { Database = name }, DropAsync);
    }
}

internal static class Sql
{
    /// <summary>
    /// Doubles closing brackets, so a]b becomes [a]]b].
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    /// <summary>
    /// Doubles single quotes in a Unicode literal, so it's becomes N'it''s'.
    /// </summary>
    public static string Literal(string text) => "N'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
}
