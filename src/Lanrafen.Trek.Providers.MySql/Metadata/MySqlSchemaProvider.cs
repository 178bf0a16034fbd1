/*
 * Reads MySQL metadata over MySqlConnector: the database names on a server, or a full schema of
 * tables, columns, foreign keys and triggers for one connection request. LoadSchemaAsync fetches
 * column rows through a static per-identity cache, then runs the table, foreign-key and trigger
 * queries on a second connection, hands all four row sets to MySqlSchemaMapper.Map, and finally
 * moves each trigger onto its table. The cache is shared by every instance and keyed by a string
 * built from the request's config name, database name and SSH tunnel fields. Trigger placement
 * comes from the trigger's ActionOrientation and its target table from a regex over the CREATE
 * TRIGGER text, with MySqlDefinitionParser supplying the body.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Providers.MySql.Models;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql.Metadata;

public sealed class MySqlSchemaProvider : ISchemaProvider
{
    /// <summary>
    /// Static, so it is shared by all instances. The Lazy wrapper makes concurrent callers with the
    /// same identity await a single column load instead of each starting one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<(List<InformationSchemaColumnRow> Rows, bool FromCache)>>> ColumnRowsCache = new();

    public async Task<DatabaseSchemaInfo> LoadSchemaAsync(
        ConnectionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Identity example: ConfigName "prod", database "shop" and no tunnel give
        // "prod|shop|general".
        var normalizedDatabaseIdentity = BuildDatabaseIdentity(request);
        // Evicting first means this call does not reuse column rows cached by an earlier schema
        // load. A concurrent call for the same identity that adds its entry after this removal can
        // still share its pending load.
        ColumnRowsCache.TryRemove(normalizedDatabaseIdentity, out _);
        var columnRows = await GetColumnRowsAsync(request, normalizedDatabaseIdentity, cancellationToken)
            .ConfigureAwait(false);
        // The column rows were read on their own connection inside LoadColumnRowsAsync; the three
        // queries below share this one, awaited one after another.
        await using var connection = DatabaseConnectionFactory.CreateOpenConnection(request);

        var tableRows = await ExecuteTableQueryAsync(connection, cancellationToken);
        var foreignRows = await LoadForeignKeysAsync(connection, cancellationToken);
        var actionRows = await LoadTriggerActionsAsync(connection, cancellationToken);

        // The mapper receives the raw trigger definition strings. AttachTriggers then takes the
        // mapped schema's Triggers list and moves each resolvable entry onto its table.
        var schema = MySqlSchemaMapper.Map(tableRows, columnRows.Rows, actionRows, foreignRows);
        return AttachTriggers(schema);
    }

    public async Task<IReadOnlyCollection<string>> LoadDatabasesAsync(
        ConnectionRequest request,
        CancellationToken cancellationToken = default)
    {
        await using var connection = DatabaseConnectionFactory.CreateOpenConnection(request);

        return await LoadDatabasesAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyCollection<string>> LoadDatabasesAsync(
        MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(
            "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME",
            connection);

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

        var databaseNames = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Order is whatever the ORDER BY SCHEMA_NAME clause yields; nothing is filtered out
            // here.
            databaseNames.Add(reader.GetString(0));
        }

        return databaseNames;
    }

    private static async Task<InformationSchemaTableRow[]> ExecuteTableQueryAsync(
        MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command =
            new MySqlCommand(MySqlMetadataQueries.SelectTablesWithComments, connection);

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

        var tables = new List<InformationSchemaTableRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // A NULL comment in column 3 becomes an empty string, so Comment is never null; the
            // other three columns are read as non-null strings.
            tables.Add(new InformationSchemaTableRow
            {
                TableSchema = reader.GetString(0),
                TableName = reader.GetString(1),
                TableType = reader.GetString(2),
                Comment = reader.IsDBNull(3) ? "" : reader.GetString(3)
            });
        }

        // Copies the list into an array, as the return type requires.
        return [.. tables];
    }

    private static async Task<List<InformationSchemaColumnRow>> LoadColumnsAsync(
        MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command =
            new MySqlCommand(MySqlMetadataQueries.SelectColumnsWithComments, connection);

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

        var columns = new List<InformationSchemaColumnRow>();

        while (await reader.ReadAsync(cancellationToken))
        {
            // Columns are read by position, so this mapping depends on the column order of
            // SelectColumnsWithComments.
            columns.Add(new InformationSchemaColumnRow
            {
                TableSchema = reader.GetString(0),
                TableName = reader.GetString(1),
                ColumnName = reader.GetString(2),
                OrdinalPosition = Convert.ToInt32(reader.GetValue(3)),
                DataTypeName = reader.GetString(4),
                ColumnType = reader.GetString(5),
                IsNullable = string.Equals(reader.GetString(6), "YES", StringComparison.OrdinalIgnoreCase),
                ColumnDefault = reader.IsDBNull(7) ? null : reader.GetString(7),
                IsAutoIncrement =
                    reader.GetString(8).Contains("auto_increment", StringComparison.OrdinalIgnoreCase),
                Comment = reader.IsDBNull(9) ? "" : reader.GetString(9)
            });
        }

        return columns;
    }

    private static async Task<IReadOnlyCollection<string>> LoadTriggerActionsAsync(
        MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command =
            new MySqlCommand(MySqlMetadataQueries.SelectTriggerActions, connection);

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

        var actions = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Rows with a NULL definition are dropped, so the result can hold fewer entries than
            // the query returned.
            if (!reader.IsDBNull(0))
            {
                actions.Add(reader.GetString(0));
            }
        }

        return actions;
    }

    private static async Task<IReadOnlyCollection<MySqlForeignKeyMetadata>> LoadForeignKeysAsync(
        MySqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(MySqlMetadataQueries.SelectForeignKeys, connection);

        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

        var foreignKeys = new List<MySqlForeignKeyMetadata>();

        while (await reader.ReadAsync(cancellationToken))
        {
            // Rows are kept as returned, one object each, with no grouping by ConstraintName.
            foreignKeys.Add(new MySqlForeignKeyMetadata
            {
                TableSchema = reader.GetString(0),
                TableName = reader.GetString(1),
                ConstraintName = reader.GetString(2),
                ColumnName = reader.GetString(3),
                ReferencedTableSchema = reader.GetString(4),
                ReferencedTableName = reader.GetString(5),
                ReferencedColumnName = reader.GetString(6),
                OrdinalPosition = Convert.ToInt32(reader.GetValue(7))
            });
        }

        return foreignKeys;
    }

    private static DatabaseSchemaInfo AttachTriggers(DatabaseSchemaInfo schema)
    {
        var parser = new MySqlDefinitionParser();
        // Keys are names with backticks removed and trimmed, compared ignoring case, and each maps
        // back to the exact Name. Two tables whose names are equal under that comparison make
        // ToDictionary throw.
        var tableNamesByName = schema.Tables.ToDictionary(
            table => NormalizeName(table.Name),
            table => table.Name,
            StringComparer.OrdinalIgnoreCase);

        var unresolvedTriggers = new List<TriggerMetadata>();

        foreach (var trigger in schema.Triggers)
        {
            // Parsing is independent of the table lookup below. A definition the parser rejects
            // returns an empty body, yet it is still attached if the regex finds its table.
            var parsed = parser.ParseTriggerDefinition(trigger.ActionDefinition);

            var targetTableName = ResolveTriggerTargetTableName(trigger.ActionDefinition, tableNamesByName);
            if (targetTableName is null)
            {
                // Triggers with no matching table, or with an orientation other than BEFORE/AFTER,
                // stay in the schema-level list instead of being dropped.
                unresolvedTriggers.Add(trigger);
                continue;
            }

            var placement = ResolveTriggerPlacement(trigger.ActionOrientation);
            if (placement is null)
            {
                unresolvedTriggers.Add(trigger);
                continue;
            }

            // Exact match is safe here because the dictionary values are the tables' own Name
            // strings.
            var table = schema.Tables.First(candidate => candidate.Name == targetTableName);
            // Mutates the table's Triggers collection in place. The record copy below replaces
            // only the top-level Triggers list and leaves the tables shared.
            table.Triggers.Add(new TriggerMetadata
            {
                Name = trigger.Name,
                ActionDefinition = parsed.BodyDefinition,
                Placement = placement.Value,
                TableName = targetTableName
            });
        }

        return schema with
        {
            Triggers = unresolvedTriggers,
        };
    }

    /// <summary>
    /// Trimming and upper-casing make " before " and "Before" both resolve; anything else yields
    /// null.
    /// </summary>
    private static TriggerPlacement? ResolveTriggerPlacement(string actionOrientation) =>
        actionOrientation.Trim().ToUpperInvariant() switch
        {
            "BEFORE" => TriggerPlacement.Before,
            "AFTER" => TriggerPlacement.After,
            _ => null
        };

    private static string? ResolveTriggerTargetTableName(
        string actionDefinition,
        IReadOnlyDictionary<string, string> tableNamesByName)
    {
        // Anchored at the start of the text. DEFINER must be a single token without whitespace,
        // and the trigger name may be backtick-quoted with doubled backticks or a bare word. The
        // capture takes the target name with an optional schema part.
        var targetTokenMatch = Regex.Match(
            actionDefinition,
            @"\A\s*CREATE\s+(?:DEFINER\s*=\s*\S+\s+)?TRIGGER\s+(?:`(?:``|[^`])*`|[A-Za-z0-9_$]+)\s+(?:BEFORE|AFTER)\s+(?:INSERT|UPDATE|DELETE)\s+ON\s+(?<qualifiedName>`?[A-Za-z0-9_$]+`?(?:\s*\.\s*`?[A-Za-z0-9_$]+`?)*)",
            RegexOptions.IgnoreCase);

        if (!targetTokenMatch.Success)
        {
            return null;
        }

        var qualifiedName = targetTokenMatch.Groups["qualifiedName"].Value;
        // Example: "`shop` . `orders`" becomes "shop.orders" and then "orders", so the schema
        // qualifier is ignored and the lookup uses the bare table name, ignoring case.
        var sanitized = Regex.Replace(qualifiedName, @"\s", "").Replace("`", "");
        var identifier = sanitized.Split('.').Last();

        return tableNamesByName.GetValueOrDefault(identifier);
    }

    private static string NormalizeName(string value) =>
        value.Replace("`", "").Trim();

    private static string BuildDatabaseIdentity(ConnectionRequest request)
    {
        // Without a ConfigName, the identity falls back to machine, OS user and server:port, so
        // different users or hosts do not share a key.
        var configName = string.IsNullOrWhiteSpace(request.ConfigName)
            ? $"{Environment.MachineName}-{Environment.UserName}-{request.Server}:{request.Port}"
            : request.ConfigName.Trim();

        var sshIdentityComponent = SshIdentityComponent(request.SshTunnelName, request.SshTunnelId);

        var combined = $"{configName}|{request.DatabaseName}|{sshIdentityComponent}";
        var normalized = string.IsNullOrWhiteSpace(combined)
            ? $"general|{request.DatabaseName}"
            : combined;
        // Capping keeps keys at 128 characters. Longer identities that agree in their first 128
        // characters share a cache entry.
        return CapLength(normalized);
    }

    private static string SshIdentityComponent(string tunnelName, string tunnelId)
    {
        // Example: both blank gives "general", name "jump" with id "7" gives "jump-7", and a
        // single non-blank value is used alone.
        if (string.IsNullOrWhiteSpace(tunnelName) && string.IsNullOrWhiteSpace(tunnelId))
        {
            return "general";
        }

        var identityComponent = string.IsNullOrWhiteSpace(tunnelName)
            ? tunnelId
            : string.IsNullOrWhiteSpace(tunnelId)
                ? tunnelName
                : $"{tunnelName}-{tunnelId}";
        return identityComponent.Trim();
    }

    private static string CapLength(string identity)
    {
        const int maxLen = 128;
        if (identity.Length <= maxLen)
        {
            return identity;
        }
        // TrimEnd can shorten the result below 128 when the cut lands after whitespace.
        return identity[..maxLen].TrimEnd();
    }

    private static Task<(List<InformationSchemaColumnRow> Rows, bool FromCache)> GetColumnRowsAsync(
        ConnectionRequest request,
        string databaseIdentity,
        CancellationToken cancellationToken)
    {
        // GetOrAdd may run the factory more than once under contention, but only the stored Lazy
        // is kept. ExecutionAndPublication lets only its Value start the load, using the request
        // and token of the caller that created it.
        var lazy = ColumnRowsCache.GetOrAdd(
            databaseIdentity,
            _ => new Lazy<Task<(List<InformationSchemaColumnRow> Rows, bool FromCache)>>(
                () => LoadColumnRowsAsync(request, cancellationToken),
                LazyThreadSafetyMode.ExecutionAndPublication));

        return lazy.Value;
    }

    private static async Task<(List<InformationSchemaColumnRow> Rows, bool FromCache)> LoadColumnRowsAsync(
        ConnectionRequest request,
        CancellationToken cancellationToken)
    {
        await using var connection = DatabaseConnectionFactory.CreateOpenConnection(request);
        var rows = await LoadColumnsAsync(connection, cancellationToken).ConfigureAwait(false);
        // Loads from here always report FromCache as false.
        return (rows, FromCache: false);
    }
}
