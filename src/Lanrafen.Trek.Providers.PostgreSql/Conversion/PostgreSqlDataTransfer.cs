using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.PostgreSql.Scripting;
using Npgsql;

namespace Lanrafen.Trek.Providers.PostgreSql.Conversion;

/// <summary>PostgreSQL data transfer: column metadata from <c>pg_attribute</c> (generated columns skipped),
/// streamed reads with types the client cannot hold as plain values read as text, rows loaded with
/// <c>COPY ... FROM STDIN</c> (identity values kept), user triggers suspended during the load, and
/// identity, serial and default sequences moved past the loaded values afterwards.</summary>
public sealed partial class PostgreSqlDataTransfer : IDataTransfer
{
    /// <summary>Base types read as they are; any other type (enum, domain, range, interval, network...) is read as text.</summary>
    private static readonly HashSet<string> Native = new(StringComparer.Ordinal)
    {
        "smallint", "integer", "bigint", "real", "double precision", "numeric", "boolean", "text", "character varying",
        "character", "bytea", "date", "time without time zone", "timestamp without time zone", "timestamp with time zone",
        "uuid", "json", "jsonb",
    };

    private bool ownTransaction;

    private static PostgreSqlSession Session(IDatabaseSession session) =>
        session as PostgreSqlSession ?? throw new ArgumentException("Not a PostgreSQL session.", nameof(session));

    private static string Name(PortableName table) => $"{Sql.Ident(table.Schema)}.{Sql.Ident(table.Name)}";

    private static Dictionary<string, object?> NameParameter(PortableName table) => new() { ["name"] = Name(table) };

    public async Task<IReadOnlyList<TransferColumn>> ColumnsAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        // Generated columns take no value, so they are left out.
        var rows = await session.QueryAsync(
            """
            SELECT attname AS name, format_type(atttypid, atttypmod) AS type
              FROM pg_attribute
             WHERE attrelid = to_regclass(@name) AND attnum > 0 AND NOT attisdropped AND attgenerated = ''
             ORDER BY attnum;
            """, NameParameter(table), cancellationToken).ConfigureAwait(false);
        return rows.Select(r => new TransferColumn((string)r["name"]!, (string)r["type"]!)).ToList();
    }

    public async Task<long> CountAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken)
    {
        var rows = await session.QueryAsync($"SELECT count(*) AS n FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(rows[0]["n"], CultureInfo.InvariantCulture);
    }

    public async IAsyncEnumerable<object?[]> ReadAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var s = Session(session);
        var names = string.Join(", ", columns.Select(c => Native.Contains(BaseType(c.Type)) ? Sql.Ident(c.Name) : Sql.Ident(c.Name) + "::text"));
        // CommandTimeout 0 removes the time limit, since one streaming SELECT covers the whole table.
        await using var command = new NpgsqlCommand($"SELECT {names} FROM {Name(table)};", s.Connection, s.Transaction) { CommandTimeout = 0 };
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var values = new object?[columns.Count];
            for (var i = 0; i < columns.Count; i++)
            {
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            yield return values;
        }
    }

    public async Task<long> WriteAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, IAsyncEnumerable<object?[]> rows, CancellationToken cancellationToken)
    {
        var s = Session(session);
        var types = columns.Select(c => BaseType(c.Type)).ToList();
        // COPY writes the given identity values, also into GENERATED ALWAYS columns. Each row is one
        // line of the text format, its values in the form the column's type reads.
        var writer = await s.Connection.BeginTextImportAsync(
            $"COPY {Name(table)} ({string.Join(", ", columns.Select(c => Sql.Ident(c.Name)))}) FROM STDIN;", cancellationToken).ConfigureAwait(false);
        long written = 0;
        await using (writer.ConfigureAwait(false))
        {
            var line = new StringBuilder();
            await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                line.Clear();
                for (var i = 0; i < columns.Count; i++)
                {
                    if (i > 0) line.Append('\t');
                    // A row shorter than the column list is padded with NULL.
                    var text = Text(i < row.Length ? row[i] : null, types[i]);
                    if (text is null) line.Append(@"\N");
                    else Escape(line, text);
                }
                line.Append('\n');
                await writer.WriteAsync(line, cancellationToken).ConfigureAwait(false);
                written++;
            }
        }
        return written;
    }

    /// <summary>A value as PostgreSQL's input for <paramref name="type"/> reads it; null for NULL.
    /// Times without a zone are taken as UTC.</summary>
    private static string? Text(object? value, string type) => value switch
    {
        null => null,
        bool b => type == "boolean" ? (b ? "true" : "false") : (b ? "1" : "0"),
        string text => text,
        byte[] bytes => @"\x" + Convert.ToHexString(bytes),
        Guid g => g.ToString("D"),
        DateTimeOffset d => d.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "Z",
        DateTime d => (d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "Z",
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        TimeSpan t => ((t < TimeSpan.Zero ? "-" : string.Empty) + Math.Abs((long)t.TotalHours).ToString(CultureInfo.InvariantCulture)
            + t.ToString(@"\:mm\:ss\.FFFFFFF", CultureInfo.InvariantCulture)).TrimEnd('.'),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    // The text format's escapes: backslash, and the tab, newline and carriage return that would end a field or a row.
    private static void Escape(StringBuilder line, string text)
    {
        foreach (var c in text)
        {
            _ = c switch
            {
                '\\' => line.Append(@"\\"),
                '\t' => line.Append(@"\t"),
                '\n' => line.Append(@"\n"),
                '\r' => line.Append(@"\r"),
                _ => line.Append(c),
            };
        }
    }

    public async Task TruncateAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        foreach (var table in tables)
        {
            // DELETE rather than TRUNCATE, which is refused on a table that another table's foreign
            // key references unless that table is truncated in the same statement.
            await session.ExecuteAsync($"DELETE FROM {Name(table)};", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task BeginLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        Session(session);
        // The transaction is committed in EndLoadAsync only when it was opened here. A transaction
        // the caller already had is left for the caller to finish.
        ownTransaction = !session.InTransaction;
        if (ownTransaction) await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Deferrable foreign keys are checked once every table is in (EndLoadAsync).
        await session.ExecuteAsync("SET CONSTRAINTS ALL DEFERRED;", null, cancellationToken).ConfigureAwait(false);
        foreach (var table in tables)
        {
            // The tables' own triggers do not fire on the loaded rows.
            await session.ExecuteAsync($"ALTER TABLE {Name(table)} DISABLE TRIGGER USER;", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task EndLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken)
    {
        // The deferred checks run now: a table with pending trigger events refuses ALTER TABLE.
        await session.ExecuteAsync("SET CONSTRAINTS ALL IMMEDIATE;", null, cancellationToken).ConfigureAwait(false);
        foreach (var table in tables)
        {
            await session.ExecuteAsync($"ALTER TABLE {Name(table)} ENABLE TRIGGER USER;", null, cancellationToken).ConfigureAwait(false);
            // Copied values never advance a sequence: an identity column's own sequence, and a
            // sequence a column default draws from (serial and nextval defaults).
            var sequences = await session.QueryAsync(
                """
                SELECT a.attname AS col, d.objid::regclass::text AS seq
                  FROM pg_depend d JOIN pg_attribute a ON a.attrelid = d.refobjid AND a.attnum = d.refobjsubid
                 WHERE d.classid = 'pg_class'::regclass AND d.refobjid = to_regclass(@name) AND d.deptype = 'i'
                UNION
                SELECT a.attname, d.refobjid::regclass::text
                  FROM pg_attrdef ad JOIN pg_attribute a ON a.attrelid = ad.adrelid AND a.attnum = ad.adnum
                  JOIN pg_depend d ON d.classid = 'pg_attrdef'::regclass AND d.objid = ad.oid AND d.refclassid = 'pg_class'::regclass
                  JOIN pg_class s ON s.oid = d.refobjid AND s.relkind = 'S'
                 WHERE ad.adrelid = to_regclass(@name);
                """, NameParameter(table), cancellationToken).ConfigureAwait(false);
            foreach (var row in sequences)
            {
                // Only sequences that count upward are moved, and only forward: the next value lands
                // past the loaded maximum. An empty column leaves its sequence alone.
                await session.QueryAsync(
                    $"""
                    SELECT setval(@seq::regclass, x.m)
                      FROM (SELECT max({Sql.Ident((string)row["col"]!)})::bigint AS m FROM {Name(table)}) x
                      JOIN pg_sequence s ON s.seqrelid = @seq::regclass
                     WHERE s.seqincrement > 0 AND x.m >= COALESCE(pg_sequence_last_value(@seq::regclass), s.seqstart);
                    """, new Dictionary<string, object?> { ["seq"] = row["seq"] }, cancellationToken).ConfigureAwait(false);
            }
        }

        // The flag is cleared before the commit, so a failed commit does not leave this instance
        // believing it still owns a transaction.
        if (ownTransaction)
        {
            ownTransaction = false;
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The type without its modifiers or array marks, so "character varying(20)" gives "character
    /// varying" and "timestamp(3) without time zone" gives "timestamp without time zone".
    /// </summary>
    private static string BaseType(string type) => ModifierRegex().Replace(type, string.Empty);

    [GeneratedRegex(@"\(\d+(?:,\d+)?\)|\[\]")]
    private static partial Regex ModifierRegex();
}
