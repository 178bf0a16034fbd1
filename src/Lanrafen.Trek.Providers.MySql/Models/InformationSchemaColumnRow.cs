namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>A row of information_schema.COLUMNS.</summary>
public sealed class InformationSchemaColumnRow
{
    public required string TableSchema { get; init; }

    public required string TableName { get; init; }

    public required string ColumnName { get; init; }

    public int OrdinalPosition { get; init; }

    /// <summary>The bare type, e.g. varchar.</summary>
    public required string DataTypeName { get; init; }

    /// <summary>The full type, e.g. varchar(100) or int(10) unsigned.</summary>
    public required string ColumnType { get; init; }

    public bool IsNullable { get; init; }

    public string? ColumnDefault { get; init; }

    public bool IsAutoIncrement { get; init; }

    public string Comment { get; init; } = "";
}
