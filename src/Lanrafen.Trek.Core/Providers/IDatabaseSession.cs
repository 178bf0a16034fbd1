namespace Lanrafen.Trek.Core.Providers;

/// <summary>A live session to one target database. Unit of isolation and thread-safety: one session, one operation at a time.</summary>
public interface IDatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Human-readable only; ExecuteBatchAsync also puts it into its NotSupportedException message.
    /// </summary>
    string Description { get; }                 // "localhost:5432/app_dev as app_owner"
    bool InTransaction { get; }
    /// <summary>
    /// Setter exists so callers can change the timeout per operation on a live session.
    /// </summary>
    TimeSpan? CommandTimeout { get; set; }      // null = no timeout (migrations can be slow)

    /// <summary>
    /// Sessions run one operation at a time, so a transaction spans all batches run on this session
    /// until CommitAsync or RollbackAsync.
    /// </summary>
    Task BeginTransactionAsync(CancellationToken cancellationToken);
    Task CommitAsync(CancellationToken cancellationToken);
    Task RollbackAsync(CancellationToken cancellationToken);

    /// <summary>Run one batch and discard any result, with {param} references bound.</summary>
    Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken);

    /// <summary>Run one batch that returns rows: one dictionary per row.</summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default);

    /// <summary>Run one batch, whatever its kind (plain, \copy data or \gexec). By default only plain batches run, through ExecuteAsync; the others are refused.</summary>
    Task ExecuteBatchAsync(ScriptBatch batch, CancellationToken cancellationToken)
        => batch.CopyData is null && !batch.ExecuteResults
            ? ExecuteAsync(batch.Text, null, cancellationToken)
            : throw new NotSupportedException(Description + " cannot run COPY data or \\gexec batches.");

    /// <summary>
    /// Server messages are raised while a batch runs, so handlers fire during ExecuteAsync or
    /// QueryAsync on the session's thread of work.
    /// </summary>
    event Action<string>? Message;              // RAISE NOTICE / PRINT, for console echo
}
