/*
 * Builds a portable description of the session's current MySQL or MariaDB database by querying
 * information_schema in a fixed order: database and collation first, then base tables, whose
 * entries in a name-keyed dictionary every later column, index, foreign key and check row must
 * match or be dropped. Parts collect in mutable TableParts holders and become PortableTable
 * records only after every table-level query has run. ReadCodeAsync then appends functions, views
 * in dependency order, procedures and triggers, read through SHOW CREATE. Anything not carried
 * across, such as ON UPDATE clauses, prefix lengths, unreadable routines and events, is reported
 * in schema.Warnings instead.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql.Scripting;

namespace Lanrafen.Trek.Providers.MySql.Conversion;

/// <summary>Reads the current database's schema from <c>information_schema</c> and <c>SHOW CREATE</c>.</summary>
public sealed partial class MySqlExporter : ISchemaExporter
{
    /// <summary>
    /// Data types whose information_schema column_default comes back as bare text, so Default wraps
    /// it in single quotes to make a literal; matched against data_type ignoring case and used only
    /// on the MySQL path.
    /// </summary>
    private static readonly HashSet<string> QuotedDefaults = new(StringComparer.OrdinalIgnoreCase)
    {
        "char", "varchar", "tinytext", "text", "mediumtext", "longtext", "enum", "set", "date", "time", "datetime",
        "timestamp", "json",
    };

    /// <summary>
    /// Every query filters on DATABASE(), so only the session's current database is exported, and
    /// the tables query must run before the per-table queries that look names up in it.
    /// </summary>
    public async Task<PortableSchema> ExportAsync(IDatabaseSession session, ExportOptions options, CancellationToken cancellationToken)
    {
        // A SELECT without FROM yields exactly one row, so [0] is safe; coll is null when no
        // database is selected.
        var defaults = (await session.QueryAsync("SELECT DATABASE() AS db, (SELECT default_collation_name FROM information_schema.schemata WHERE schema_name = DATABASE()) AS coll;", cancellationToken: cancellationToken).ConfigureAwait(false))[0];
        var database = S(defaults["db"]) ?? throw new MigrationException("No database is selected; set 'database' for the environment.");
        var collation = S(defaults["coll"]);
        // Only a MySqlSession can report MariaDB; any other session is read with MySQL queries and
        // defaults.
        bool isMariaDb = session is MySqlSession s && s.IsMariaDb;

        var schema = new PortableSchema
        {
            SourceProvider = isMariaDb ? "mariadb" : "mysql",
            DefaultSchema = database,
            CaseInsensitive = collation?.EndsWith("_ci", StringComparison.OrdinalIgnoreCase) ?? false,
            Collation = collation,
        };
        schema.Schemas.Add(database);

        var prefix = MySqlStateStore.Prefix(options.StateSchema);
        // Names of the tool's own state tables under the configured prefix, compared ignoring
        // case; they are left out of tables, sequences, code objects and event warnings alike.
        HashSet<string> state = Enumerable.ToHashSet(StateTables.Names.Select(n => prefix + n), StringComparer.OrdinalIgnoreCase);

        // Tables first; columns, indexes and constraints attach to them afterwards.
        var tables = new Dictionary<string, TableParts>(StringComparer.Ordinal);
        foreach (var row in await session.QueryAsync(@"SELECT table_name AS t, table_collation AS coll, table_comment AS cmt
  FROM information_schema.tables
 WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE'
 ORDER BY table_name;", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            var name = S(row["t"])!;
            if (state.Contains(name) || options.Excluded(new PortableName(database, name)))
            {
                continue;
            }
            // An empty table comment is stored as null, so only real comments survive.
            tables[name] = new TableParts(new PortableName(database, name), S(row["coll"]), S(row["cmt"]) is { Length: > 0 } comment ? comment : null);
        }

        foreach (var row in await session.QueryAsync(@"SELECT table_name AS t, column_name AS name, data_type AS dt, column_type AS type, is_nullable AS nullable, column_default AS def,
       extra, collation_name AS coll, generation_expression AS gen, column_comment AS cmt
  FROM information_schema.columns
 WHERE table_schema = DATABASE()
 ORDER BY table_name, ordinal_position;", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Columns of views, state tables and excluded tables fall out here, because the
            // dictionary holds only the kept base tables.
            if (!tables.TryGetValue(S(row["t"])!, out var table))
            {
                continue;
            }
            var name = S(row["name"])!;
            var extra = S(row["extra"]) ?? string.Empty;
            var generated = S(row["gen"]);
            // An empty generation_expression counts as none, so ordinary columns stay
            // non-computed.
            var computed = generated is { Length: > 0 } ? MySqlSchemaInspector.Unqualify(generated, database) : null;
            var colCollation = S(row["coll"]);
            // The column is still exported, just without its ON UPDATE behaviour, so a warning
            // records the loss.
            if (extra.Contains("on update", StringComparison.OrdinalIgnoreCase))
            {
                schema.Warnings.Add($"{table.Name}.{name}: ON UPDATE CURRENT_TIMESTAMP is not converted.");
            }

            table.Columns.Add(new PortableColumn(name, S(row["type"])!, S(row["nullable"]) == "YES")
            {
                Default = computed is null ? (isMariaDb ? MariaDbDefault(S(row["def"]), database) : Default(S(row["def"]), S(row["dt"]) ?? string.Empty, extra, database)) : null,
                Identity = extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase) ? new PortableIdentity(1, 1, false) : null,
                Computed = computed,
                ComputedStored = computed is not null && (extra.Contains("STORED GENERATED", StringComparison.OrdinalIgnoreCase) || extra.Contains("PERSISTENT", StringComparison.OrdinalIgnoreCase)),
                Collation = colCollation is not null && !string.Equals(colCollation, table.Collation, StringComparison.OrdinalIgnoreCase) ? colCollation : null,
                Comment = S(row["cmt"]) is { Length: > 0 } c ? c : null,
            });
        }

        // Indexes. CHECK constraints are separate named constraints, not part of this.
        var expressionColumn = isMariaDb ? "NULL" : "expression";
        // On MariaDB the query selects NULL in place of expression, so expr is null there; rows
        // are ordered by seq_in_index, so each (table, index) group lists its parts in key order.
        foreach (var group in (await session.QueryAsync($@"SELECT table_name AS t, index_name AS name, non_unique AS nu, seq_in_index AS seq, column_name AS col, sub_part AS sub,
       collation AS dir, index_type AS type, {expressionColumn} AS expr
  FROM information_schema.statistics
 WHERE table_schema = DATABASE()
 ORDER BY table_name, index_name, seq_in_index;", cancellationToken: cancellationToken).ConfigureAwait(false))
            .Where(r => tables.ContainsKey(S(r["t"])!))
            .GroupBy(r => (Table: S(r["t"])!, Index: S(r["name"])!)))
        {
            var table = tables[group.Key.Table];
            var parts = group.ToList();
            // non_unique is the same on every row of an index, so the first row decides; 0 means
            // unique.
            var unique = Convert.ToInt64(parts[0]["nu"], CultureInfo.InvariantCulture) == 0L;
            // Plain means every part names a whole column: no expression part and no prefix
            // length.
            var plain = parts.All(p => S(p["col"]) is not null && p["sub"] is null);
            foreach (var part in parts.Where(p => p["sub"] is not null))
            {
                // Not a number a consumer could use sensibly; say so rather than drop it.
                schema.Warnings.Add($"{table.Name}: index {group.Key.Index} indexes the first {part["sub"]} characters of {S(part["col"])}; the prefix length is not converted.");
            }

            // MySQL names the primary key index PRIMARY; it becomes the table's key, with no
            // constraint name.
            if (group.Key.Index == "PRIMARY")
            {
                table.PrimaryKey = new PortableKey(null, parts.Select(p => S(p["col"])!).ToList());
            }
            else if (unique && plain && S(parts[0]["type"]) == "BTREE")
            {
                // A plain unique BTREE index on whole columns reads as a unique constraint.
                table.Uniques.Add(new PortableKey(group.Key.Index, parts.Select(p => S(p["col"])!).ToList()));
            }
            else
            {
                // A part with no column name is an expression part; with a null expr, as on
                // MariaDB, its text is empty. A dir of "D" marks descending, anything else
                // ascending.
                var columns = parts.Select(p =>
                {
                    var column = S(p["col"]);
                    return column is null
                        ? new PortableIndexColumn(MySqlSchemaInspector.Unqualify(S(p["expr"]) ?? string.Empty, database), IsExpression: true, Descending: S(p["dir"]) == "D")
                        : new PortableIndexColumn(column, IsExpression: false, Descending: S(p["dir"]) == "D");
                }).ToList();
                var type = S(parts[0]["type"]);
                // The index type is kept only when it is not BTREE, so FULLTEXT or SPATIAL survive
                // while the default BTREE becomes null.
                table.Indexes.Add(new PortableIndex(group.Key.Index, unique, columns, Array.Empty<string>(), null, type is not null and not "BTREE" ? type : null));
            }
        }

        // The join matches schema, constraint name and table, and rows follow ordinal_position, so
        // the local and referenced column lists pair up by position.
        foreach (var group in (await session.QueryAsync(@"SELECT rc.table_name AS t, rc.constraint_name AS name, rc.update_rule AS upd, rc.delete_rule AS del,
       k.column_name AS col, k.referenced_table_schema AS rs, k.referenced_table_name AS rt, k.referenced_column_name AS rcol
  FROM information_schema.referential_constraints rc
  JOIN information_schema.key_column_usage k
    ON k.constraint_schema = rc.constraint_schema AND k.constraint_name = rc.constraint_name AND k.table_name = rc.table_name
 WHERE rc.constraint_schema = DATABASE() AND k.referenced_table_name IS NOT NULL
 ORDER BY rc.table_name, rc.constraint_name, k.ordinal_position;", cancellationToken: cancellationToken).ConfigureAwait(false))
            .Where(r => tables.ContainsKey(S(r["t"])!))
            .GroupBy(r => (Table: S(r["t"])!, Name: S(r["name"])!)))
        {
            var parts = group.ToList();
            var first = parts[0];
            // A null referenced schema falls back to the current database, and null rules fall
            // back to NO ACTION.
            tables[group.Key.Table].ForeignKeys.Add(new PortableForeignKey(
                group.Key.Name,
                parts.Select(p => S(p["col"])!).ToList(),
                new PortableName(S(first["rs"]) ?? database, S(first["rt"])),
                parts.Select(p => S(p["rcol"])!).ToList(),
                S(first["del"]) ?? "NO ACTION",
                S(first["upd"]) ?? "NO ACTION"));
        }

        // On MariaDB the join also requires matching table names, so a check row pairs only with
        // the constraint of its own table.
        foreach (var row in await session.QueryAsync(@$"SELECT tc.table_name AS t, tc.constraint_name AS name, cc.check_clause AS clause
  FROM information_schema.table_constraints tc
  JOIN information_schema.check_constraints cc ON cc.constraint_schema = tc.constraint_schema AND cc.constraint_name = tc.constraint_name{(isMariaDb ? " AND cc.table_name = tc.table_name" : string.Empty)}
 WHERE tc.table_schema = DATABASE() AND tc.constraint_type = 'CHECK'
 ORDER BY tc.table_name, tc.constraint_name;", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (!tables.TryGetValue(S(row["t"])!, out var table))
            {
                continue;
            }
            var source = MySqlSchemaInspector.Unqualify(S(row["clause"]) ?? string.Empty, database);
            // MariaDB's json_valid(column) check on longtext reads as a portable json column.
            if (isMariaDb)
            {
                // The clause must be exactly json_valid(`col`); any other wording stays an
                // ordinary check.
                var json = JsonValidRegex().Match(source);
                if (json.Success)
                {
                    // Doubled backticks inside the quoted name are unescaped, e.g.
                    // json_valid(`a``b`) names column a`b.
                    var name = json.Groups[1].Value.Replace("``", "`", StringComparison.Ordinal);
                    // The column must have column_type exactly "longtext" (case-sensitive); e.g.
                    // json_valid(`doc`) on a longtext doc turns doc into json and the check itself
                    // is dropped.
                    var at = table.Columns.FindIndex(c => c.Name == name && c.Type == "longtext");
                    if (at >= 0)
                    {
                        table.Columns[at] = table.Columns[at] with { Type = "json" };
                        continue;
                    }
                }
            }
            // Every other check keeps its name and its database-unqualified clause.
            table.Checks.Add(new PortableCheck(S(row["name"]), source));
        }

        if (isMariaDb)
        {
            // Only MariaDB has sequences listed as tables; the same state and exclusion filter as
            // base tables applies.
            var sequences = (await session.QueryAsync("SELECT table_name AS name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'SEQUENCE' ORDER BY table_name;", cancellationToken: cancellationToken).ConfigureAwait(false));
            foreach (var row in sequences)
            {
                var name = S(row["name"])!;
                if (state.Contains(name) || options.Excluded(new PortableName(database, name)))
                {
                    continue;
                }
                // A sequence is read by selecting from it by quoted name, which returns one row of
                // its settings.
                var detail = (await session.QueryAsync($"SELECT start_value AS s, increment AS i, minimum_value AS lo, maximum_value AS hi, cycle_option AS c FROM {MySqlModel.Q(name)};", cancellationToken: cancellationToken).ConfigureAwait(false))[0];
                long Long(string key) => Convert.ToInt64(detail[key], CultureInfo.InvariantCulture);
                // The type is fixed as bigint; any nonzero cycle_option marks a cycling sequence.
                schema.Sequences.Add(new PortableSequence(new PortableName(database, name), "bigint", Long("s"), Long("i"), Long("lo"), Long("hi"), Long("c") != 0));
            }
        }

        foreach (var t in tables.Values)
        {
            // Tables are built only now, after columns, keys, indexes and checks have all been
            // attached to their parts.
            schema.Tables.Add(new PortableTable(t.Name, t.Columns, t.PrimaryKey, t.Uniques, t.Checks, t.ForeignKeys, t.Indexes) { Comment = t.Comment });
        }

        // Code objects use the same skip rule as tables: state names and names the options
        // exclude.
        await ReadCodeAsync(session, schema, database, skip: name => state.Contains(name) || options.Excluded(new PortableName(database, name)), cancellationToken).ConfigureAwait(false);

        // events are scheduled jobs; noting them that we did not take them across is better than nothing
        foreach (var row in await session.QueryAsync("SELECT event_name AS name FROM information_schema.events WHERE event_schema = DATABASE() ORDER BY event_name;", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Events are never exported; each kept one only produces a warning.
            if (!state.Contains(S(row["name"])!) && !options.Excluded(new PortableName(database, S(row["name"])!)))
            {
                schema.Warnings.Add($"event {new PortableName(database, S(row["name"])!)} is not converted.");
            }
        }

        return schema;
    }

    /// <summary>
    /// Mutable holder that collects one table's parts while the separate queries run, before the
    /// immutable PortableTable is built.
    /// </summary>
    private sealed class TableParts(PortableName name, string? collation, string? comment)
    {
        public PortableName Name { get; } = name;
        public string? Collation { get; } = collation;
        public string? Comment { get; } = comment;
        public List<PortableColumn> Columns { get; } = [];
        public PortableKey? PrimaryKey { get; set; }
        public List<PortableKey> Uniques { get; } = [];
        public List<PortableCheck> Checks { get; } = [];
        public List<PortableForeignKey> ForeignKeys { get; } = [];
        public List<PortableIndex> Indexes { get; } = [];
    }

    /// <summary>
    /// Appends code objects to schema.Code in a fixed order: functions, then views with each after
    /// the views it uses, then procedures, then triggers.
    /// </summary>
    private static async Task ReadCodeAsync(IDatabaseSession session, PortableSchema schema, string database, Func<string, bool> skip, CancellationToken cancellationToken)
    {
        async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryAsync(string sql) => await session.QueryAsync(sql, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The body comes from SHOW CREATE, which gives the complete statement rather than the version
        // stored in information_schema without its algorithm, security and check options.
        async Task<string?> ShowAsync(string sql, string column)
        {
            // No row or an empty definition gives null; otherwise the statement is made portable
            // for this database by MySqlModel.Portable.
            var row = (await QueryAsync(sql)).FirstOrDefault();
            var definition = S(row?.GetValueOrDefault(column));
            return definition is { Length: > 0 } ? MySqlModel.Portable(definition, database) : null;
        }

        PortableCode Code(PortableCodeKind kind, string name, string definition) => new(kind, new PortableName(database, name), definition) { Language = "sql" };

        // Views are emitted later in dependency order. Only names a view actually uses count as its dependencies.
        var views = new List<PortableCode>();
        foreach (var row in await QueryAsync("SELECT table_name AS name FROM information_schema.views WHERE table_schema = DATABASE() ORDER BY table_name;"))
        {
            var name = S(row["name"])!;
            if (skip(name))
            {
                continue;
            }
            // A view whose SHOW CREATE gives nothing is still kept, with an empty definition and
            // no warning.
            views.Add(Code(PortableCodeKind.View, name, await ShowAsync("SHOW CREATE VIEW " + MySqlModel.Q(name) + ";", "Create View").ConfigureAwait(false) ?? string.Empty));
        }

        var functions = new List<PortableCode>();
        var procedures = new List<PortableCode>();
        foreach (var row in await QueryAsync("SELECT routine_type AS kind, routine_name AS name FROM information_schema.routines WHERE routine_schema = DATABASE() ORDER BY routine_name;"))
        {
            var name = S(row["name"])!;
            var function = S(row["kind"]) == "FUNCTION";
            if (skip(name))
            {
                continue;
            }
            var keyword = function ? "FUNCTION" : "PROCEDURE";
            var definition = await ShowAsync($"SHOW CREATE {keyword} {MySqlModel.Q(name)};", function ? "Create Function" : "Create Procedure").ConfigureAwait(false);
            if (definition is null)
            {
                // information_schema.routines lists a routine whether or not the login may open its
                // body, but the body itself is only visible to whoever defined it or holds
                // SHOW_ROUTINE. SHOW CREATE then returns no rows instead of an error.
                schema.Warnings.Add($"{keyword.ToLowerInvariant()} {database}.{name}: its definition is not visible to this login (it needs SHOW_ROUTINE or to be the definer); not converted.");
                continue;
            }
            (function ? functions : procedures).Add(Code(function ? PortableCodeKind.Function : PortableCodeKind.Procedure, name, definition));
        }

        var triggers = new List<PortableCode>();
        foreach (var row in await QueryAsync("SELECT trigger_name AS name, event_object_table AS t FROM information_schema.triggers WHERE trigger_schema = DATABASE() ORDER BY trigger_name;"))
        {
            var name = S(row["name"])!;
            var table = S(row["t"])!;
            // A trigger is skipped when either its own name or its table's name is skipped, so
            // triggers of excluded tables are dropped.
            if (skip(name) || skip(table))
            {
                continue;
            }
            // The trigger body is taken from the "SQL Original Statement" column; a missing one
            // becomes an empty string.
            var definition = (await ShowAsync("SHOW CREATE TRIGGER " + MySqlModel.Q(name) + ";", "SQL Original Statement").ConfigureAwait(false)) ?? string.Empty;
            triggers.Add(Code(PortableCodeKind.Trigger, name, definition) with { Table = new PortableName(database, table) });
        }

        // Dependencies, so a view is created after the things it reads. Only references to views and
        // functions are tracked.
        var known = views.Concat(functions).ToList();
        // Dependencies are found by text: a view depends on another view or function whose
        // backtick-quoted name occurs in its definition, e.g. a view containing `v1` depends on
        // v1. Itself is excluded.
        for (var i = 0; i < views.Count; i++)
        {
            var view = views[i];
            var references = known.Where(c => c.Name.Key != view.Name.Key && view.Definition.Contains(MySqlModel.Q(c.Name.Name), StringComparison.Ordinal)).Select(c => c.Name.Key).ToList();
            views[i] = view with { DependsOn = references };
        }
        schema.Code.AddRange(functions);
        // Only dependencies that are views are followed when ordering; function dependencies find
        // no entry here and are already emitted before all views.
        var byKey = views.ToDictionary(v => v.Name.Key);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Depth-first: a view is marked visited before its dependencies are emitted, so a cycle
        // stops instead of recursing forever, and each view is added once, after views it uses,
        // e.g. v1 using v2 emits v2 then v1.
        void Emit(PortableCode view)
        {
            if (!visited.Add(view.Name.Key))
            {
                return;
            }
            foreach (var dependency in view.DependsOn)
            {
                if (byKey.TryGetValue(dependency, out var depended))
                {
                    Emit(depended);
                }
            }
            schema.Code.Add(view);
        }
        foreach (var view in views)
        {
            Emit(view);
        }

        schema.Code.AddRange(procedures);
        schema.Code.AddRange(triggers);
    }

    /// <summary>
    /// MySQL default reader: null stays null, expression and CURRENT_TIMESTAMP defaults pass
    /// through unquoted and unqualified, and text-like types are quoted.
    /// </summary>
    private static string? Default(string? value, string dataType, string extra, string database)
    {
        if (value is null)
        {
            return null;
        }
        // CURRENT_TIMESTAMP and expression defaults are stored without usable quoting.
        if (extra.Contains("DEFAULT_GENERATED", StringComparison.OrdinalIgnoreCase) || CurrentTimestampRegex().IsMatch(value))
        {
            return MySqlSchemaInspector.Unqualify(value, database);
        }
        // Backslashes are doubled and quotes doubled inside the literal, e.g. varchar O'Brien
        // becomes 'O''Brien', while an int default 0 stays 0.
        return QuotedDefaults.Contains(dataType) ? "'" + value.Replace("\\", @"\\", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'" : value;
    }

    // MariaDB keeps some defaults as expressions that must not be quoted, and a quoted string
    // default as such; reading those as values is out of reach here, so an expression is taken
    // straight rather than guessed at.
    private static string? MariaDbDefault(string? value, string database) => value is null || value.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : MySqlSchemaInspector.Unqualify(value, database);

    /// <summary>
    /// Matches the whole value, ignoring case, e.g. CURRENT_TIMESTAMP, now() or
    /// CURRENT_TIMESTAMP(6), but not CURRENT_TIMESTAMP + 1.
    /// </summary>
    [GeneratedRegex(@"\A(?:CURRENT_TIMESTAMP|NOW|LOCALTIME|LOCALTIMESTAMP)(?:\(\d*\))?\z", RegexOptions.IgnoreCase)]
    private static partial Regex CurrentTimestampRegex();

    /// <summary>
    /// Matches a whole clause json_valid(`name`), capturing the name with doubled backticks still
    /// in it.
    /// </summary>
    [GeneratedRegex(@"\Ajson_valid\(`((?:[^`]|``)+)`\)\z", RegexOptions.IgnoreCase)]
    private static partial Regex JsonValidRegex();

    /// <summary>
    /// Turns a result cell into text: null or DBNull give null, byte arrays are decoded as UTF-8,
    /// and anything else is formatted with the invariant culture.
    /// </summary>
    private static string? S(object? value) => value is null or DBNull ? null : value is byte[] bytes ? System.Text.Encoding.UTF8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
}
