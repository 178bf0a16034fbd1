using System.Text.RegularExpressions;
using Lanrafen.Trek.Providers.MySql.Models;

namespace Lanrafen.Trek.Providers.MySql.Metadata;

/// <summary>Puts information_schema rows together into a <see cref="DatabaseSchemaInfo"/>.</summary>
internal static partial class MySqlSchemaMapper
{
    /// <summary>
    /// Each table gets its columns and foreign keys; rows of tables not listed are dropped. Triggers are
    /// returned apart, as read (CREATE TRIGGER text), for the caller to attach.
    /// </summary>
    public static DatabaseSchemaInfo Map(
        IReadOnlyCollection<InformationSchemaTableRow> tableRows,
        IReadOnlyCollection<InformationSchemaColumnRow> columnRows,
        IReadOnlyCollection<string> triggerActions,
        IReadOnlyCollection<MySqlForeignKeyMetadata> foreignKeys)
    {
        var tables = tableRows.Select(row => new TableMetadata
        {
            Schema = row.TableSchema,
            Name = row.TableName,
            Type = row.TableType,
            Comment = row.Comment,
        }).ToList();
        var byName = tables.ToDictionary(table => (table.Schema, table.Name));

        foreach (var column in columnRows.OrderBy(column => column.OrdinalPosition))
        {
            if (byName.TryGetValue((column.TableSchema, column.TableName), out var table))
            {
                table.Columns.Add(column);
            }
        }

        foreach (var foreignKey in foreignKeys)
        {
            if (byName.TryGetValue((foreignKey.TableSchema, foreignKey.TableName), out var table))
            {
                table.ForeignKeys.Add(foreignKey);
            }
        }

        return new DatabaseSchemaInfo
        {
            Tables = tables,
            Triggers = triggerActions.Select(Trigger).ToList(),
        };
    }

    /// <summary>Name and timing (BEFORE or AFTER) are read from the statement; empty when it has none.</summary>
    private static TriggerMetadata Trigger(string definition)
    {
        var match = TriggerHeadRegex().Match(definition);
        return new TriggerMetadata
        {
            Name = match.Success ? match.Groups["name"].Value.Replace("``", "`", StringComparison.Ordinal) : string.Empty,
            ActionDefinition = definition,
            ActionOrientation = match.Success ? match.Groups["timing"].Value : string.Empty,
        };
    }

    [GeneratedRegex(@"\A\s*CREATE\s+(?:DEFINER\s*=\s*\S+\s+)?TRIGGER\s+(?:`(?<name>(?:``|[^`])*)`|(?<name>[A-Za-z0-9_$]+))\s+(?<timing>BEFORE|AFTER)\b", RegexOptions.IgnoreCase)]
    private static partial Regex TriggerHeadRegex();
}
