using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Conversion;

/// <summary>
/// Moves rows between two databases - each side speaking its own provider, so this crosses platforms. Rows travel as positional values in the column order both sides agreed on; nothing is buffered whole, so a large table crosses in bounded memory.
/// </summary>
public interface IDataTransfer
{
    /// <summary>The columns to move, in the order both sides will use.</summary>
    Task<IReadOnlyList<TransferColumn>> ColumnsAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken);

    /// <summary>Row count, for progress reporting.</summary>
    Task<long> CountAsync(IDatabaseSession session, PortableName table, CancellationToken cancellationToken);

    /// <summary>The table's rows as positional values in <paramref name="columns"/> order.</summary>
    IAsyncEnumerable<object?[]> ReadAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, CancellationToken cancellationToken);

    /// <summary>Loads the rows; returns the number written.</summary>
    Task<long> WriteAsync(IDatabaseSession session, PortableName table, IReadOnlyList<TransferColumn> columns, IAsyncEnumerable<object?[]> rows, CancellationToken cancellationToken);

    /// <summary>Empties the listed tables - loading replaces the content rather than merging into it.</summary>
    Task TruncateAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken);

    /// <summary>Prepares the tables for a fast bulk load, after <see cref="TruncateAsync"/> and before the rows.</summary>
    Task BeginLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken);

    /// <summary>Finishes a fast bulk load, after the rows.</summary>
    Task EndLoadAsync(IDatabaseSession session, IReadOnlyList<PortableName> tables, CancellationToken cancellationToken);
}
