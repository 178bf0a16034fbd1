namespace Lanrafen.Trek.Conversion;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;

/// <summary>
/// Streams rows from a source connection to a target connection one table at a time, with referenced
/// tables copied before the tables that point at them.
/// </summary>
public static class DataCopier
{
    public static async Task<IReadOnlyList<TableCopy>> CopyAsync(
        ConversionContext ctx, IDataTransfer source, IDatabaseSession sourceSession,
        IDataTransfer target, IDatabaseSession targetSession, CopyOptions options,
        Action<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var order = Order([.. ctx.Schema.Tables.Where(t => options.Include(t.Name))]);

        var targetTables = order.Select(t => ctx.TargetName(t.Name)).ToList();
        // Truncate in reverse order so that tables pointing at others are emptied before the
        // tables they reference.
        if (options.Truncate)
            await target.TruncateAsync(targetSession, [.. Enumerable.Reverse(targetTables)], cancellationToken).ConfigureAwait(false);
        // Without truncating, the target tables must be empty: rows are loaded, never merged.
        else
            foreach (var table in targetTables)
                if (await target.CountAsync(targetSession, table, cancellationToken).ConfigureAwait(false) > 0)
                    throw new MigrationException($"{table} is not empty: copy into empty tables, or empty them first (--truncate).");
        // The target prepares for the bulk load after the truncate and finishes it after the rows.
        await target.BeginLoadAsync(targetSession, targetTables, cancellationToken).ConfigureAwait(false);

        var results = new List<TableCopy>();
        foreach (var table in order)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var targetTable = ctx.TargetName(table.Name);
            var sourceColumns = await source.ColumnsAsync(sourceSession, table.Name, cancellationToken).ConfigureAwait(false);
            var targetColumns = await target.ColumnsAsync(targetSession, targetTable, cancellationToken).ConfigureAwait(false);
            // Throws if the target reports two columns with the same name.
            var byName = targetColumns.ToDictionary(c => c.Name);

            // Source names go through ctx.Names before lookup; source columns with no match are
            // skipped, and target columns with no source column get no value.
            var pairs = sourceColumns
                .Select(c => (Source: c, Target: byName.GetValueOrDefault(ctx.Names.Name(c.Name))))
                .ToList();
            // These two lists are filtered from the same pairs, so they stay the same length and
            // position i in one matches position i in the other.
            var copyColumns = pairs.Where(p => p.Target is not null).Select(p => p.Source).ToList();
            var targetColumnsList = pairs.Where(p => p.Target is not null).Select(p => p.Target!).ToList();
            var skipped = pairs.Where(p => p.Target is null).Select(p => p.Source.Name).ToList();

            progress?.Invoke($"copying {table.Name} → {targetTable}");

            var rows = source.ReadAsync(sourceSession, table.Name, copyColumns, cancellationToken);
            var targetRows = await target.WriteAsync(targetSession, targetTable, targetColumnsList,
                Arrays(rows, cancellationToken), cancellationToken).ConfigureAwait(false);

            // The source is counted after the write, so rows changed during the copy can make the
            // two counts differ.
            var sourceRows = await source.CountAsync(sourceSession, table.Name, cancellationToken).ConfigureAwait(false);
            results.Add(new TableCopy(table.Name, targetTable, sourceRows, targetRows, skipped));
        }

        await target.EndLoadAsync(targetSession, targetTables, cancellationToken).ConfigureAwait(false);
        return results;
    }

    /// <summary>Yields each row with every collection cell other than text and binary replaced by its JSON text.</summary>
    private static async IAsyncEnumerable<object[]> Arrays(IAsyncEnumerable<object[]> rows,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var row in rows.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            // Cells are replaced in the row array itself rather than in a copy.
            for (var i = 0; i < row.Length; i++)
                if (row[i] is System.Collections.IEnumerable cells and not string and not byte[])
                    row[i] = JsonSerializer.Serialize(cells);
            yield return row;
        }
    }

    /// <summary>
    /// References-first ordering: a table sorts after every table it has a foreign key into.
    /// <para>
    /// Foreign keys into tables outside the list are ignored. Self-references and cycles are broken by
    /// skipping any table that is already being visited, so every table appears exactly once.
    /// </para>
    /// </summary>
    public static List<PortableTable> Order(List<PortableTable> tables)
    {
        // Throws if two tables share a key.
        var byKey = tables.ToDictionary(t => t.Name.Key);
        var result = new List<PortableTable>();
        var state = new Dictionary<string, int>(); // 1 in progress, 2 done

        void Visit(PortableTable t)
        {
            // A table still in progress also returns here, which breaks cycles: with A→B and B→A,
            // visiting A gives [B, A].
            if (state.ContainsKey(t.Name.Key)) return;
            state[t.Name.Key] = 1;
            foreach (var fk in t.ForeignKeys)
                if (byKey.TryGetValue(fk.Referenced.Key, out var parent) && !state.ContainsKey(parent.Name.Key))
                    Visit(parent);
            state[t.Name.Key] = 2;
            result.Add(t);
        }

        foreach (var t in tables) Visit(t);
        return result;
    }
}

/// <summary>The outcome of copying one table.</summary>
public sealed record TableCopy(PortableName Source, PortableName Target, long SourceRows, long TargetRows, IReadOnlyList<string> Skipped);
