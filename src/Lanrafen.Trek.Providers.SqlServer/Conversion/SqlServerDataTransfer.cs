/*
 * Moves table data into and out of SQL Server for a conversion pipeline. ColumnsAsync lists
 * insertable columns with their rebuilt type names, in column order. ReadAsync streams rows as
 * object arrays in that order, and WriteAsync bulk-copies the same arrays in batches. A load is
 * bracketed: TruncateAsync disables constraints and empties the target tables, and EndLoadAsync
 * re-enables them with checking. EndLoadAsync then advances identities and sequences past the
 * copied values so later inserts do not collide with them.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.SqlServer.Scripting;
using Microsoft.Data.SqlClient;

namespace Lanrafen.Trek.Providers.SqlServer.Conversion;

/// <summary>SQL Server data transfer: spatial, hierarchyid and SQL_VARIANT columns are read as text;
/// rows are bulk-copied with identity values and nulls kept; computed columns are skipped.
/// Identities and sequences are reseeded after load.</summary>
public sealed partial class SqlServerDataTransfer : IDataTransfer
{
    /// <summary>
    /// Used both as SqlBulkCopy's batch size and as the threshold at which WriteAsync flushes its
    /// buffer, so each flush is sent as one server batch.
    /// </summary>
    private const int BatchSize = 5_000;

    /// <summary>
    /// ReadAsync and WriteAsync need the underlying SqlConnection for a streaming reader and
    /// SqlBulkCopy; any other session type throws ArgumentException.
    /// </summary>
    private static SqlConnection Connection(IDatabaseSession session) =>
        session as SqlServerSession is { } native ? native.Connection
            : throw new ArgumentException("Not a SQL Server session.", nameof(session));

    /// <summary>
    /// The quoted schema.table form is spliced into SQL text and also passed to OBJECT_ID as a
    /// parameter value.
    /// </summary>
    private static string Name(PortableName table) => $"{Sql.Quote(table.Schema)}.{Sql.Quote(table.Name)}";

    public async Task<IReadOnlyList<TransferColumn>> ColumnsAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        // The graph_type filter is only appended when the compatibility check reports graph table
        // support, so the column is referenced only on such servers.
        var graph = await SqlServerCompatibility.HasGraphTablesAsync(session, cancellationToken).ConfigureAwait(false) ? " AND c.graph_type IS NULL" : string.Empty;
        // Ordering by column_id fixes the positional layout shared by the row arrays in ReadAsync
        // and WriteAsync; computed columns are excluded because they cannot be inserted.
        var rows = await session.QueryAsync(
            "SELECT c.name, ts.name AS type_schema, t.name AS type_name, t.is_user_defined, c.max_length, c.precision, c.scale\n"
            + $"FROM sys.columns c\nJOIN sys.types t ON t.user_type_id = c.user_type_id\nJOIN sys.schemas ts ON ts.schema_id = t.schema_id\nWHERE c.object_id = OBJECT_ID(@name) AND c.is_computed = 0{graph}\nORDER BY c.column_id;",
            new Dictionary<string, object?> { ["name"] = Name(table) }, cancellationToken).ConfigureAwait(false);
        return rows.Select(r =>
        {
            var name = (string)r["name"]!;
            var schema = (string)r["type_schema"]!;
            var type = (string)r["type_name"]!;
            // The pattern test turns a null or non-boolean value into false rather than throwing.
            var userDefined = r["is_user_defined"] is true;
            var maxLength = Convert.ToInt32(r["max_length"], CultureInfo.InvariantCulture);
            var precision = Convert.ToInt32(r["precision"], CultureInfo.InvariantCulture);
            var scale = Convert.ToInt32(r["scale"], CultureInfo.InvariantCulture);
            // ReadAsync and WriteAsync switch on this rebuilt type string.
            return new TransferColumn(name, Scripting.SqlServerModel.TypeName(schema, type, userDefined, maxLength, precision, scale));
        }).ToList();
    }

    public async Task<long> CountAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        // COUNT_BIG returns bigint, so row counts beyond the int range are not truncated.
        var rows = await session.QueryAsync($"SELECT COUNT_BIG(*) AS n FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture);
    }

    public async IAsyncEnumerable<object?[]> ReadAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Types the client may not read directly are converted to text on the server; for example,
        // a geography column Shape is selected as [Shape].STAsText(), which yields well-known
        // text.
        var names = string.Join(", ", columns.Select(c => c.Type.ToLowerInvariant() switch
        {
            "geography" or "geometry" => $"{Sql.Quote(c.Name)}.STAsText()",
            "hierarchyid" => $"{Sql.Quote(c.Name)}.ToString()",
            "sql_variant" => $"CONVERT(nvarchar(max), {Sql.Quote(c.Name)})",
            _ => Sql.Quote(c.Name)
        }));
        await using var command = Connection(session).CreateCommand();
        command.CommandText = $"SELECT {names} FROM {Name(table)};";
        // Zero disables the command timeout, so long full-table reads are not cut off.
        command.CommandTimeout = 0;
        // SequentialAccess requires columns to be read in ascending order, which the inner loop
        // does, and avoids buffering large values.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A fresh array per row, since the consumer may keep earlier rows while later ones are
            // read.
            var values = new object?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                // DBNull is turned into null so consumers see one representation of a missing
                // value.
                values[i] = await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false) ? null : reader.GetValue(i);
            }
            yield return values;
        }
    }

    public async Task<long> WriteAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, IAsyncEnumerable<object?[]> rows, CancellationToken cancellationToken)
    {
        // SqlBulkCopy cannot insert TIMESTAMP/ROWVERSION — map only the other columns.
        var keep = Enumerable.Range(0, columns.Count).Where(i => columns[i].Type is not "timestamp" and not "rowversion").ToList();
        // KeepIdentity inserts the source identity values instead of generating new ones, and
        // KeepNulls stores nulls instead of applying column defaults.
        using var bulk = new SqlBulkCopy(Connection(session), SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls, null)
        {
            DestinationTableName = Name(table),
            BatchSize = BatchSize,
            BulkCopyTimeout = 0
        };
        // Columns are typed object so any value passes through; SqlBulkCopy converts to the
        // destination types on write.
        using var data = new DataTable();
        foreach (var i in keep)
        {
            data.Columns.Add(columns[i].Name, typeof(object));
            // Mapping by name means the buffer's column order need not match the destination
            // table.
            bulk.ColumnMappings.Add(columns[i].Name, columns[i].Name);
        }
        long written = 0;
        await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Source positions from keep pick values out of the full row, so excluded columns are
            // dropped.
            data.Rows.Add(keep.Select(i => Value(row[i], columns[i].Type)).ToArray());
            // Each full batch is flushed and the buffer cleared for reuse.
            if (data.Rows.Count >= BatchSize)
            {
                await bulk.WriteToServerAsync(data, cancellationToken).ConfigureAwait(false);
                written += data.Rows.Count;
                data.Clear();
            }
        }
        // Sends the final partial batch; for example, 12,345 rows flush as 5,000, 5,000 and then
        // 2,345 here.
        if (data.Rows.Count > 0)
        {
            await bulk.WriteToServerAsync(data, cancellationToken).ConfigureAwait(false);
            written += data.Rows.Count;
        }
        return written;
    }

    /// <summary>
    /// Normalizes a value for its target column type. Null becomes DBNull. A DateTime bound for
    /// datetimeoffset is converted to UTC, with Unspecified kind treated as already UTC. A
    /// DateTimeOffset bound for datetime2, datetime or smalldatetime becomes its UTC clock time.
    /// DateOnly becomes midnight of that date, and TimeOnly becomes a TimeSpan. Character targets
    /// get invariant-culture text, so 1.5 becomes "1.5".
    /// </summary>
    private static object Value(object? value, string type)
    {
        if (value is null)
        {
            return DBNull.Value;
        }
        var lower = type.ToLowerInvariant();
        return value switch
        {
            DateTime date when lower.StartsWith("datetimeoffset", StringComparison.Ordinal) => new DateTimeOffset(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime()),
            DateTimeOffset offset when lower.StartsWith("datetime2", StringComparison.Ordinal) || lower is "datetime" or "smalldatetime" => offset.UtcDateTime,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            TimeOnly tod => tod.ToTimeSpan(),
            _ when lower.StartsWith("nvarchar", StringComparison.Ordinal) || lower.StartsWith("varchar", StringComparison.Ordinal) || lower.StartsWith("nchar", StringComparison.Ordinal) || lower.StartsWith("char", StringComparison.Ordinal) => value is string text ? text : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => value
        };
    }

    public async Task TruncateAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        // Constraints on every listed table are disabled before any rows are deleted, so foreign
        // keys between the listed tables do not dictate a delete order.
        foreach (var table in tables)
        {
            await session.ExecuteAsync($"ALTER TABLE {Name(table)} NOCHECK CONSTRAINT ALL;", null, cancellationToken).ConfigureAwait(false);
        }
        foreach (var table in tables)
        {
            // DELETE is used because TRUNCATE TABLE is refused on a table referenced by a foreign
            // key, even a disabled one.
            await session.ExecuteAsync($"DELETE FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Nothing to prepare here; constraints are disabled in TruncateAsync.
    /// </summary>
    public Task BeginLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task EndLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        foreach (var table in tables)
        {
            // WITH CHECK re-validates the loaded rows, so data that breaks a foreign key or check
            // constraint fails at this point.
            await session.ExecuteAsync($"ALTER TABLE {Name(table)} WITH CHECK CHECK CONSTRAINT ALL;", null, cancellationToken).ConfigureAwait(false);
            var identityColumns = await session.QueryAsync("SELECT 1 AS x FROM sys.identity_columns WHERE object_id = OBJECT_ID(@name);",
                new Dictionary<string, object?> { ["name"] = Name(table) }, cancellationToken).ConfigureAwait(false);
            if (identityColumns.Count > 0)
            {
                // With no new seed value, CHECKIDENT raises the current identity to the column's
                // maximum when it is lower; the name is embedded as a string literal with single
                // quotes doubled.
                await session.ExecuteAsync($"DBCC CHECKIDENT (N'{Name(table).Replace("'", "''", StringComparison.Ordinal)}') WITH NO_INFOMSGS;", null, cancellationToken).ConfigureAwait(false);
            }
        }
        // Sequence continuity: values inserted into sequence-default columns (bulk
        // copy preserves them) never advance the sequence; without this the target
        // reissues colliding values on the next NEXT VALUE FOR.
        var defaults = await session.QueryAsync(
            "SELECT s.name AS table_schema, o.name AS table_name, c.name AS column_name, dc.definition\n"
            + "FROM sys.default_constraints dc\n"
            + "JOIN sys.objects o ON o.object_id = dc.parent_object_id\n"
            + "JOIN sys.schemas s ON s.schema_id = o.schema_id\n"
            + "JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id\n"
            + "WHERE dc.definition LIKE '%NEXT VALUE FOR%';", null, cancellationToken).ConfigureAwait(false);
        foreach (var row in defaults)
        {
            var table = new PortableName((string)row["table_schema"]!, (string)row["table_name"]!);
            // Sequence defaults on tables outside this load are left untouched.
            if (!tables.Any(t => t.Key == table.Key))
            {
                continue;
            }
            // Extracts the sequence name, optionally schema-qualified and bracketed, from the
            // default definition.
            var match = SequenceRegex().Match((string)row["definition"]!);
            if (!match.Success)
            {
                continue;
            }
            var max = await session.QueryAsync($"SELECT MAX({Sql.Quote((string)row["column_name"]!)}) AS m FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
            // An empty table, or a column holding only nulls, needs no advance.
            if (max[0]["m"] is not { } value)
            {
                continue;
            }
            var sequence = match.Groups["seq"].Value;
            var info = (await session.QueryAsync("SELECT CAST(start_value AS bigint) AS start_value, CAST(increment AS bigint) AS increment, CAST(last_used_value AS bigint) AS last_used FROM sys.sequences WHERE object_id = OBJECT_ID(@name);",
                new Dictionary<string, object?> { ["name"] = sequence }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
            // Only sequences with a positive increment are handled.
            if (info is null || Convert.ToInt64(info["increment"], CultureInfo.InvariantCulture) <= 0)
            {
                continue;
            }
            var step = Convert.ToInt64(info["increment"], CultureInfo.InvariantCulture);
            // A null last_used_value means the sequence has never issued a value, so its next
            // value is start_value.
            var next = info["last_used"] is { } last ? Convert.ToInt64(last, CultureInfo.InvariantCulture) + step
                : Convert.ToInt64(info["start_value"], CultureInfo.InvariantCulture);
            var max64 = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (next <= max64)
            {
                // Counts how many values must be consumed to pass max; for example, with next 101,
                // step 10 and max 250, (250 - 101) / 10 + 1 = 15 values (101 through 241) are
                // taken, leaving the next value at 251.
                var count = (max64 - next) / step + 1;
                // Reserving a range advances the sequence by count values; the returned first
                // value is not used.
                await session.ExecuteAsync("DECLARE @first sql_variant; EXEC sys.sp_sequence_get_range @sequence_name = @name, @range_size = @count, @range_first_value = @first OUTPUT;",
                    new Dictionary<string, object?> { ["name"] = sequence, ["count"] = count }, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Each name part is either bracketed or a run of word characters, with at most one dot, so
    /// both seq and [dbo].[seq] match.
    /// </summary>
    [GeneratedRegex(@"NEXT\s+VALUE\s+FOR\s+(?<seq>(?:\[[^\]]+\]|\w+)(?:\.(?:\[[^\]]+\]|\w+))?)", RegexOptions.IgnoreCase)]
    private static partial Regex SequenceRegex();
}
