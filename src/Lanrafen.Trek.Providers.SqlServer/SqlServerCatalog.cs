using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>Catalog reads the provider's planning rules need, via the session's query primitive.</summary>
public static class SqlServerCatalog
{
    /// <summary>Schema-qualified names of the tables that exist.</summary>
    public static async Task<IReadOnlyList<string>> ReadTableNamesAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            "SELECT SCHEMA_NAME(schema_id) + N'.' + name AS name FROM sys.tables",
            null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => (string)r["name"]).ToList();
    }

    /// <summary>Definition text of every module in the database.</summary>
    public static async Task<IReadOnlyList<string>> ReadModuleDefinitionsAsync(IDatabaseSession session, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            "SELECT definition FROM sys.sql_modules WHERE definition IS NOT NULL",
            null, cancellationToken).ConfigureAwait(false);
        return rows.Select(r => (string)r["definition"]).ToList();
    }
}
