namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>One table or view of a database.</summary>
public sealed class TableMetadata
{
    public required string Schema { get; init; }

    public required string Name { get; init; }

    /// <summary>information_schema's table type: BASE TABLE, VIEW, SYSTEM VERSIONED, SEQUENCE.</summary>
    public required string Type { get; init; }

    public string Comment { get; init; } = "";

    /// <summary>In ordinal order.</summary>
    public List<InformationSchemaColumnRow> Columns { get; } = [];

    /// <summary>One entry per column of each foreign key, in constraint and column order.</summary>
    public List<MySqlForeignKeyMetadata> ForeignKeys { get; } = [];

    public List<TriggerMetadata> Triggers { get; } = [];
}
