using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Serializes concurrent <c>trek deploy</c> runs with <c>sp_getapplock</c>.
/// </summary>
/// <remarks>
/// Two deployments reading the applied state table concurrently would both see
/// one result as pending and both run it. One deploy at a time per database is
/// the rule.
///
/// The lock never touches the application schema, so an ordinary change script
/// is free to take table locks of its own. It is owned by the session, so it is
/// released when the connection closes as well as when it is disposed.
/// </remarks>
public sealed class SqlServerDeployLock : IDeployLock
{
    public async Task<IAsyncDisposable> AcquireAsync(IDatabaseSession session, string stateSchema, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The lock name is derived from the state schema, so deployments using different state
        // schemas in the same database do not block each other.
        var resource = $"trek:{stateSchema}";

        var previous = session.CommandTimeout;
        // The command must outlive the lock wait itself; 30 seconds of slack keeps the client
        // timeout from firing before sp_getapplock reports its own timeout.
        session.CommandTimeout = timeout + TimeSpan.FromSeconds(30);
        try
        {
            var rows = await session.QueryAsync(
                """
                DECLARE @result int;
                EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = @timeout, @DbPrincipal = 'public';
                SELECT @result AS result;
                """,
                new Dictionary<string, object?> { ["resource"] = resource, ["timeout"] = (int)timeout.TotalMilliseconds },
                cancellationToken).ConfigureAwait(false);

            var result = Convert.ToInt32(rows[0]["result"], System.Globalization.CultureInfo.InvariantCulture);
            // sp_getapplock returns 0 or 1 on success and -1 on timeout; other negatives are
            // cancellation, deadlock or error.
            if (result < 0)
            {
                throw new MigrationException(result == -1
                    ? $"Timed out after {timeout.TotalSeconds:0}s waiting for the deploy lock '{resource}'. Another trek deploy is running against this database."
                    : $"Could not acquire the deploy lock '{resource}' (sp_getapplock returned {result}).");
            }
        }
        finally
        {
            // Restored even on failure so later commands keep the caller's timeout.
            session.CommandTimeout = previous;
        }

        return new Releaser(session, resource);
    }

    private sealed class Releaser(IDatabaseSession session, string resource) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // CancellationToken.None so that a cancelled deployment still releases the lock on
            // dispose.
            await session.ExecuteAsync(
                "EXEC sp_releaseapplock @Resource = @resource, @LockOwner = 'Session', @DbPrincipal = 'public';",
                new Dictionary<string, object?> { ["resource"] = resource },
                CancellationToken.None).ConfigureAwait(false);
        }
    }
}
