using System.Globalization;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Adapts catalog queries to servers that lack newer catalog columns.
/// </summary>
/// <remarks>
/// The reflection queries behind introspection read a few catalog columns that did
/// not exist until a later SQL Server release: graph tables, temporal history
/// retention and column master key enclaves.
///
/// Whether a server has such a column is asked once per session and remembered
/// on it. A query that reads the history retention columns on a server without
/// them is rewritten so that each of those columns becomes a constant instead.
/// </remarks>
internal static class SqlServerCompatibility
{
    /// <summary>
    /// Returns the query unchanged when it never mentions history retention, so the column probe
    /// only runs for queries that need it.
    /// </summary>
    public static async Task<string> AdaptAsync(IDatabaseSession session, string sql, CancellationToken cancellationToken)
    {
        if (!sql.Contains("history_retention_period", StringComparison.Ordinal) || await HasRetentionAsync(session, cancellationToken).ConfigureAwait(false))
        {
            return sql;
        }

        // The unit column is replaced first because its name begins with the shorter one; the
        // reverse order would leave "_unit_desc" dangling after a constant.
        return sql.Replace("t.history_retention_period_unit_desc", "CAST(N'INFINITE' AS nvarchar(60))", StringComparison.Ordinal)
            .Replace("t.history_retention_period", "CAST(-1 AS int)", StringComparison.Ordinal);
    }

    public static async Task<bool> HasEnclaveComputationsAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        // A null cached value means not yet asked; only a SqlServerSession can remember the
        // answer, so other sessions probe every time.
        if (session is SqlServerSession { HasEnclaveComputations: { } cached })
        {
            return cached;
        }

        var present = await HasColumnAsync(session, "sys.column_master_keys", "allow_enclave_computations", cancellationToken).ConfigureAwait(false);
        if (session is SqlServerSession concrete)
        {
            concrete.HasEnclaveComputations = present;
        }

        return present;
    }

    public static async Task<bool> HasGraphTablesAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        if (session is SqlServerSession { HasGraphTables: { } cached })
        {
            return cached;
        }

        var present = await HasColumnAsync(session, "sys.columns", "graph_type", cancellationToken).ConfigureAwait(false);
        if (session is SqlServerSession concrete)
        {
            concrete.HasGraphTables = present;
        }

        return present;
    }

    private static async Task<bool> HasRetentionAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        if (session is SqlServerSession { HasHistoryRetention: { } cached })
        {
            return cached;
        }

        var present = await HasColumnAsync(session, "sys.tables", "history_retention_period", cancellationToken).ConfigureAwait(false);
        if (session is SqlServerSession concrete)
        {
            concrete.HasHistoryRetention = present;
        }

        return present;
    }

    /// <summary>
    /// COL_LENGTH returns NULL both when the view or the column is absent, so either case reads as
    /// not present.
    /// </summary>
    private static async Task<bool> HasColumnAsync(IDatabaseSession session, string view, string column, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            "SELECT CASE WHEN COL_LENGTH(@view, @column) IS NULL THEN 0 ELSE 1 END AS present;",
            new Dictionary<string, object?> { ["view"] = view, ["column"] = column },
            cancellationToken).ConfigureAwait(false);

        // The query always yields exactly one row, so indexing the first row is sound.
        return Convert.ToInt32(rows[0]["present"], CultureInfo.InvariantCulture) == 1;
    }
}
