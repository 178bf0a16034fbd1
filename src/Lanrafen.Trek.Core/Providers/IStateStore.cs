using Lanrafen.Trek.Core.Engine;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Trek's own state: per applied change hashes and flags, repeatables, events, schema snapshots and meta values.</summary>
public interface IStateStore
{
    /// <summary>Creates <paramref name="schema"/> and the state tables that do not already exist.</summary>
    Task EnsureCreatedAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>Whether the state exists at all.</summary>
    Task<bool> ExistsAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>The script that moves the state from <paramref name="from"/> to <paramref name="to"/>.</summary>
    string MoveScript(string from, string to);

    /// <summary>A meta value, or null when unset.</summary>
    Task<string?> GetMetaAsync(IDatabaseSession session, string schema, string key, CancellationToken cancellationToken);

    /// <summary>
    /// Sets or replaces the value for key.
    /// </summary>
    Task SetMetaAsync(IDatabaseSession session, string schema, string key, string value, CancellationToken cancellationToken);

    /// <summary>Every change the database has recorded.</summary>
    Task<IReadOnlyList<AppliedChange>> GetAppliedChangesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>Records one applied change.</summary>
    Task InsertChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken);
    /// <summary>
    /// Removes the record for the named change, as a revert does.
    /// </summary>
    Task DeleteChangeAsync(IDatabaseSession session, string schema, string name, CancellationToken cancellationToken);

    /// <summary>Updates a recorded change.</summary>
    Task UpdateChangeAsync(IDatabaseSession session, string schema, AppliedChange change, CancellationToken cancellationToken);

    /// <summary>The repeatables as last applied.</summary>
    Task<IReadOnlyList<AppliedRepeatable>> GetRepeatablesAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts the repeatable or replaces the existing record for it, so each repeatable has only
    /// its latest applied state.
    /// </summary>
    Task UpsertRepeatableAsync(IDatabaseSession session, string schema, AppliedRepeatable repeatable, CancellationToken cancellationToken);

    /// <summary>Appends one event.</summary>
    Task AppendEventAsync(IDatabaseSession session, string schema, MigrationEvent migrationEvent, CancellationToken cancellationToken);

    /// <summary>Recent events.</summary>
    Task<IReadOnlyList<MigrationEvent>> GetEventsAsync(IDatabaseSession session, string schema, int limit, CancellationToken cancellationToken);

    /// <summary>Records the schema snapshot one deploy produced.</summary>
    Task InsertSchemaSnapshotAsync(IDatabaseSession session, string schema, SchemaSnapshot snapshot, CancellationToken cancellationToken);

    /// <summary>The most recent snapshot, or null if none has been recorded.</summary>
    Task<SchemaSnapshot?> GetLatestSchemaSnapshotAsync(IDatabaseSession session, string schema, CancellationToken cancellationToken);
}
