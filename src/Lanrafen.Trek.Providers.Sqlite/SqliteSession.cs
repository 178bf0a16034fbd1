using System.Data;
using System.Data.Common;
using System.Globalization;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.Sqlite;

namespace Lanrafen.Trek.Providers.Sqlite;

/// <summary>
/// A session over one SQLite database: one connection for the whole deployment, every statement in its transaction.
/// </summary>
/// <remarks>
/// SQLite is a value read and written by anything that opens the file, so a deployment and a conversion share no
/// connection, and an engine failure is user input — one sentence rather than a trace.
/// </remarks>
public sealed class SqliteSession : IDatabaseSession
{
    private readonly SqliteConnection connection;

    private SqliteTransaction? transaction;

    /// Creates a session over an open connection.
    /// <param name="connection">The open connection.</param>
    /// <param name="path">The file the connection reads and writes.</param>
    public SqliteSession(SqliteConnection connection, string path)
    {
        this.connection = connection;
        Path = path;
        Description = "sqlite://" + path;
    }

    /// Never raised: a connection has no server to print between commands.
    public event Action<string>? Message
    {
        add { }
        remove { }
    }

    /// A description of the session for diagnostics.
    public string Description { get; }

    /// The file this connection reads and writes.
    public string Path { get; }

    /// Whether a transaction is open on this session.
    public bool InTransaction => transaction is not null;

    /// The open connection.
    internal SqliteConnection Connection => connection;

    /// The open transaction, or <see langword="null"/> when none is.
    internal SqliteTransaction? Transaction => transaction;

    /// The deadline applied to each command when set.
    public TimeSpan? CommandTimeout { get; set; }

    /// Opens a transaction on the connection.
    public Task BeginTransactionAsync(CancellationToken cancellationToken)
    {
        if (transaction is not null)
            throw new InvalidOperationException("A transaction is already open.");

        // Every later command is bound to this transaction in CreateCommand; a second open
        // transaction is refused rather than nested.
        transaction = connection.BeginTransaction();
        return Task.CompletedTask;
    }

    /// Commits the open transaction.
    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        var tx = transaction ?? throw new InvalidOperationException("No transaction is open.");
        try
        {
            // The transaction stays set if commit throws, so a later rollback or dispose can still
            // clean it up.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException e)
        {
            throw new MigrationException("Commit failed on " + Description + ": " + e.Message, e);
        }

        transaction = null;
        await tx.DisposeAsync().ConfigureAwait(false);
    }

    /// Rolls the open transaction back; does nothing when none is open.
    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        SqliteTransaction? tx = transaction;
        if (tx is null)
            return;
        // The field is cleared before rolling back, so a failure below never leaves the session
        // reporting an open transaction.
        transaction = null;

        try
        {
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SqliteException or InvalidOperationException)
        {
            // The transaction has already been rolled back — the engine does so when a batch fails — or the session was dropped.
        }
        finally
        {
            await tx.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// Executes a batch, returning nothing.
    public async Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// Executes a query and returns its rows.
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        // All rows are read into memory before the reader closes, so callers may run further
        // commands over the same connection.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Lookups by column name ignore case, so row["VERSION"] finds a column aliased as
            // version.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }

        return rows;
    }

    /// Disposes the session, rolling back an open transaction first.
    public async ValueTask DisposeAsync()
    {
        // An open transaction is rolled back before the connection closes.
        if (transaction is not null)
            await RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        await connection.DisposeAsync().ConfigureAwait(false);
    }

    /// Prepares a command joined to the session's transaction, with the deadline and parameters applied.
    /// Times are stored as UTC round-trip text and flags as integers.
    private SqliteCommand CreateCommand(string sql, IReadOnlyDictionary<string, object?>? parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        if (CommandTimeout is { } timeout)
            command.CommandTimeout = (int)Math.Ceiling(timeout.TotalSeconds);

        if (parameters is not null)
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, value switch
                {
                    null => DBNull.Value,
                    DateTimeOffset dto => dto.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, dt.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : dt.Kind)).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    bool b => b ? 1L : 0L,
                    _ => value,
                });

        return command;
    }
}
