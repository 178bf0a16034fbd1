using System.Data;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.SqlClient;
using IsolationLevel = System.Data.IsolationLevel;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// An open session over a SQL Server connection implementing <see cref="IDatabaseSession"/>. It holds a
/// single <see cref="SqlConnection"/> for the session's lifetime.
/// </summary>
public sealed class SqlServerSession : IDatabaseSession
{
    private readonly SqlConnection connection;
    private SqlTransaction? transaction;

    /// <summary>
    /// Creates a session over an already opened connection.
    /// </summary>
    /// <param name="connection">The open SQL Server connection.</param>
    /// <param name="description">The human-readable connection description.</param>
    /// <param name="keyStores">Optional Always Encrypted key store providers.</param>
    public SqlServerSession(
        SqlConnection connection,
        string description,
        IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider>? keyStores = null)
    {
        this.connection = connection;
        Description = description;
        KeyStores = keyStores;
        // Server informational messages, such as PRINT output, are forwarded to Message
        // subscribers for the whole life of the connection.
        connection.InfoMessage += (_, args) => Message?.Invoke(args.Message);
    }

    /// <summary>
    /// The fingerprint settings used by this session in order to fingerprint tables.
    /// </summary>
    public SchemaFingerprintSettings Fingerprint { get; init; } = SchemaFingerprintSettings.Default;

    /// <summary>
    /// Raised when the server sends an informational message on the connection.
    /// </summary>
    public event Action<string>? Message;

    /// <summary>
    /// A human-readable description of the connection.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Whether a transaction is currently open.
    /// </summary>
    public bool InTransaction => this.transaction is not null;

    /// <summary>
    /// The command timeout for the session. This is applied to the
    /// <c>CommandTimeout</c> property of each command the session creates.
    /// When <see langword="null"/>, the SQL Server default of 30 seconds is used.
    /// </summary>
    public TimeSpan? CommandTimeout { get; set; }

    /// <summary>
    /// The underlying SQL Server connection.
    /// </summary>
    internal SqlConnection Connection => this.connection;

    /// <summary>
    /// Whether a temporal history retention period is configured.
    /// </summary>
    internal bool? HasHistoryRetention { get; set; }

    /// <summary>
    /// Whether the session's database has the enclave computations feature enabled.
    /// </summary>
    internal bool? HasEnclaveComputations { get; set; }

    /// <summary>
    /// Whether the session's database has graph table support.
    /// </summary>
    internal bool? HasGraphTables { get; set; }

    internal IReadOnlyDictionary<string, SqlColumnEncryptionKeyStoreProvider>? KeyStores { get; }

    /// <inheritdoc />
    public async Task BeginTransactionAsync(CancellationToken cancellationToken)
    {
        // Only one transaction may be open per session at a time.
        if (this.transaction is not null)
        {
            throw new InvalidOperationException("A transaction is already open.");
        }

        var tx = await this.connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);
        this.transaction = (SqlTransaction)tx;
    }

    /// <inheritdoc />
    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        var tx = this.transaction ?? throw new InvalidOperationException("No transaction is open.");
        // The field is cleared before committing, so a failed commit still leaves the session with
        // no open transaction and InTransaction false.
        this.transaction = null;
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        await tx.DisposeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        var tx = this.transaction;
        if (tx is null)
        {
            // Rollback with no open transaction does nothing, so callers may call it without
            // checking first.
            return;
        }

        // The field is cleared first so the session is left without a transaction even if the
        // rollback throws. A second call then returns early.
        this.transaction = null;

        try
        {
            // A transaction whose Connection is null has already been completed or rolled back by
            // the server, and rolling it back again would throw. Disposal still runs either way.
            if (tx.Connection is not null)
            {
                await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            await tx.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = this.CreateCommand(sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        await using var command = this.CreateCommand(sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var rows = new List<IReadOnlyDictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column lookups ignore case. When a result has duplicate column names, the later
            // column overwrites the earlier one.
            var row = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // DBNull is turned into null so callers only test for null.
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            rows.Add(row);
        }

        return rows;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Any transaction still open at disposal is rolled back before the connection is closed.
        // CancellationToken.None is used so the rollback cannot be cancelled.
        if (this.transaction is not null)
        {
            await this.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        await this.connection.DisposeAsync().ConfigureAwait(false);
    }

    private SqlCommand CreateCommand(string sql, IReadOnlyDictionary<string, object?>? parameters)
    {
        var command = this.connection.CreateCommand();
        command.CommandText = sql;
        // Every command must join the open transaction, if there is one. SqlClient rejects a
        // command without it while a transaction is pending on the connection.
        command.Transaction = this.transaction;
        if (this.CommandTimeout is { } timeout)
        {
            // Partial seconds round up so a short timeout never truncates to zero, which SqlClient
            // treats as no limit. For example, 1.2 seconds becomes 2 and 0.5 seconds becomes 1.
            command.CommandTimeout = (int)Math.Ceiling(timeout.TotalSeconds);
        }

        if (parameters is not null)
        {
            foreach (var (name, value) in parameters)
            {
                command.Parameters.Add(CreateParameter(name, value));
            }
        }

        return command;
    }

    private static SqlParameter CreateParameter(string name, object? value)
    {
        // Callers may pass names with or without the leading at sign.
        var parameterName = name.StartsWith('@') ? name : "@" + name;

        // Strings are sized 4000 up to that length and -1 (max) beyond, so most string values
        // share one declared size. A null value becomes an NVarChar(max) DBNull.
        return value switch
        {
            null => new SqlParameter(parameterName, System.Data.SqlDbType.NVarChar, -1) { Value = DBNull.Value },
            string s => new SqlParameter(parameterName, System.Data.SqlDbType.NVarChar, s.Length > 4000 ? -1 : 4000) { Value = s },
            long i => new SqlParameter(parameterName, System.Data.SqlDbType.BigInt) { Value = i },
            int i => new SqlParameter(parameterName, System.Data.SqlDbType.Int) { Value = i },
            bool b => new SqlParameter(parameterName, System.Data.SqlDbType.Bit) { Value = b },
            DateTimeOffset dto => new SqlParameter(parameterName, System.Data.SqlDbType.DateTimeOffset) { Value = dto },
            _ => new SqlParameter(parameterName, value),
        };
    }
}
