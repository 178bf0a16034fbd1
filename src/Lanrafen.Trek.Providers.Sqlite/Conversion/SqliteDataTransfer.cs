using System.Globalization;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Microsoft.Data.Sqlite;

namespace Lanrafen.Trek.Providers.Sqlite.Conversion;

/// <summary>SQLite data transfer: column metadata from <c>pragma_table_xinfo</c>, streamed reads
/// and parameterized row-by-row writes, and load assistance (deferred foreign keys + trigger
/// suspension).
/// </summary>
public sealed class SqliteDataTransfer : IDataTransfer
{
    /// <summary>
    /// ReadAsync and WriteAsync need the raw connection and transaction, so any other session type
    /// is rejected with an ArgumentException.
    /// </summary>
    private static SqliteSession Session(IDatabaseSession session) =>
        (session as SqliteSession) ?? throw new ArgumentException("Not a SQLite session.", nameof(session));

    /// <summary>
    /// Only the Name part of the portable name is used, passed through SqliteLexer.Quote.
    /// </summary>
    private static string Name(PortableName table) => SqliteLexer.Quote(table.Name);

    public async Task<IReadOnlyList<TransferColumn>> ColumnsAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        // hidden = 0: ordinary columns only; generated columns are excluded.
        var rows = await session.QueryAsync(
            "SELECT name, type FROM pragma_table_xinfo(@t) WHERE hidden = 0 ORDER BY cid;",
            new Dictionary<string, object?> { ["t"] = table.Name }, cancellationToken).ConfigureAwait(false);
        // A column declared without a type gives a null type, kept as an empty string; ordering by
        // cid keeps declaration order, which the positional reads and writes depend on.
        return rows.Select(r => new TransferColumn((string)r["name"]!, (string?)r["type"] ?? string.Empty)).ToList();
    }

    public async Task<long> CountAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync($"SELECT count(*) AS n FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
        // count(*) always returns one row, so rows[0] exists even for an empty table;
        // Convert.ToInt64 accepts any numeric type the session returns for n.
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture);
    }

    /// <summary>Rows as plain objects from a data reader (SQLite is dynamically typed: bool/long/
    /// double/string/byte[]/null).</summary>
    public async IAsyncEnumerable<object?[]> ReadAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var s = Session(session);
        await using var command = s.Connection.CreateCommand();
        command.Transaction = s.Transaction;
        // The columns are listed in the given order, so reader ordinal i lines up with columns[i].
        command.CommandText = $"SELECT {string.Join(", ", columns.Select(c => SqliteLexer.Quote(c.Name)))} FROM {Name(table)};";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new object?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                // SQL NULL becomes a CLR null rather than DBNull, and Value turns it back into
                // DBNull on write.
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            yield return row;
        }
    }

    public async Task<long> WriteAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, IAsyncEnumerable<object?[]> rows, CancellationToken cancellationToken)
    {
        var s = Session(session);
        await using var command = s.Connection.CreateCommand();
        command.Transaction = s.Transaction;
        // Parameters are named $p0, $p1 and so on, one per column in column order.
        command.CommandText = $"INSERT INTO {Name(table)} ({string.Join(", ", columns.Select(c => SqliteLexer.Quote(c.Name)))}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))});";
        // Prepared once, re-bound per row.
        var parameters = columns.Select((_, i) => command.Parameters.Add("$p" + i, SqliteType.Text)).ToList();
        command.Prepare();
        long written = 0;
        await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Each row is expected to hold one value per column, in the same order as the
            // parameters.
            for (var i = 0; i < row.Length; i++)
            {
                // Bind an explicit storage class for each value, also for NULL.
                (parameters[i].SqliteType, parameters[i].Value) = Value(row[i]) is var (value, type) ? (type, value) : default;
            }
            // Each parameter now holds Value's pair with the type first: true binds 1 as Integer,
            // null binds DBNull as Text, a ulong reaches the IFormattable case and binds as Text,
            // and 26 hours 3 minutes 4 seconds binds as the text 26:03:04.
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The count covers rows inserted so far; an exception from any insert propagates
            // instead of returning it.
            written++;
        }
        return written;
    }

    // Explicit storage classes chosen from the CLR type of each value.
    private static (object? Value, SqliteType Type) Value(object? value) => value switch
    {
        null => (DBNull.Value, SqliteType.Text),
        bool b => ((long)(b ? 1 : 0), SqliteType.Integer),
        byte or sbyte or short or ushort or int or uint or long => (Convert.ToInt64(value, CultureInfo.InvariantCulture), SqliteType.Integer),
        float or double => (Convert.ToDouble(value, CultureInfo.InvariantCulture), SqliteType.Real),
        decimal d => (d.ToString(CultureInfo.InvariantCulture), SqliteType.Text),
        byte[] bytes => (bytes, SqliteType.Blob),
        Guid g => (g.ToString(), SqliteType.Text),
        DateTimeOffset d => (d.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture), SqliteType.Text),
        DateTime d => ((d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).ToString(d.TimeOfDay == TimeSpan.Zero && d.Kind == DateTimeKind.Unspecified
            ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture), SqliteType.Text),
        DateOnly d => (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), SqliteType.Text),
        TimeOnly t => (t.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture), SqliteType.Text),
        TimeSpan t => (((t < TimeSpan.Zero ? "-" : string.Empty) + Math.Abs((long)t.TotalHours).ToString("00", CultureInfo.InvariantCulture)
            + t.ToString("\\:mm\\:ss\\.FFFFFFF", CultureInfo.InvariantCulture)).TrimEnd('.'), SqliteType.Text),
        IFormattable f => (f.ToString(null, CultureInfo.InvariantCulture), SqliteType.Text),
        _ => (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, SqliteType.Text),
    };

    public async Task TruncateAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        await session.ExecuteAsync("PRAGMA defer_foreign_keys = ON;", null, cancellationToken).ConfigureAwait(false);
        foreach (var t in tables)
        {
            // With no WHERE clause every row is removed, and the tables may come in any order
            // while checks are deferred.
            await session.ExecuteAsync($"DELETE FROM {Name(t)};", null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// CREATE TRIGGER text saved by BeginLoadAsync and replayed by EndLoadAsync; as instance state
    /// it allows one load in progress per instance.
    /// </summary>
    private readonly List<string> suspendedTriggers = [];

    public async Task BeginLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await session.ExecuteAsync("PRAGMA defer_foreign_keys = ON;", null, cancellationToken).ConfigureAwait(false);
        suspendedTriggers.Clear();
        // Case-insensitive because SQLite compares identifiers without regard to case.
        var names = new HashSet<string>(tables.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        // Triggers with no stored sql text are skipped, as there would be nothing to recreate.
        var rows = await session.QueryAsync(
            "SELECT name, tbl_name, sql FROM main.sqlite_master WHERE type = 'trigger' AND sql IS NOT NULL;", null, cancellationToken).ConfigureAwait(false);
        foreach (var r in rows)
        {
            if (!names.Contains((string)r["tbl_name"]!))
            {
                continue;
            }
            // The text is saved before the drop so EndLoadAsync can recreate the trigger as it
            // was.
            suspendedTriggers.Add((string)r["sql"]!);
            await session.ExecuteAsync($"DROP TRIGGER {SqliteLexer.Quote((string)r["name"]!)};", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task EndLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        foreach (var sql in suspendedTriggers)
        {
            // Triggers come back only after the rows are loaded, so they did not fire for the
            // copied data.
            await session.ExecuteAsync(sql, null, cancellationToken).ConfigureAwait(false);
        }
        suspendedTriggers.Clear();
        // This ends the transaction opened by BeginLoadAsync, and the deferred foreign-key checks
        // run here.
        await session.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
