using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Serializes deploys against one state schema using a PostgreSQL advisory lock
/// taken on the given session and released on Dispose.
///
/// <c>pg_try_advisory_lock</c> is polled rather than the blocking
/// <c>pg_advisory_lock</c> so waiting honours the timeout instead of hanging.
/// </summary>
public sealed class PostgreSqlDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(
        IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string key = $"trek:{stateSchema}";
        Dictionary<string, object?> parameters = new() { ["key"] = key };
        DateTime deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(
                "SELECT pg_try_advisory_lock(hashtextextended(@key, 0)) AS acquired;",
                parameters, cancellationToken).ConfigureAwait(false);
            if (rows[0]["acquired"] is true)
            {
                return new Releaser(session, parameters);
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new MigrationException(
                    $"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{key}'. " +
                    "Another trek deploy is running against this database.");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class Releaser(IDatabaseSession session, Dictionary<string, object?> parameters) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() =>
            await session.ExecuteAsync(
                "SELECT pg_advisory_unlock(hashtextextended(@key, 0));",
                parameters, CancellationToken.None).ConfigureAwait(false);
    }
}
