/*
 * Carries a table's or view's schema, name, type and comment as read from the server's catalogue.
 */
namespace Lanrafen.Trek.Providers.MySql.Models;

/// <summary>A row of information_schema.TABLES.</summary>
public sealed class InformationSchemaTableRow
{
    public required string TableSchema { get; init; }

    public required string TableName { get; init; }

    public required string TableType { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when no comment is set.
    /// </summary>
    public string Comment { get; init; } = "";
}
