/*
 * Serialises deploys with a MySQL named lock whose name combines the session's current database
 * and the state schema. The code polls for the lock until it is acquired or the timeout passes.
 * The lock belongs to the session, so the returned handle releases it on that same session, and
 * the session has to stay open until the handle is disposed.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// MySQL and MariaDB named locks (<c>GET_LOCK</c>): per session, so they hold for the
/// whole deploy; released in the same session when disposed.
/// </summary>
public sealed class MySqlDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(
        IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync("SELECT DATABASE() AS db;", null, cancellationToken).ConfigureAwait(false);
        // DATABASE() gives NULL when no default database is selected. That becomes an empty
        // string, so the key becomes "trek::schema".
        var database = rows[0]["db"] as string ?? string.Empty;
        var key = $"trek:{database}:{stateSchema}";
        if (key.Length > 64)
        {
            // MySQL limits lock names to 64 characters.
            key = key[..64];
        }

        var parameters = new Dictionary<string, object?> { ["key"] = key };
        // The deadline is checked only after an attempt, so even a zero timeout makes one try.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // A wait of 0 makes GET_LOCK return at once, so the waiting happens here, where
            // cancellation applies. Any result other than 1, including NULL, counts as not
            // acquired and is retried.
            var acquired = (await session.QueryAsync("SELECT GET_LOCK(@key, 0) AS acquired;", parameters, cancellationToken).ConfigureAwait(false))[0]["acquired"];
            if (acquired is not null && Convert.ToInt64(acquired, System.Globalization.CultureInfo.InvariantCulture) == 1)
            {
                return new Releaser(session, parameters);
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new MigrationException($"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{key}'. Another trek deploy is running against this database.");
            }

            // Cancellation during the 250 ms pause ends the wait with an
            // OperationCanceledException.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class Releaser : IAsyncDisposable
    {
        private readonly IDatabaseSession session;
        private readonly Dictionary<string, object?> parameters;

        public Releaser(IDatabaseSession session, Dictionary<string, object?> parameters)
        {
            this.session = session;
            this.parameters = parameters;
        }

        public async ValueTask DisposeAsync()
        {
            // Uses CancellationToken.None so the release still runs after a cancelled deploy. DO
            // discards the result, and the shared parameters carry the same key that was locked.
            await session.ExecuteAsync("DO RELEASE_LOCK(@key);", parameters, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
