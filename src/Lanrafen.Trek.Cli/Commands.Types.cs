using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Connectivity;

namespace Lanrafen.Trek.Cli;

public static partial class Commands
{
    /// <summary>
    /// An opened connection to one deployment environment: the resolved
    /// provider, an open session on it, and an engine bound to both.
    /// </summary>
    private sealed partial record ConnectedContext : IAsyncDisposable;

    /// <summary>A session for work that needs no database: every database operation is refused.</summary>
    private sealed class OfflineSession : IDatabaseSession, IAsyncDisposable
    {
        /// <summary>
        /// One shared instance is enough: the class keeps no per-use state beyond CommandTimeout,
        /// and disposing it does nothing.
        /// </summary>
        public static readonly OfflineSession Instance = new();

        public event Action<string>? Message
        {
            // Handlers are dropped because an offline session never produces messages.
            add { }
            remove { }
        }

        public string Description => "offline";

        public bool InTransaction => false;

        /// <summary>
        /// The timeout is stored but never read, since no command ever runs.
        /// </summary>
        public TimeSpan? CommandTimeout { get; set; }

        /// <summary>
        /// Transaction and statement calls throw synchronously instead of returning a faulted task,
        /// so the error surfaces at the call site.
        /// </summary>
        public Task BeginTransactionAsync(CancellationToken cancellationToken) => throw Offline();

        public Task CommitAsync(CancellationToken cancellationToken) => throw Offline();

        public Task RollbackAsync(CancellationToken cancellationToken) => throw Offline();

        public Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) =>
            throw Offline();

        public Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(
            string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken) =>
            throw Offline();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        private static InvalidOperationException Offline() =>
            new("No database connection in offline mode.");
    }

    /// <summary>
    /// Exclude holds the entries to leave out of the conversion; CaseSensitive sets how Names is
    /// matched.
    /// </summary>
    private sealed record ConversionSettings(string Source, string Names, bool CaseSensitive, string[] Exclude);

    /// <summary>An opened source database: its provider, environment and session, plus the tunnel it runs through.</summary>
    private sealed class Source(
        IDatabaseProvider provider,
        DeploymentEnvironment environment,
        IDatabaseSession session,
        SshTunnel? tunnel) : IAsyncDisposable
    {
        public IDatabaseProvider Provider { get; } = provider;

        public DeploymentEnvironment Environment { get; } = environment;

        public IDatabaseSession Session { get; } = session;

        public async ValueTask DisposeAsync()
        {
            await Session.DisposeAsync();
            // The tunnel is disposed only after the session, so the session can close its
            // connection while the tunnel it runs through is still open.
            tunnel?.Dispose();
        }
    }
}
