using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Providers;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// An open session over a MySQL or MariaDB connection implementing <see cref="IDatabaseSession"/>. It holds a
/// single <see cref="MySqlConnection"/> for the session's lifetime.
/// </summary>
public sealed class MySqlSession : IDatabaseSession
{
    private readonly MySqlConnection connection;
    private MySqlTransaction? transaction;

    /// <summary>
    /// Creates a session over an already opened connection.
    /// </summary>
    /// <param name="connection">The open connection.</param>
    /// <param name="description">The human-readable connection description.</param>
    /// <param name="isMariaDb">Whether the server is MariaDB rather than MySQL.</param>
    public MySqlSession(MySqlConnection connection, string description, bool isMariaDb)
    {
        this.connection = connection;
        Description = description;
        IsMariaDb = isMariaDb;
        // Server warnings and notes on a command are forwarded to Message subscribers for the whole
        // life of the connection.
        connection.InfoMessage += (_, args) =>
        {
            foreach (var error in args.Errors)
            {
                Message?.Invoke(error.Message);
            }
        };
    }

    /// <summary>
    /// Raised when the server reports a warning or note on a command.
    /// </summary>
    public event Action<string>? Message;

    /// <summary>
    /// A human-readable description of the connection.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Whether the server on the other end is MariaDB.
    /// </summary>
    public bool IsMariaDb { get; }

    /// <summary>
    /// Whether a transaction is currently open.
    /// </summary>
    public bool InTransaction => transaction is not null;

    /// <summary>
    /// The command timeout for the session, applied to each command the session creates. When
    /// <see langword="null"/>, the connection's default is used.
    /// </summary>
    public TimeSpan? CommandTimeout { get; set; }

    /// <summary>
    /// The underlying connection.
    /// </summary>
    internal MySqlConnection Connection => connection;

    /// <summary>
    /// The open transaction, or <see langword="null"/> when none is.
    /// </summary>
    internal MySqlTransaction? Transaction => transaction;

    /// <inheritdoc />
    public async Task BeginTransactionAsync(CancellationToken cancellationToken)
    {
        // Only one transaction may be open per session at a time.
        if (transaction is not null)
        {
            throw new InvalidOperationException("A transaction is already open.");
        }

        transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        var tx = transaction ?? throw new InvalidOperationException("No transaction is open.");
        // The field is cleared before committing, so a failed commit still leaves the session with
        // no open transaction.
        transaction = null;
        try
        {
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (MySqlException e)
        {
            throw new MigrationException("Commit failed on " + Description + ": " + e.Message, e);
        }
        finally
        {
            await tx.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        var tx = transaction;
        if (tx is null)
        {
            // Rollback with no open transaction does nothing.
            return;
        }

        // The field is cleared first so the session is left without a transaction even if the
        // rollback throws.
        transaction = null;

        try
        {
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is MySqlException or InvalidOperationException)
        {
            // The transaction has already ended on the server (a failed batch or a lost connection).
        }
        finally
        {
            await tx.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(sql, parameters);
        // All rows are read into memory before the reader closes, so callers may run further
        // commands over the same connection.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column lookups ignore case; DBNull is turned into null so callers only test for null.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // An open transaction is rolled back before the connection closes.
        if (transaction is not null)
        {
            await RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        await connection.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Prepares a command joined to the session's transaction, with the deadline and parameters applied.
    /// </summary>
    private MySqlCommand CreateCommand(string sql, IReadOnlyDictionary<string, object?>? parameters)
    {
        // MySqlConnector refuses a command without the open transaction while one is pending.
        var command = new MySqlCommand(sql, connection, transaction);
        if (CommandTimeout is { } timeout)
        {
            // Partial seconds round up so a short timeout never truncates to zero (no limit).
            command.CommandTimeout = (int)Math.Ceiling(timeout.TotalSeconds);
        }

        if (parameters is not null)
        {
            foreach (var (name, value) in parameters)
            {
                // Callers may pass names with or without the leading at sign.
                command.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, value ?? DBNull.Value);
            }
        }

        return command;
    }
}
