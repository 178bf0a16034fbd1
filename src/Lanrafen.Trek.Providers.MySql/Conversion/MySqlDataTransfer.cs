/*
 * Copies table rows between MySQL sessions. ColumnsAsync lists a table's non-generated columns,
 * ReadAsync streams each row as portable values, and WriteAsync inserts rows in batched,
 * parameterized multi-row INSERT statements. TruncateAsync empties tables with foreign key checks
 * off. BeginLoadAsync and EndLoadAsync bracket a load: the first opens a transaction if none is
 * open and turns foreign key checks off; the second turns them back on, refuses orphan rows,
 * commits only a transaction it opened and raises auto-increment counters. The ownTransaction
 * field carries that choice from BeginLoadAsync to EndLoadAsync, so the two are called in that
 * order on the same instance.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql.Scripting;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql.Conversion;

/// <summary>Bulk rows between MySQL sessions.</summary>
public sealed partial class MySqlDataTransfer : IDataTransfer
{
    /// <summary>
    /// Upper bound on rows in one INSERT, whatever the column count.
    /// </summary>
    private const int RowsPerStatement = 500;

    /// <summary>
    /// Parameter budget for one INSERT, shared among columns: 30 columns gives 666 rows, clamped to
    /// 500; 100 columns gives 200 rows.
    /// </summary>
    private const int ParametersPerStatement = 20000;

    /// <summary>
    /// Base type names, matched case-insensitively, whose columns are read as well-known text
    /// through ST_AsText.
    /// </summary>
    private static readonly HashSet<string> Spatial = new(StringComparer.OrdinalIgnoreCase)
        { "geometry", "point", "linestring", "polygon", "multipoint", "multilinestring", "multipolygon", "geometrycollection", "geomcollection" };

    /// <summary>
    /// Estimated size, 4 MiB, at which a batch is sent even if it holds fewer rows than the row
    /// cap.
    /// </summary>
    private const long BytesPerStatement = 4L * 1024 * 1024;

    /// <summary>
    /// Set by BeginLoadAsync when it opened the transaction itself; EndLoadAsync commits only in
    /// that case and then clears it.
    /// </summary>
    private bool ownTransaction;

    /// <summary>
    /// Rejects any session of another implementation with ArgumentException; WriteAsync and
    /// BeginLoadAsync call it only for this check.
    /// </summary>
    private static MySqlSession Session(IDatabaseSession session) =>
        session as MySqlSession ?? throw new ArgumentException("Not a MySQL session.", nameof(session));

    /// <summary>
    /// Only the Name part is quoted, so each statement addresses the table in the session's current
    /// database.
    /// </summary>
    private static string Name(PortableName table) => MySqlModel.Q(table.Name);

    /// <summary>
    /// Generated columns are left out because MySQL will not take explicit values for them. Ordinal
    /// order makes index i the same column in ReadAsync and WriteAsync arrays, and the type is the
    /// full column_type, such as "int unsigned" or "char(36)".
    /// </summary>
    public async Task<IReadOnlyList<TransferColumn>> ColumnsAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync(
            """
            SELECT column_name AS name, column_type AS type
              FROM information_schema.columns
             WHERE table_schema = DATABASE() AND table_name = @t AND (generation_expression IS NULL OR generation_expression = '')
             ORDER BY ordinal_position;
            """, new Dictionary<string, object?> { ["t"] = table.Name }, cancellationToken).ConfigureAwait(false);

        return rows.Select(r => new TransferColumn(Text(r["name"]), Text(r["type"]))).ToList();
    }

    public async Task<long> CountAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync($"SELECT COUNT(*) AS n FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);

        // The driver's integer type for COUNT is converted, not cast, into a long.
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture);
    }

    public async IAsyncEnumerable<object?[]> ReadAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var mysql = Session(session);
        // Each column is aliased by its position (c0, c1, ...) and read back by ordinal, so values
        // line up with the columns list.
        var select = string.Join(", ", columns.Select((c, i) => $"{Expression(c)} AS c{i}"));
        var sql = $"SELECT {select} FROM {Name(table)};";

        // The zone switches before the query runs, so timestamps read back in UTC; null means no
        // timestamp column and nothing to restore.
        var zone = await UtcAsync(session, columns, cancellationToken).ConfigureAwait(false);
        try
        {
            // A timeout of 0 lets a long full-table read run without limit; passing the session's
            // transaction makes the read see that transaction's rows.
            await using var command = new MySqlCommand(sql, mysql.Connection, mysql.Transaction) { CommandTimeout = 0 };
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
            // A new array per row, since the consumer may keep rows after the next one is yielded.
            var values = new object?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                values[i] = Cell(reader, i, columns[i].Type);
            }

                yield return values;
            }
        }
        finally
        {
            // Runs when the reader ends, fails or is disposed early; CancellationToken.None keeps
            // a cancelled transfer from skipping the restore.
            if (zone != null) await session.ExecuteAsync("SET time_zone = @z;", new Dictionary<string, object?> { ["z"] = zone }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Spatial values come back as text, and a char(36) column is cast so the cell arrives as its
    /// stored text.
    /// </summary>
    private static string Expression(TransferColumn column)
    {
        var quoted = MySqlModel.Q(column.Name);

        if (Spatial.Contains(BaseType(column.Type)))
        {
            return $"ST_AsText({quoted})";
        }

        // A prefix test, so a type with a suffix after char(36) still matches.
        if (column.Type.StartsWith("char(36)", StringComparison.OrdinalIgnoreCase))
        {
            return $"CAST({quoted} AS CHAR)";
        }

        return quoted;
    }

    /// <summary>One cell of the current row as a portable value: NULL becomes null.</summary>
    private static object? Cell(MySqlDataReader reader, int ordinal, string type) =>
        reader.IsDBNull(ordinal) ? null : Neutral(reader.GetValue(ordinal), type);

    /// <summary>
    /// A MySqlDateTime that is not a valid DateTime, such as a zero date, becomes null. Decimals
    /// become strings, which keeps digits a .NET decimal cannot hold. Only the exact type "bit(1)"
    /// turns into a bool; wider bit columns stay ulong.
    /// </summary>
    private static object? Neutral(object? value, string type) => value switch
    {
        MySqlDateTime instant => instant.IsValidDateTime ? Timestamp(instant.GetDateTime(), type) : null,
        DateTime dateTime => Timestamp(dateTime, type),
        MySqlDecimal d => d.ToString(),
        ulong bits when type == "bit(1)" => bits != 0,
        _ => value
    };

    // A timestamp column reads back in the connection's zone; the portable value is the instant, in UTC.
    private static DateTime Timestamp(DateTime value, string type) =>
        BaseType(type) == "timestamp" ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value;

    public async Task<long> WriteAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, IAsyncEnumerable<object?[]> rows, CancellationToken cancellationToken)
    {
        Session(session);
        // The statement prefix, reused after every batch.
        var head = $"INSERT INTO {Name(table)} ({string.Join(", ", columns.Select(c => MySqlModel.Q(c.Name)))}) VALUES ";
        var perStatement = Math.Clamp(ParametersPerStatement / Math.Max(1, columns.Count), 1, RowsPerStatement);
        var sql = new StringBuilder(head);
        var parameters = new Dictionary<string, object?>();
        var written = 0L;
        var batch = 0;
        var bytes = 0L;

        // Sends the batch and resets it. Parameters get a fresh dictionary rather than a cleared
        // one, so the dictionary passed to the previous call is left as it was.
        async Task Execute()
        {
            await session.ExecuteAsync(sql.Append(';').ToString(), parameters, cancellationToken).ConfigureAwait(false);
            written += batch;
            batch = 0;
            bytes = 0;
            sql.Clear().Append(head);
            parameters = [];
        }

        // A timestamp is stored in UTC, but a row that arrives as a System.DateTime can only carry a kind of its own,
        // and the session encodes it in its own zone. With the zone at 00:00 the two agree at any offset, so the write
        // needs no use of the local clock at all.
        var zone = await UtcAsync(session, columns, cancellationToken).ConfigureAwait(false);
        try
        {
            await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
            // The first row of a batch takes no leading comma.
            sql.Append(batch == 0 ? "(" : ", (");
            for (var i = 0; i < columns.Count; i++)
            {
                // Names run p0, p1, ... within one statement and restart after each Execute.
                var parameter = "p" + parameters.Count.ToString(CultureInfo.InvariantCulture);
                // A row shorter than the column list is padded with nulls for its missing trailing
                // columns.
                var value = Value(i < row.Length ? row[i] : null, columns[i].Type);
                sql.Append(i == 0 ? "@" : ", @").Append(parameter);
                parameters[parameter] = value;
                // The byte cap keeps one packet away from its ceiling when a row is tall.
                bytes += value switch { string text => text.Length * 3L, byte[] blob => blob.Length * 2L, _ => 24L };
            }

            sql.Append(')');
            // The byte estimate is 3 per string character, 2 per blob byte and 24 for anything
            // else. With one 3000-character string per row, each row adds 9000, and 467 rows reach
            // 4,203,000, which is at or over 4,194,304, so the batch is sent after row 467.
            if (++batch >= perStatement || bytes >= BytesPerStatement) await Execute().ConfigureAwait(false);
        }

        // Sends the last partial batch; no rows means no statement and a result of 0.
        if (batch > 0) await Execute().ConfigureAwait(false);
        }
        finally
        {
            if (zone != null) await session.ExecuteAsync("SET time_zone = @z;", new Dictionary<string, object?> { ["z"] = zone }, CancellationToken.None).ConfigureAwait(false);
        }

        // Counts only rows in statements that were sent.
        return written;
    }

    /// <summary>
    /// A Guid goes to binary(16) as big-endian bytes and to any other type as its 36-character
    /// hyphenated text. A DateTimeOffset and a Local DateTime both become UTC; Utc and Unspecified
    /// DateTimes pass unchanged.
    /// </summary>
    private static object? Value(object? value, string type) => value switch
    {
        Guid guid when type == "binary(16)" => guid.ToByteArray(bigEndian: true),
        Guid guid => guid.ToString("D"),
        DateTimeOffset moment => moment.UtcDateTime,
        DateTime { Kind: DateTimeKind.Local } dateTime => dateTime.ToUniversalTime(),
        _ => value
    };

    public async Task TruncateAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        // An empty list returns before the session variable is even read.
        if (tables.Count == 0) return;

        // The old state is restored afterwards rather than set to a constant: leaving the session holding the wrong
        // value is silent and corrupts whatever the session does next.
        var rows = await session.QueryAsync("SELECT @@session.foreign_key_checks AS v;", null, cancellationToken).ConfigureAwait(false);
        var previous = Convert.ToInt64(rows[0]["v"], CultureInfo.InvariantCulture);
        await session.ExecuteAsync("SET foreign_key_checks = 0;", null, cancellationToken).ConfigureAwait(false);
        try
        {
            // With checks off, MySQL lets a table that other tables reference be truncated, so the
            // list's order does not matter.
            foreach (var table in tables)
            {
                await session.ExecuteAsync($"TRUNCATE TABLE {Name(table)};", null, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // CancellationToken.None keeps a cancelled truncation from leaving checks off.
            await session.ExecuteAsync($"SET foreign_key_checks = {previous.ToString(CultureInfo.InvariantCulture)};", null, CancellationToken.None).ConfigureAwait(false);
        }
    }

    public async Task BeginLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        Session(session);
        // A transaction the caller already opened stays theirs to commit.
        ownTransaction = !session.InTransaction;
        if (ownTransaction) await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await session.ExecuteAsync("SET foreign_key_checks = 0;", null, cancellationToken).ConfigureAwait(false);
    }

    public async Task EndLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        // Checks go back to 1, not to the value they had before BeginLoadAsync.
        await session.ExecuteAsync("SET foreign_key_checks = 1;", null, cancellationToken).ConfigureAwait(false);
        // Constraints on tables outside this load are not examined.
        var loaded = tables.Select(t => t.Name).ToHashSet(StringComparer.Ordinal);

        // MySQL does not check the rows already in a table when foreign key checks go back on, so the breakages are
        // counted here and refused by name.
        var database = Text((await session.QueryAsync("SELECT DATABASE() AS db;", null, cancellationToken).ConfigureAwait(false))[0]["db"]);
        // Ordering by ordinal_position keeps the column pairs of a composite key in step after
        // grouping.
        var constraints = (await session.QueryAsync(
            """
            SELECT table_name AS t, constraint_name AS name, column_name AS col, referenced_table_schema AS rs, referenced_table_name AS rt, referenced_column_name AS rcol
              FROM information_schema.key_column_usage
             WHERE table_schema = DATABASE() AND referenced_table_name IS NOT NULL
             ORDER BY table_name, constraint_name, ordinal_position;
            """, null, cancellationToken).ConfigureAwait(false)).Where(r => loaded.Contains(Text(r["t"])));
        foreach (var constraint in constraints.GroupBy(r => (Text(r["t"]), Text(r["name"]))))
        {
            var parts = constraint.ToList();
            var referenced = Text(parts[0]["rs"]);
            // The parent table is schema-qualified only when it lives in another database.
            var target = (string.Equals(referenced, database, StringComparison.Ordinal) ? "" : MySqlModel.Q(referenced) + ".") + MySqlModel.Q(Text(parts[0]["rt"]));
            var join = string.Join(" AND ", parts.Select(p => $"p.{MySqlModel.Q(Text(p["rcol"]))} = c.{MySqlModel.Q(Text(p["col"]))}"));
            var set = string.Join(" AND ", parts.Select(p => $"c.{MySqlModel.Q(Text(p["col"]))} IS NOT NULL"));
            // Counts child rows with no parent match. A row with any key column null is skipped,
            // as MySQL skips it: for a key on (a, b), a=1, b=NULL is not counted.
            var orphans = (await session.QueryAsync(
                $"SELECT COUNT(*) AS n FROM {MySqlModel.Q(constraint.Key.Item1)} c LEFT JOIN {target} p ON {join} WHERE p.{MySqlModel.Q(Text(parts[0]["rcol"]))} IS NULL AND {set};",
                null, cancellationToken).ConfigureAwait(false))[0]["n"];
            var count = Convert.ToInt64(orphans, CultureInfo.InvariantCulture);
            // The first constraint with orphans throws, so the commit below is not reached.
            if (count > 0) throw new MigrationException(
                $"{constraint.Key.Item1}: {count.ToString(CultureInfo.InvariantCulture)} row(s) break foreign key {constraint.Key.Item2} (no matching row in {Text(parts[0]["rt"])}). " +
                "MySQL loads with foreign key checks off and does not check those rows afterwards; fix the source data and load again.");
        }

        if (ownTransaction)
        {
            ownTransaction = false;
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        var keys = await session.QueryAsync(
            "SELECT table_name AS t, column_name AS col FROM information_schema.columns WHERE table_schema = DATABASE() AND extra LIKE '%auto_increment%';",
            null, cancellationToken).ConfigureAwait(false);
        foreach (var key in keys.Where(r => loaded.Contains(Text(r["t"]))))
        {
            var table = MySqlModel.Q(Text(key["t"]));
            var max = (await session.QueryAsync($"SELECT MAX({MySqlModel.Q(Text(key["col"]))}) AS m FROM {table};", null, cancellationToken).ConfigureAwait(false))[0]["m"];
            // An empty table's MAX is null and its counter is left alone.
            if (max is null) continue;

            // The number is a value that was read: it cannot carry a statement, and the statement cannot take it as a
            // parameter. MySQL also refuses to go below the current maximum, so this only ever moves it up.
            var next = Convert.ToDecimal(max, CultureInfo.InvariantCulture) + 1;
            // With a maximum of 41 the counter becomes 42; decimal also holds an unsigned bigint
            // maximum plus one.
            await session.ExecuteAsync($"ALTER TABLE {table} AUTO_INCREMENT = {next.ToString(CultureInfo.InvariantCulture)};", null, cancellationToken).ConfigureAwait(false);
        }
    }

    // A timestamp holds an instant and no zone, so the session says which one it is written in and reads in. The
    // session is set to UTC for the length of the transfer and its old zone is returned to be restored afterwards.
    // None of this applies to a table with no timestamp column.
    private static async Task<string?> UtcAsync(IDatabaseSession session, IReadOnlyList<TransferColumn> columns, CancellationToken cancellationToken)
    {
        // Returns null, changing nothing, when no column's base type is timestamp.
        if (!columns.Any(c => BaseType(c.Type) == "timestamp")) return null;

        var rows = await session.QueryAsync("SELECT @@session.time_zone AS z;", null, cancellationToken).ConfigureAwait(false);
        // The zone text, such as "SYSTEM" or "+02:00", is kept verbatim so it can be set back.
        var zone = Text(rows[0]["z"]);
        await session.ExecuteAsync("SET time_zone = '+00:00';", null, cancellationToken).ConfigureAwait(false);
        return zone;
    }

    private static string BaseType(string type)
    {
        // Cuts at the first parenthesis or space and lowercases: "int(11) unsigned" gives "int",
        // "TIMESTAMP(6)" gives "timestamp".
        var cut = type.IndexOfAny(['(', ' ']);
        return (cut < 0 ? type : type[..cut]).ToLowerInvariant();
    }

    /// <summary>
    /// Byte arrays decode as UTF-8, other values convert with the invariant culture, and null
    /// becomes an empty string.
    /// </summary>
    private static string Text(object? value) => value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
}
