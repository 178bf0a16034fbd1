namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>One column of a foreign key, from information_schema.KEY_COLUMN_USAGE.</summary>
public sealed class MySqlForeignKeyMetadata
{
    public required string TableSchema { get; init; }

    public required string TableName { get; init; }

    public required string ConstraintName { get; init; }

    public required string ColumnName { get; init; }

    public required string ReferencedTableSchema { get; init; }

    public required string ReferencedTableName { get; init; }

    public required string ReferencedColumnName { get; init; }

    /// <summary>The column's 1-based position in the key.</summary>
    public int OrdinalPosition { get; init; }
}
