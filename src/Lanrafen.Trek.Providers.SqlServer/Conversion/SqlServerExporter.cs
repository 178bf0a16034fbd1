/*
 * Reads the SQL Server catalog model and converts it into a portable schema of tables, sequences,
 * alias-type domains and T-SQL modules kept as text. Features with no portable form are added to
 * the schema's warnings, and the object itself is still converted where possible. Three extra
 * catalog queries supply table and column descriptions, the parent tables of triggers, and the
 * result columns of table-valued functions. Each query result is keyed by a case-insensitive
 * "schema.name" string, so lookups only match when PortableName formats itself that way.
 */
using System.Globalization;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.SqlServer.Scripting;

namespace Lanrafen.Trek.Providers.SqlServer.Conversion;

/// <summary>Exports a SQL Server schema as a <see cref="PortableSchema"/>, reading T-SQL bodies as text.</summary>
public sealed class SqlServerExporter : ISchemaExporter
{
    public async Task<PortableSchema> ExportAsync(IDatabaseSession session, ExportOptions options, CancellationToken cancellationToken)
    {
        // The exclusion predicate is given the catalog name converted to a PortableName, so
        // exclusion rules in the options are written in portable naming.
        var model = await SqlServerModel.ReadAsync(
            session, options.StateSchema, name => options.Excluded(new PortableName(name.Schema, name.Name)), cancellationToken).ConfigureAwait(false);

        // Case sensitivity is inferred from the default collation name:
        // "SQL_Latin1_General_CP1_CI_AS" contains "_CI" and gives true, while a "_CS_" collation
        // gives false.
        var portable = new PortableSchema
        {
            SourceProvider = "sqlserver",
            DefaultSchema = "dbo",
            Collation = model.DefaultCollation,
            CaseInsensitive = model.DefaultCollation.Contains("_CI", StringComparison.OrdinalIgnoreCase),
        };
        // dbo is left out of the schema list because it is the default schema; the comparison
        // ignores case, so "DBO" is also left out.
        portable.Schemas.AddRange(model.Schemas.Keys.Where(s => !string.Equals(s, "dbo", StringComparison.OrdinalIgnoreCase)));

        // Keys are "schema.table.column". A table-level description has minor_id 0, so the LEFT
        // JOIN finds no column, COALESCE yields an empty column part, and the key ends in a dot,
        // as in "dbo.Orders.".
        var comments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Class 1 limits the query to object and column properties, and type 'U' limits it to user
        // tables.
        const string commentsSql = """
            SELECT s.name AS schema_name, o.name AS table_name, COALESCE(c.name, '') AS column_name, CONVERT(nvarchar(4000), ep.value) AS value
            FROM sys.extended_properties ep
            JOIN sys.objects o ON o.object_id = ep.major_id
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            LEFT JOIN sys.columns c ON c.object_id = ep.major_id AND c.column_id = ep.minor_id
            WHERE ep.class = 1 AND ep.name = 'MS_Description' AND o.type = 'U';
            """;
        // A later row with the same key overwrites an earlier one, and a null description becomes
        // an empty string.
        foreach (var r in await session.QueryAsync(commentsSql, null, cancellationToken).ConfigureAwait(false))
            comments[$"{r["schema_name"]}.{r["table_name"]}.{r["column_name"]}"] = Convert.ToString(r["value"], CultureInfo.InvariantCulture) ?? string.Empty;

        // Tables are sorted case-insensitively by schema and then by name, so the output order
        // does not depend on dictionary order.
        foreach (var t in model.Tables.Values.OrderBy(t => t.Name.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name.Name, StringComparer.OrdinalIgnoreCase))
        {
            var name = new PortableName(t.Name.Schema, t.Name.Name);
            var columns = new List<PortableColumn>();
            foreach (var c in t.Columns)
            {
                // These warnings do not stop the column from being added below with its type.
                if (c.GeneratedAlways is not null)
                    portable.Warnings.Add($"{name}.{c.Name}: system-versioning period column ({c.GeneratedAlways}) converted as a plain column; the history is not maintained.");
                if (c.Encryption is not null)
                    portable.Warnings.Add($"{name}.{c.Name}: Always Encrypted column; it is converted as {c.Type} and its encrypted values cannot be copied.");
                if (c.Mask is not null)
                    portable.Warnings.Add($"{name}.{c.Name}: dynamic data mask {c.Mask} is not converted.");

                // Identity seed and increment arrive as catalog text and go through Long, so a
                // value that does not parse becomes 0.
                columns.Add(new PortableColumn(c.Name, c.Type, c.Nullable)
                {
                    Default = c.Default?.Definition,
                    Identity = c.Identity is { } identity ? new PortableIdentity(Long(identity.Seed), Long(identity.Increment), false) : null,
                    Computed = c.Computed,
                    ComputedStored = c.Persisted,
                    Collation = c.Collation,
                    Comment = comments.GetValueOrDefault($"{name}.{c.Name}"),
                });
            }

            if (t.Temporal is not null) portable.Warnings.Add($"{name}: system-versioned (temporal) table converted as a plain table.");
            // Partitioning is reported only when the data space names a partition column.
            if (t.DataSpace?.PartitionColumn is not null) portable.Warnings.Add($"{name}: partitioning is not converted.");
            portable.Warnings.AddRange(t.Unsupported.Select(u => $"{name}: {u} is not converted."));

            // The table comment uses the key that ends in a dot, matching the table-level rows
            // from the comments query. Every index column gets false as its second argument, and
            // an index whose kind contains COLUMNSTORE is tagged "columnstore".
            portable.Tables.Add(new PortableTable(name, columns,
                PrimaryKey: t.PrimaryKey is { } key ? new PortableKey(key.Name, key.Columns.Select(k => k.Name).ToList()) : null,
                Uniques: t.Uniques.Select(u => new PortableKey(u.Name, u.Columns.Select(k => k.Name).ToList())).ToList(),
                Checks: t.Checks.Select(c => new PortableCheck(c.Name, c.Definition)).ToList(),
                ForeignKeys: t.ForeignKeys.Select(f => new PortableForeignKey(f.Name, f.Columns, new PortableName(f.Referenced.Schema, f.Referenced.Name), f.ReferencedColumns, f.OnDelete, f.OnUpdate)).ToList(),
                Indexes: t.Indexes.Select(i => new PortableIndex(i.Name, i.Unique, i.Columns.Select(k => new PortableIndexColumn(k.Name, false, k.Descending)).ToList(), i.Included, i.Filter,
                    i.Kind.Contains("COLUMNSTORE", StringComparison.OrdinalIgnoreCase) ? "columnstore" : null)).ToList())
            { Comment = comments.GetValueOrDefault($"{name}.") });
        }

        // Start, increment, minimum and maximum go through Long, so each is clamped to the 64-bit
        // range or becomes 0 if it does not parse.
        foreach (var sq in model.Sequences.Values)
            portable.Sequences.Add(new PortableSequence(new PortableName(sq.Name.Schema, sq.Name.Name), sq.Type, Long(sq.Start), Long(sq.Increment), Long(sq.Minimum), Long(sq.Maximum), sq.Cycle));
        // Each alias type becomes a domain with its base type and nullability, null for the fourth
        // argument and an empty list.
        foreach (var a in model.AliasTypes.Values)
            portable.Domains.Add(new PortableDomain(new PortableName(a.Name.Schema, a.Name.Name), a.BaseType, a.Nullable, null, []));

        // Table types and synonyms are only reported and do not appear in the portable schema.
        portable.Warnings.AddRange(model.TableTypes.Values.Select(t => $"table type {t.Name} is not converted (PostgreSQL has no table-valued parameters; use arrays or a temporary table)."));
        portable.Warnings.AddRange(model.Synonyms.Values.Select(s => $"synonym {s.Name} -> {s.Target} is not converted."));

        // Maps "schema.trigger" to the trigger's parent table. parent_class 1 keeps only
        // object-level triggers, so database-level DDL triggers are absent and get no table.
        var triggerTable = new Dictionary<string, PortableName>(StringComparer.OrdinalIgnoreCase);
        const string triggersSql = """
            SELECT s.name AS schema_name, tr.name, ps.name AS table_schema, p.name AS table_name
            FROM sys.triggers tr
            JOIN sys.objects o ON o.object_id = tr.object_id
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            JOIN sys.objects p ON p.object_id = tr.parent_id
            JOIN sys.schemas ps ON ps.schema_id = p.schema_id
            WHERE tr.parent_class = 1;
            """;
        foreach (var r in await session.QueryAsync(triggersSql, null, cancellationToken).ConfigureAwait(false))
            triggerTable[$"{r["schema_name"]}.{r["name"]}"] = new PortableName((string)r["table_schema"], (string)r["table_name"]);

        const string functionColumnsSql = """
            SELECT s.name AS schema_name, o.name AS function_name, c.column_id, c.name, ts.name AS type_schema, t.name AS type_name, t.is_user_defined,
                   c.max_length, c.precision, c.scale, c.is_nullable
            FROM sys.columns c
            JOIN sys.objects o ON o.object_id = c.object_id
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            JOIN sys.types t ON t.user_type_id = c.user_type_id
            JOIN sys.schemas ts ON ts.schema_id = t.schema_id
            WHERE o.type IN ('IF', 'TF') AND o.is_ms_shipped = 0;
            """;
        // Rows are grouped per function and ordered by column_id, so result columns keep their
        // declared order. An "is true" test treats a DBNull flag as false.
        var resultColumns = (await session.QueryAsync(functionColumnsSql, null, cancellationToken).ConfigureAwait(false))
            .GroupBy(r => $"{r["schema_name"]}.{r["function_name"]}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => Convert.ToInt32(r["column_id"], CultureInfo.InvariantCulture))
                .Select(r => new PortableColumn((string)r["name"], SqlServerModel.TypeName((string)r["type_schema"], (string)r["type_name"], r["is_user_defined"] is true,
                    Convert.ToInt32(r["max_length"], CultureInfo.InvariantCulture), Convert.ToInt32(r["precision"], CultureInfo.InvariantCulture), Convert.ToInt32(r["scale"], CultureInfo.InvariantCulture)), r["is_nullable"] is true)).ToList(), StringComparer.OrdinalIgnoreCase);

        var code = new List<PortableCode>();
        foreach (var module in model.Modules.Values.OrderBy(m => m.Name.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Name.Name, StringComparer.OrdinalIgnoreCase))
        {
            var name = new PortableName(module.Name.Schema, module.Name.Name);
            // Only the type codes V, P and TR are mapped explicitly; every other module type
            // becomes Function.
            var kind = module.Type == "V" ? PortableCodeKind.View : module.Type == "P" ? PortableCodeKind.Procedure : module.Type == "TR" ? PortableCodeKind.Trigger : PortableCodeKind.Function;
            // Table is set only for triggers and stays null when the trigger is missing from the
            // map. DependsOn drops the module's own key, using ordinal comparison. Modules without
            // a resultColumns entry get an empty list.
            code.Add(new PortableCode(kind, name, module.Definition)
            {
                Language = "tsql",
                Table = kind == PortableCodeKind.Trigger ? triggerTable.GetValueOrDefault(name.ToString()!) : null,
                DependsOn = module.References.Where(r => !string.Equals(r, module.Name.Key, StringComparison.Ordinal)).ToList(),
                ResultColumns = resultColumns.GetValueOrDefault(name.ToString()!) ?? [],
            });
        }
        portable.Code.AddRange(CodeOrder.Sort(code));
        return portable;
    }

    /// <summary>Converts a catalog number (decimal in the catalog) to a signed 64-bit number, clamped to its range; 0 when it does not parse.</summary>
    private static long Long(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
        ? (long)Math.Clamp(number, long.MinValue, long.MaxValue)
        : 0;
}
