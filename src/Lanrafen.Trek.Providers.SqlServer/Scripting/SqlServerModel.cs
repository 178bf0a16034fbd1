/*
 * Reads a SQL Server database's system catalog into an in-memory model of tables, programmable
 * objects, types, sequences, synonyms and partitioning. ReadAsync runs a fixed series of catalog
 * queries, each bound to the same @state parameter so the state schema is left out. It first
 * groups column, index-column, index, foreign-key and check rows by object id into local lookups,
 * then stitches those lookups into Table and TableType records keyed by name. The order matters:
 * every lookup must be filled before the table and table-type passes read it. TypeName renders the
 * type text, and Str, Int and Bool turn raw cell values into strings, numbers and flags using
 * invariant culture.
 */
using System.Data;
using System.Globalization;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.SqlServer.Scripting;

// ---------------------------------------------------------------------------
//  SqlServerModel — model reader for SQL Server.
//
//  Uses the system catalog views (sys.tables, sys.columns, sys.indexes, …) read with one
//  query each, assembled into Lanrafen provider-neutral model records.
// ---------------------------------------------------------------------------
internal sealed class SqlServerModel
{
    private const string UserObject = "o.is_ms_shipped = 0 AND s.name <> @state";

    // A column keeps its collation only where it differs from the database
    // default (DefaultCollation).
    private const string ColumnsSql = """
        SELECT c.object_id, c.column_id, c.name, ts.name AS type_schema, t.name AS type_name, t.is_user_defined,
               c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity,
               CONVERT(nvarchar(64), ic.seed_value) AS seed, CONVERT(nvarchar(64), ic.increment_value) AS increment,
               cc.definition AS computed, CONVERT(bit, ISNULL(cc.is_persisted, 0)) AS is_persisted,
               dc.name AS default_name, dc.definition AS default_definition, CONVERT(bit, ISNULL(dc.is_system_named, 0)) AS default_system_named,
               c.collation_name, c.is_sparse, c.is_rowguidcol, c.generated_always_type, c.is_hidden,
               cek.name AS cek, c.encryption_type_desc, c.encryption_algorithm_name, mc.masking_function
        FROM sys.columns c
        JOIN sys.objects o ON o.object_id = c.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        JOIN sys.types t ON t.user_type_id = c.user_type_id
        JOIN sys.schemas ts ON ts.schema_id = t.schema_id
        LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
        LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
        LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
        LEFT JOIN sys.column_encryption_keys cek ON cek.column_encryption_key_id = c.column_encryption_key_id
        LEFT JOIN sys.masked_columns mc ON mc.object_id = c.object_id AND mc.column_id = c.column_id
        WHERE o.type IN ('U', 'TT') AND o.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// Rows come sorted by object, index, key_ordinal and then index_column_id. Key columns
    /// therefore arrive in key order. Included columns, whose key_ordinal is 0, sort ahead of the
    /// key columns within each index.
    /// </summary>
    private const string IndexColumnsSql = """
        SELECT ic.object_id, ic.index_id, ic.key_ordinal, ic.partition_ordinal, ic.is_descending_key, ic.is_included_column, c.name
        FROM sys.index_columns ic
        JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
        JOIN sys.objects o ON o.object_id = ic.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.is_ms_shipped = 0 AND s.name <> @state
        ORDER BY ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id;
        """;

    /// <summary>
    /// Hypothetical indexes are left out, but heap rows (type 0) are kept so the table's own
    /// storage can be read. Compression is taken from the lowest-numbered partition only.
    /// is_system_named comes from the backing key constraint and is 0 for a plain index.
    /// </summary>
    private const string IndexesSql = """
        SELECT i.object_id, i.index_id, i.name, i.type, i.type_desc, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.filter_definition,
               CONVERT(bit, ISNULL(kc.is_system_named, 0)) AS is_system_named, ds.name AS data_space, ds.type AS data_space_type,
               (SELECT TOP (1) p.data_compression_desc FROM sys.partitions p WHERE p.object_id = i.object_id AND p.index_id = i.index_id ORDER BY p.partition_number) AS compression
        FROM sys.indexes i
        JOIN sys.objects o ON o.object_id = i.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
        LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
        WHERE o.type IN ('U', 'TT') AND i.is_hypothetical = 0 AND o.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// Only the referencing table has to be a user object outside the state schema; the referenced
    /// table may sit in any schema.
    /// </summary>
    private const string ForeignKeysSql = """
        SELECT fk.object_id, fk.parent_object_id, fk.name, fk.is_system_named, rs.name AS ref_schema, ro.name AS ref_table,
               fk.delete_referential_action_desc, fk.update_referential_action_desc, fk.is_disabled, fk.is_not_trusted
        FROM sys.foreign_keys fk
        JOIN sys.objects o ON o.object_id = fk.parent_object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        JOIN sys.objects ro ON ro.object_id = fk.referenced_object_id
        JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
        WHERE o.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// This query has no filter and returns the columns of every foreign key in the database. They
    /// are matched to constraints in memory by constraint id, so rows for constraints that were
    /// never read go unused.
    /// </summary>
    private const string ForeignKeyColumnsSql = """
        SELECT fkc.constraint_object_id, fkc.constraint_column_id, pc.name AS parent_column, rc.name AS ref_column
        FROM sys.foreign_key_columns fkc
        JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
        JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id;
        """;

    /// <summary>
    /// This query has no object-type filter, so checks on table types are returned too. The
    /// table-type pass relies on that.
    /// </summary>
    private const string ChecksSql = """
        SELECT ck.parent_object_id, ck.name, ck.is_system_named, ck.definition, ck.is_disabled
        FROM sys.check_constraints ck
        JOIN sys.objects o ON o.object_id = ck.parent_object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// LEFT JOINs to sys.periods give null period columns for non-temporal tables. The text is
    /// passed through SqlServerCompatibility.AdaptAsync before it runs.
    /// </summary>
    private const string TablesSql = """
        SELECT t.object_id, s.name AS schema_name, t.name, t.temporal_type, t.history_table_id,
               t.history_retention_period AS retention_period, t.history_retention_period_unit_desc AS retention_unit,
               sc.name AS period_start, ec.name AS period_end
        FROM sys.tables t
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        LEFT JOIN sys.periods p ON p.object_id = t.object_id
        LEFT JOIN sys.columns sc ON sc.object_id = p.object_id AND sc.column_id = p.start_column_id
        LEFT JOIN sys.columns ec ON ec.object_id = p.object_id AND ec.column_id = p.end_column_id
        WHERE t.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// The type codes cover views, procedures, scalar, inline and multi-statement functions, and
    /// triggers.
    /// </summary>
    private const string ModulesSql = """
        SELECT o.object_id, s.name AS schema_name, o.name, o.type, m.definition
        FROM sys.sql_modules m
        JOIN sys.objects o ON o.object_id = m.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        WHERE o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR') AND o.is_ms_shipped = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// Only resolved references are kept (referenced_id not null). No schema filter applies here,
    /// so a reference to an excluded object still appears in a module's dependency list.
    /// </summary>
    private const string DependenciesSql = """
        SELECT d.referencing_id, rs.name AS ref_schema, ro.name AS ref_name
        FROM sys.sql_expression_dependencies d
        JOIN sys.objects ro ON ro.object_id = d.referenced_id
        JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
        WHERE d.referenced_id IS NOT NULL;
        """;

    private const string TableTypesSql = """
        SELECT s.name AS schema_name, tt.name, tt.type_table_object_id
        FROM sys.table_types tt
        JOIN sys.schemas s ON s.schema_id = tt.schema_id
        WHERE s.name <> @state;
        """;

    /// <summary>
    /// The base type comes from TYPE_NAME(system_type_id), so an alias type is rendered as the
    /// built-in type it wraps.
    /// </summary>
    private const string AliasTypesSql = """
        SELECT s.name AS schema_name, t.name, TYPE_NAME(t.system_type_id) AS base_type, t.max_length, t.precision, t.scale, t.is_nullable
        FROM sys.types t
        JOIN sys.schemas s ON s.schema_id = t.schema_id
        WHERE t.is_user_defined = 1 AND t.is_table_type = 0 AND s.name <> @state;
        """;

    /// <summary>
    /// Start, increment, bounds and cache size are converted to nvarchar, so wide numeric values
    /// reach the model as exact text.
    /// </summary>
    private const string SequencesSql = """
        SELECT s.name AS schema_name, sq.name, TYPE_NAME(sq.user_type_id) AS type_name, sq.precision, sq.scale,
               CONVERT(nvarchar(64), sq.start_value) AS start_value, CONVERT(nvarchar(64), sq.increment) AS increment,
               CONVERT(nvarchar(64), sq.minimum_value) AS minimum_value, CONVERT(nvarchar(64), sq.maximum_value) AS maximum_value,
               sq.is_cycling, sq.is_cached, CONVERT(nvarchar(64), sq.cache_size) AS cache_size
        FROM sys.sequences sq
        JOIN sys.schemas s ON s.schema_id = sq.schema_id
        WHERE s.name <> @state;
        """;

    private const string SynonymsSql = """
        SELECT s.name AS schema_name, sy.name, sy.base_object_name
        FROM sys.synonyms sy
        JOIN sys.schemas s ON s.schema_id = sy.schema_id
        WHERE s.name <> @state;
        """;

    private const string PartitionFunctionsSql = """
        SELECT pf.function_id, pf.name, pf.boundary_value_on_right, TYPE_NAME(pp.system_type_id) AS type_name, pp.max_length, pp.precision, pp.scale
        FROM sys.partition_functions pf
        JOIN sys.partition_parameters pp ON pp.function_id = pf.function_id;
        """;

    /// <summary>
    /// CONVERT style 126 renders boundary values in ISO 8601 form, so date boundaries come out in a
    /// culture-independent form.
    /// </summary>
    private const string BoundariesSql =
        "SELECT function_id, boundary_id, CONVERT(nvarchar(4000), value, 126) AS value FROM sys.partition_range_values;";

    private const string PartitionSchemesSql = """
        SELECT ps.data_space_id, ps.name, pf.name AS function_name
        FROM sys.partition_schemes ps
        JOIN sys.partition_functions pf ON pf.function_id = ps.function_id;
        """;

    /// <summary>
    /// destination_id gives each filegroup's position in the scheme, and the read pass sorts by it.
    /// </summary>
    private const string SchemeFilegroupsSql = """
        SELECT d.partition_scheme_id, d.destination_id, fg.name
        FROM sys.destination_data_spaces d
        JOIN sys.filegroups fg ON fg.data_space_id = d.data_space_id;
        """;

    /// <summary>
    /// A partition function whose parameter type is outside this set gets true in the last
    /// PartitionFunction argument. The comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "real", "float", "money", "smallmoney", "bit"
    };

    /// <summary>The database collation: a column collation that matches it is not recorded.</summary>
    public string DefaultCollation { get; set; } = string.Empty;

    /// <summary>
    /// The names map to themselves; the sorted, case-insensitive dictionary serves as an ordered
    /// set of schema names.
    /// </summary>
    public SortedDictionary<string, string> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tables, modules, types, sequences and synonyms are keyed by ObjectName.Key, so two names
    /// that differ only in case collide and the later row wins.
    /// </summary>
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Module> Modules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TableType> TableTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, AliasType> AliasTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Sequence> Sequences { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Synonym> Synonyms { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Partition functions and schemes are keyed by bare name, not by a schema-qualified key.
    /// </summary>
    public Dictionary<string, PartitionFunction> PartitionFunctions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PartitionScheme> PartitionSchemes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every query shares the same parameter dictionary and cancellation token through Q. The
    /// excluded filter is applied only to tables and modules; table types, alias types, sequences
    /// and synonyms are always read.
    /// </summary>
    public static async Task<SqlServerModel> ReadAsync(IDatabaseSession session, string stateSchema, Func<ObjectName, bool> excluded, CancellationToken ct)
    {
        var model = new SqlServerModel();
        // @state is bound on every query, including ones whose text never references it.
        var p = new Dictionary<string, object?> { ["state"] = stateSchema };
        Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> Q(string sql) => session.QueryAsync(sql, p, ct);

        // The first row is read without a check, so the query must return exactly one row.
        var collationRow = await Q("SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(DB_NAME(), 'Collation')) AS c;").ConfigureAwait(false);
        // A null collation becomes the empty string. For example, if the database collation is
        // Latin1_General_CI_AS, a column with that same collation is then recorded with no
        // collation.
        model.DefaultCollation = Str(collationRow[0]["c"]) ?? string.Empty;

        // Only schema ids from 5 through 16383 are kept, minus the state schema.
        foreach (var row in await Q("SELECT name FROM sys.schemas WHERE schema_id > 4 AND schema_id < 16384 AND name <> @state;").ConfigureAwait(false))
        {
            model.Schemas[Str(row["name"])!] = Str(row["name"])!;
        }

        // -- columns ----------------------------------------------------------
        var columns = new Dictionary<int, List<Column>>();
        // Rows for both user tables ('U') and table types ('TT') land in the same lookup. The
        // table-type pass later reads it by type_table_object_id.
        foreach (var row in await Q(ColumnsSql).ConfigureAwait(false))
        {
            // Columns are grouped per object in catalog order; the table and table-type passes
            // sort them by Position.
            var objectId = Int(row["object_id"]);
            if (!columns.TryGetValue(objectId, out var list))
                columns[objectId] = list = new List<Column>();
            var collation = Str(row["collation_name"]);
            var defaultDefinition = Str(row["default_definition"]);
            var encryptionKey = Str(row["cek"]);

            // An identity column whose seed or increment text is null falls back to "1". A
            // system-named default keeps its definition but loses its name.
            list.Add(new Column(
                Str(row["name"])!,
                Int(row["column_id"]),
                TypeName(Str(row["type_schema"])!, Str(row["type_name"])!, Bool(row["is_user_defined"]), Int(row["max_length"]), Int(row["precision"]), Int(row["scale"])),
                Bool(row["is_nullable"]),
                Bool(row["is_identity"])
                    ? new IdentitySpec(Str(row["seed"]) ?? "1", Str(row["increment"]) ?? "1")
                    : null,
                Str(row["computed"]),
                Bool(row["is_persisted"]),
                defaultDefinition is null ? null : new ColumnDefault(
                    Bool(row["default_system_named"]) ? null : Str(row["default_name"]), defaultDefinition),
                collation is not null && !string.Equals(collation, model.DefaultCollation, StringComparison.Ordinal)
                    ? collation : null,
                Bool(row["is_sparse"]),
                Bool(row["is_rowguidcol"]),
                Int(row["generated_always_type"]) switch { 1 => "ROW START", 2 => "ROW END", _ => null },
                Bool(row["is_hidden"]),
                encryptionKey is null ? null : new ColumnEncryption(encryptionKey, Str(row["encryption_type_desc"])!, Str(row["encryption_algorithm_name"])!),
                Str(row["masking_function"])));
        }

        // -- index columns (grouped by index) ----------------------------------
        var indexColumns = new Dictionary<(int Object, int Index), (List<IndexColumn> Keys, List<string> Included, string? PartitionColumn)>();
        // Each (object, index) pair collects its key columns in order, its included column names
        // and the name of its partitioning column.
        foreach (var row in await Q(IndexColumnsSql).ConfigureAwait(false))
        {
            var key = (Int(row["object_id"]), Int(row["index_id"]));
            if (!indexColumns.TryGetValue(key, out var entry))
            {
                entry = (new List<IndexColumn>(), new List<string>(), null);
                indexColumns[key] = entry;
            }

            // partition_ordinal 1 marks the column that the partition scheme splits on.
            if (Int(row["partition_ordinal"]) == 1)
            {
                entry.PartitionColumn = Str(row["name"]);
                // entry is a value tuple, a copy. Setting PartitionColumn on it has to be written back
                // into the dictionary or the change is lost. The Add calls below need no
                // write-back, because the lists are shared references.
                indexColumns[key] = entry;
            }

            // A column that is neither included nor part of the key is recorded only as the
            // partition column. For example, a partition column outside the key has key_ordinal 0
            // and partition_ordinal 1, so it sets PartitionColumn and is added to neither list.
            if (Bool(row["is_included_column"]))
                entry.Included.Add(Str(row["name"])!);
            else if (Int(row["key_ordinal"]) > 0)
                entry.Keys.Add(new IndexColumn(Str(row["name"])!, Bool(row["is_descending_key"])));
        }

        // -- indexes, grouped by table ----------------------------------------
        // A constraint-backed unique index is the inline KeyConstraint, not an index.
        var keys = new Dictionary<int, List<(KeyConstraint Key, bool SystemNamed)>>();
        // Besides keys and supported indexes, this pass collects descriptions of unsupported
        // indexes and each table's own storage, all keyed by object id.
        var indexes = new Dictionary<int, List<IndexDefinition>>();
        var unsupported = new Dictionary<int, List<string>>();
        var tableSpaces = new Dictionary<int, (DataSpace? Space, string? Compression)>();
        foreach (var row in await Q(IndexesSql).ConfigureAwait(false))
        {
            var objectId = Int(row["object_id"]);
            var indexId = Int(row["index_id"]);
            // An index with no column rows gets empty lists and no partition column.
            var meta = indexColumns.GetValueOrDefault((objectId, indexId), (Keys: new List<IndexColumn>(), Included: new List<string>(), PartitionColumn: (string?)null));
            // The partition column is attached only when the data space type is "PS" (a partition
            // scheme). A filegroup space carries null.
            var space = Str(row["data_space"]) is { } spaceName
                ? new DataSpace(spaceName, Str(row["data_space_type"]) == "PS" ? meta.PartitionColumn : null) : null;
            // Compression "NONE" is stored as null, so only real compression is recorded.
            var compression = Str(row["compression"]) is { } codec && codec != "NONE" ? codec : null;
            var type = Int(row["type"]);
            // The heap (index 0) or the clustered index (index 1) defines where the table's own
            // rows live, so its space and compression become the table's.
            if (indexId <= 1)
                tableSpaces[objectId] = (space, compression);
            if (type == 0)
                continue;                                            // heap: no index to record
            // A primary key or unique constraint becomes a KeyConstraint. It gets a null name when
            // system-named, is marked clustered when type is 1, and takes only the key columns,
            // not the included ones. It is never also listed as an index.
            if (Bool(row["is_primary_key"]) || Bool(row["is_unique_constraint"]))
            {
                if (!keys.TryGetValue(objectId, out var list))
                    keys[objectId] = list = new List<(KeyConstraint, bool)>();
                list.Add((new KeyConstraint(Bool(row["is_system_named"]) ? null : Str(row["name"]),
                    Bool(row["is_primary_key"]), type == 1, meta.Keys, space), Bool(row["is_system_named"])));
                continue;
            }

            // Types 1, 2, 5 and 6 are clustered, nonclustered, clustered columnstore and
            // nonclustered columnstore. Any other type becomes a text note; for example, type_desc
            // "XML" on IX_Doc gives "xml index IX_Doc".
            var supported = type is 1 or 2 or 5 or 6;
            if (!supported)
            {
                if (!unsupported.TryGetValue(objectId, out var gap))
                    unsupported[objectId] = gap = new List<string>();
                gap.Add(Str(row["type_desc"])!.ToLowerInvariant() + " index " + Str(row["name"]));
                continue;
            }

            if (!indexes.TryGetValue(objectId, out var all))
                indexes[objectId] = all = new List<IndexDefinition>();
            // Supported indexes keep the full index data: name, type text, uniqueness, key and
            // included columns, filter, space and compression.
            all.Add(new IndexDefinition(Str(row["name"])!, Str(row["type_desc"])!, Bool(row["is_unique"]),
                meta.Keys, meta.Included, Str(row["filter_definition"]), space, compression));
        }

        // -- foreign keys ------------------------------------------------------
        var foreignKeys = new Dictionary<int, List<ForeignKey>>();
        var fkColumnRows = await Q(ForeignKeyColumnsSql).ConfigureAwait(false);
        // Column pairs are grouped per constraint and sorted by constraint_column_id, so the
        // parent and referenced lists stay aligned position by position.
        var fkColumns = fkColumnRows.GroupBy(r => Int(r["constraint_object_id"]))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => Int(r["constraint_column_id"])).ToList());
        foreach (var row in await Q(ForeignKeysSql).ConfigureAwait(false))
        {
            var objectId = Int(row["parent_object_id"]);
            if (!foreignKeys.TryGetValue(objectId, out var list))
                foreignKeys[objectId] = list = new List<ForeignKey>();
            // A foreign key with no column rows gets two empty lists.
            var pairs = fkColumns.GetValueOrDefault(Int(row["object_id"])) ?? new List<IReadOnlyDictionary<string, object?>>();
            list.Add(new ForeignKey(
                Bool(row["is_system_named"]) ? null : Str(row["name"]),
                pairs.Select(c => Str(c["parent_column"])!).ToList(),
                new ObjectName(Str(row["ref_schema"])!, Str(row["ref_table"])!),
                pairs.Select(c => Str(c["ref_column"])!).ToList(),
                Str(row["delete_referential_action_desc"])!.Replace('_', ' '),
                Str(row["update_referential_action_desc"])!.Replace('_', ' '),
                Bool(row["is_disabled"]), Bool(row["is_not_trusted"])));
        }

        // -- check constraints -------------------------------------------------
        var checkRows = await Q(ChecksSql).ConfigureAwait(false);
        // Checks are grouped by parent object. Both tables and table types read this lookup.
        var checks = checkRows.GroupBy(r => Int(r["parent_object_id"]))
            .ToDictionary(g => g.Key, g => g.Select(r => new CheckConstraint(
                Bool(r["is_system_named"]) ? null : Str(r["name"]),
                Str(r["definition"])!, Bool(r["is_disabled"]))).ToList());

        // -- tables ------------------------------------------------------------
        var tablesSql = await SqlServerCompatibility.AdaptAsync(session, TablesSql, ct).ConfigureAwait(false);
        var tableRows = await Q(tablesSql).ConfigureAwait(false);
        // The id-to-name map is built from every row before exclusion. A history table can
        // therefore still be named by its system-versioned table even if the history table itself
        // is excluded.
        var tablesById = tableRows.ToDictionary(r => Int(r["object_id"]),
            r => new ObjectName(Str(r["schema_name"])!, Str(r["name"])!));
        foreach (var row in tableRows)
        {
            var objectId = Int(row["object_id"]);
            var name = tablesById[objectId];
            if (excluded(name))
                continue;
            Temporal? temporal = null;
            // A table has a temporal spec only when sys.periods gave it a start column.
            if (Str(row["period_start"]) is { } start)
            {
                // The history name is set only when history_table_id resolves to a read table. The
                // flag is true when that table's name starts with "MSSQL_TemporalHistoryFor_".
                // Retention text is built only for temporal_type 2 with a finite unit; for
                // example, period 6 with unit MONTH gives "6 MONTHS".
                temporal = new Temporal(start, Str(row["period_end"])!,
                    row["history_table_id"] is null ? null : tablesById.TryGetValue(Int(row["history_table_id"]), out var h) ? h : null,
                    tablesById.TryGetValue(Int(row["history_table_id"]!), out var hist) && hist.Name.StartsWith("MSSQL_TemporalHistoryFor_", StringComparison.Ordinal),
                    Int(row["temporal_type"]) == 2
                        && Str(row["retention_unit"]) is { } unit && unit != "INFINITE"
                        ? $"{Int(row["retention_period"])} {unit}S" : null);
            }
            // Columns are sorted by column id. The first primary KeyConstraint becomes the primary
            // key, and the remaining keys become unique constraints. A missing lookup entry gives
            // an empty list or null.
            model.Tables[name.Key] = new Table(name, columns.GetValueOrDefault(objectId)?.OrderBy(c => c.Position).ToList() ?? new List<Column>(),
                keys.GetValueOrDefault(objectId)?.Where(k => k.Key.Primary).Select(k => k.Key).FirstOrDefault(),
                keys.GetValueOrDefault(objectId)?.Where(k => !k.Key.Primary).Select(k => k.Key).ToList() ?? new List<KeyConstraint>(),
                indexes.GetValueOrDefault(objectId) ?? new List<IndexDefinition>(),
                foreignKeys.GetValueOrDefault(objectId) ?? new List<ForeignKey>(),
                checks.GetValueOrDefault(objectId) ?? new List<CheckConstraint>(),
                tableSpaces.GetValueOrDefault(objectId).Space, temporal,
                tableSpaces.GetValueOrDefault(objectId).Compression) { Unsupported = unsupported.GetValueOrDefault(objectId) ?? new List<string>() };
        }
        // A history table carries no clause of its own — the system-versioned table says it.
        foreach (var table in model.Tables.Values.Where(t => t.Temporal?.History is not null).ToList())
            if (model.Tables.TryGetValue(table.Temporal!.History!.Value.Key, out var history))
                model.Tables[history.Name.Key] = history with { HistoryOf = table.Name };

        // -- programmable objects / types / sequences / synonyms --------------
        var depRows = await Q(DependenciesSql).ConfigureAwait(false);
        // Each module's dependencies are the distinct ObjectName keys it references.
        var dependencies = depRows.GroupBy(r => Int(r["referencing_id"]))
            .ToDictionary(g => g.Key, g => g.Select(r => new ObjectName(Str(r["ref_schema"])!, Str(r["ref_name"])!).Key).Distinct().ToList());

        // The type code is trimmed before it is stored. The definition goes through
        // SqlServerSchemaInspector.NormalizeDefinition before it is stored.
        foreach (var row in await Q(ModulesSql).ConfigureAwait(false))
        {
            var name = new ObjectName(Str(row["schema_name"])!, Str(row["name"])!);
            if (excluded(name))
                continue;
            model.Modules[name.Key] = new Module(name, Str(row["type"])!.Trim(),
                SqlServerSchemaInspector.NormalizeDefinition(Str(row["definition"])!),
                dependencies.GetValueOrDefault(Int(row["object_id"])) ?? new List<string>());
        }

        // A table type's columns, primary key and checks are found under its type_table_object_id
        // in the lookups built for tables. Its indexes and foreign keys are not read.
        foreach (var row in await Q(TableTypesSql).ConfigureAwait(false))
        {
            var name = new ObjectName(Str(row["schema_name"])!, Str(row["name"])!);
            var typeObjectId = Int(row["type_table_object_id"]);
            var typeKeyList = keys.GetValueOrDefault(typeObjectId) ?? new List<(KeyConstraint, bool)>();
            model.TableTypes[name.Key] = new TableType(name,
                columns.GetValueOrDefault(typeObjectId)?.OrderBy(c => c.Position).ToList() ?? new List<Column>(),
                typeKeyList.Select(k => k.Key).FirstOrDefault(k => k.Primary),
                checks.GetValueOrDefault(typeObjectId) ?? new List<CheckConstraint>());
        }

        foreach (var row in await Q(AliasTypesSql).ConfigureAwait(false))
        {
            var name = new ObjectName(Str(row["schema_name"])!, Str(row["name"])!);
            model.AliasTypes[name.Key] = new AliasType(name,
                TypeName("sys", Str(row["base_type"])!, false, Int(row["max_length"]), Int(row["precision"]), Int(row["scale"])),
                Bool(row["is_nullable"]));
        }

        // maxLength 0 is passed because only precision and scale affect the rendered sequence
        // type. A cached sequence with a null size gets the empty string, and an uncached one gets
        // null.
        foreach (var row in await Q(SequencesSql).ConfigureAwait(false))
        {
            var name = new ObjectName(Str(row["schema_name"])!, Str(row["name"])!);
            model.Sequences[name.Key] = new Sequence(name,
                TypeName("sys", Str(row["type_name"])!, false, 0, Int(row["precision"]), Int(row["scale"])),
                Str(row["start_value"])!, Str(row["increment"])!, Str(row["minimum_value"])!, Str(row["maximum_value"])!,
                Bool(row["is_cycling"]), Bool(row["is_cached"]) ? Str(row["cache_size"]) ?? string.Empty : null);
        }

        foreach (var row in await Q(SynonymsSql).ConfigureAwait(false))
        {
            var name = new ObjectName(Str(row["schema_name"])!, Str(row["name"])!);
            model.Synonyms[name.Key] = new Synonym(name, Str(row["base_object_name"])!);
        }

        // -- partitioning ------------------------------------------------------
        var boundaryRows = await Q(BoundariesSql).ConfigureAwait(false);
        // Boundary values are ordered by boundary_id within each function.
        var boundaries = boundaryRows.GroupBy(r => Int(r["function_id"]))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => Int(r["boundary_id"])).Select(r => Str(r["value"])!).ToList());
        // One row is read per function parameter. A function with no boundary rows gets an empty
        // list.
        foreach (var row in await Q(PartitionFunctionsSql).ConfigureAwait(false))
        {
            var typeName = Str(row["type_name"])!;
            model.PartitionFunctions[Str(row["name"])!] = new PartitionFunction(Str(row["name"])!,
                TypeName("sys", typeName, false, Int(row["max_length"]), Int(row["precision"]), Int(row["scale"])),
                Bool(row["boundary_value_on_right"]),
                boundaries.GetValueOrDefault(Int(row["function_id"])) ?? new List<string>(),
                !NumericTypes.Contains(typeName));
        }

        var filegroupRows = await Q(SchemeFilegroupsSql).ConfigureAwait(false);
        // Filegroups are listed per scheme in destination order, and the list is looked up by the
        // scheme's data_space_id.
        var filegroups = filegroupRows.GroupBy(r => Int(r["partition_scheme_id"]))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => Int(r["destination_id"])).Select(r => Str(r["name"])!).ToList());
        foreach (var row in await Q(PartitionSchemesSql).ConfigureAwait(false))
        {
            model.PartitionSchemes[Str(row["name"])!] = new PartitionScheme(Str(row["name"])!, Str(row["function_name"])!,
                filegroups.GetValueOrDefault(Int(row["data_space_id"])) ?? new List<string>());
        }

        return model;
    }

    // -------------------------------------------------------------------------

    /// <summary>Type text as SQL Server spells it, sized from the catalog's max_length, precision and scale.</summary>
    public static string TypeName(string schema, string name, bool userDefined, int maxLength, int precision, int scale)
    {
        // A user-defined type is returned as its quoted schema and name, with no size.
        if (userDefined)
            return Sql.Quote(schema) + "." + Sql.Quote(name);
        // For example, varchar with maxLength 20 gives varchar(20), and maxLength -1 gives
        // varchar(max). nvarchar with maxLength 100 gives nvarchar(50), because the catalog counts
        // bytes. decimal gives decimal(18,2), datetime2 with scale 7 gives datetime2(7), float
        // with precision 24 gives float(24), and any other name is returned as it is.
        return name.ToLowerInvariant() switch
        {
            "varchar" or "char" or "varbinary" or "binary" =>
                $"{name}({(maxLength == -1 ? "max" : maxLength.ToString(CultureInfo.InvariantCulture))})",
            "nvarchar" or "nchar" =>
                $"{name}({(maxLength == -1 ? "max" : (maxLength / 2).ToString(CultureInfo.InvariantCulture))})",
            "decimal" or "numeric" => $"{name}({precision},{scale})",
            "time" or "datetime2" or "datetimeoffset" => $"{name}({scale})",
            "float" when precision != 53 => $"float({precision})",      // float(53) prints as float
            "float" => "float",
            _ => name,
        };
    }

    /// <summary>
    /// A string value is returned as it is; any other value is formatted with invariant culture.
    /// </summary>
    private static string? Str(object? value) => value is null ? null : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// A null value reads as 0, so a missing id or size becomes zero.
    /// </summary>
    private static int Int(object? value) => value is null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// A null value reads as false, so LEFT JOIN gaps count as unset flags.
    /// </summary>
    private static bool Bool(object? value) => value is not null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
}
