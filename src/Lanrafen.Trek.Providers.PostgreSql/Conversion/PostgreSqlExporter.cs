/*
 * Reads the user-defined objects of a PostgreSQL database from the system catalogs and builds a
 * PortableSchema from them. ExportAsync clears search_path for the duration of a transaction,
 * either its own or the caller's. ReadAsync then runs each catalog query with the shared Ns prefix
 * and joins the rows in memory by object oid: columns, constraints and indexes are grouped per
 * table before the tables are emitted. Features that are not converted become schema warnings.
 * Routines, views and triggers are collected as PortableCode and ordered by CodeOrder.Sort.
 */
using System.Globalization;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.PostgreSql.Scripting;

namespace Lanrafen.Trek.Providers.PostgreSql.Conversion;

/// <summary>Reads a PostgreSQL database's portable schema.</summary>
public sealed partial class PostgreSqlExporter : ISchemaExporter
{
    // User schemas only.
    private const string Ns =
        """
        WITH ns AS (
            SELECT oid, nspname FROM pg_namespace
            WHERE nspname NOT IN ('pg_catalog', 'information_schema') AND nspname NOT LIKE 'pg\_%' AND nspname <> @state
              AND oid NOT IN (SELECT objid FROM pg_depend WHERE deptype = 'e' AND classid = 'pg_namespace'::regclass)),
        ext AS (SELECT objid FROM pg_depend WHERE deptype = 'e')
        
        """;

    /// <summary>
    /// Ordinary ('r') and partitioned ('p') tables, excluding the partitions themselves and
    /// extension members. relkind is cast to text so that S compares it as a string.
    /// </summary>
    private const string TablesSql =
        """
        SELECT c.oid, n.nspname, c.relname, c.relkind::text AS relkind, obj_description(c.oid, 'pg_class') AS comment
        FROM pg_class c JOIN ns n ON n.oid = c.relnamespace
        WHERE c.relkind IN ('r', 'p') AND NOT c.relispartition AND c.oid NOT IN (SELECT objid FROM ext);
        """;

    /// <summary>
    /// Feeds warnings only. The parent's qualified name comes from the first pg_inherits row for
    /// the partition.
    /// </summary>
    private const string PartitionsSql =
        """
        SELECT n.nspname, c.relname, (SELECT pn.nspname || '.' || pc.relname FROM pg_inherits i JOIN pg_class pc ON pc.oid = i.inhparent JOIN pg_namespace pn ON pn.oid = pc.relnamespace WHERE i.inhrelid = c.oid LIMIT 1) AS parent
        FROM pg_class c JOIN ns n ON n.oid = c.relnamespace
        WHERE c.relispartition AND c.relkind IN ('r', 'p');
        """;

    /// <summary>
    /// One row per live user column: attnum &gt; 0 drops system columns, dropped columns are
    /// skipped, and ORDER BY keeps declaration order. collation is set only when it differs from
    /// the type's default. The lateral subquery finds a sequence tied to the column by an auto
    /// ('a') or internal ('i') dependency, and pg_sequence supplies its start and increment.
    /// </summary>
    private const string ColumnsSql =
        """
        SELECT a.attrelid, a.attnum, a.attname, format_type(a.atttypid, a.atttypmod) AS type, a.attnotnull,
               pg_get_expr(d.adbin, d.adrelid) AS def, a.attidentity::text AS attidentity, a.attgenerated::text AS attgenerated,
               CASE WHEN a.attcollation <> t.typcollation THEN co.collname END AS collation,
               col_description(a.attrelid, a.attnum) AS comment,
               sq.seq_name AS serial_seq, s.seqstart, s.seqincrement
        FROM pg_attribute a
        JOIN pg_class c ON c.oid = a.attrelid
        JOIN pg_namespace cn ON cn.oid = c.relnamespace
        JOIN pg_type t ON t.oid = a.atttypid
        LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
        LEFT JOIN pg_collation co ON co.oid = a.attcollation
        LEFT JOIN LATERAL (
            SELECT sn.nspname || '.' || sc.relname AS seq_name, sc.oid AS seq_oid
            FROM pg_depend dep JOIN pg_class sc ON sc.oid = dep.objid JOIN pg_namespace sn ON sn.oid = sc.relnamespace
            WHERE dep.refobjid = a.attrelid AND dep.refobjsubid = a.attnum AND dep.classid = 'pg_class'::regclass
              AND dep.refclassid = 'pg_class'::regclass AND sc.relkind = 'S' AND dep.deptype IN ('a', 'i')
            LIMIT 1) sq ON true
        LEFT JOIN pg_sequence s ON s.seqrelid = sq.seq_oid
        WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p') AND cn.oid IN (SELECT oid FROM ns)
        ORDER BY a.attrelid, a.attnum;
        """;

    /// <summary>
    /// conislocal keeps constraints declared on the table itself rather than inherited ones.
    /// check_expr is the bare CHECK expression, and def is the full definition text used in the
    /// exclusion warning.
    /// </summary>
    private const string ConstraintsSql =
        """
        SELECT con.oid, con.conrelid, con.conname, con.contype::text AS contype, con.confdeltype::text AS confdeltype, con.confupdtype::text AS confupdtype,
               rn.nspname AS ref_schema, rc.relname AS ref_table, pg_get_constraintdef(con.oid) AS def,
               CASE WHEN con.contype = 'c' THEN pg_get_expr(con.conbin, con.conrelid) END AS check_expr
        FROM pg_constraint con
        JOIN pg_class c ON c.oid = con.conrelid
        JOIN ns n ON n.oid = c.relnamespace
        LEFT JOIN pg_class rc ON rc.oid = con.confrelid
        LEFT JOIN pg_namespace rn ON rn.oid = rc.relnamespace
        WHERE con.contype IN ('p', 'u', 'c', 'f', 'x') AND con.conislocal
        ORDER BY con.conrelid, con.contype, con.conname;
        """;

    /// <summary>
    /// WITH ORDINALITY numbers conkey entries from 1. confkey[k.ord] pairs each local column with
    /// the referenced column at the same position, and fattname is null for primary and unique
    /// keys.
    /// </summary>
    private const string ConstraintColumnsSql =
        """
        SELECT con.oid, k.ord, a.attname, fa.attname AS fattname
        FROM pg_constraint con
        JOIN pg_class c ON c.oid = con.conrelid
        JOIN ns n ON n.oid = c.relnamespace
        CROSS JOIN LATERAL unnest(con.conkey) WITH ORDINALITY AS k(attnum, ord)
        JOIN pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.attnum
        LEFT JOIN pg_attribute fa ON fa.attrelid = con.confrelid AND fa.attnum = con.confkey[k.ord]
        WHERE con.contype IN ('p', 'u', 'f');
        """;

    /// <summary>
    /// Indexes that back a primary key, unique or exclusion constraint are left out because they
    /// arrive through ConstraintsSql. Ordering by name fixes the order of each table's index list.
    /// </summary>
    private const string IndexesSql =
        """
        SELECT i.indexrelid, i.indrelid, ic.relname, i.indisunique, am.amname, pg_get_expr(i.indpred, i.indrelid, true) AS pred
        FROM pg_index i
        JOIN pg_class ic ON ic.oid = i.indexrelid
        JOIN pg_am am ON am.oid = ic.relam
        JOIN pg_class t ON t.oid = i.indrelid
        JOIN ns n ON n.oid = t.relnamespace
        WHERE NOT EXISTS (SELECT 1 FROM pg_constraint con WHERE con.conindid = i.indexrelid AND con.contype IN ('p', 'u', 'x'))
        ORDER BY ic.relname;
        """;

    /// <summary>
    /// indnatts counts key and INCLUDE columns. indkey and indoption are zero-based vectors, hence
    /// k.n - 1. An indkey of 0 marks an expression, whose text comes from pg_get_indexdef, and
    /// attname is then null. Bit 1 of indoption is DESC, and positions past indnkeyatts are
    /// included columns.
    /// </summary>
    private const string IndexColumnsSql =
        """
        SELECT i.indexrelid, k.n, pg_get_indexdef(i.indexrelid, k.n, true) AS coldef, i.indkey[k.n - 1] = 0 AS is_expr,
               (i.indoption[k.n - 1] & 1) = 1 AS descending, k.n > i.indnkeyatts AS included, a.attname
        FROM pg_index i
        JOIN pg_class t ON t.oid = i.indrelid
        JOIN ns n ON n.oid = t.relnamespace
        CROSS JOIN LATERAL generate_series(1, i.indnatts) AS k(n)
        LEFT JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[k.n - 1];
        """;

    private const string EnumsSql = "SELECT t.oid, n.nspname, t.typname FROM pg_type t JOIN ns n ON n.oid = t.typnamespace\nWHERE t.typtype = 'e' AND t.oid NOT IN (SELECT objid FROM ext) ORDER BY n.nspname, t.typname;";
    /// <summary>
    /// Not filtered by schema; ReadAsync looks up only the enums returned by EnumsSql.
    /// enumsortorder keeps the declared label order.
    /// </summary>
    private const string EnumLabelsSql = "SELECT enumtypid, enumlabel FROM pg_enum ORDER BY enumtypid, enumsortorder;";

    private const string DomainsSql =
        """
        SELECT t.oid, n.nspname, t.typname, format_type(t.typbasetype, t.typtypmod) AS base, t.typnotnull, t.typdefault
        FROM pg_type t JOIN ns n ON n.oid = t.typnamespace
        WHERE t.typtype = 'd' AND t.oid NOT IN (SELECT objid FROM ext) ORDER BY n.nspname, t.typname;
        """;

    /// <summary>
    /// contypid &lt;&gt; 0 selects constraints owned by domains. Rows are matched to domains by
    /// oid, so there is no schema filter.
    /// </summary>
    private const string DomainChecksSql = "SELECT contypid, conname, pg_get_constraintdef(oid) AS def FROM pg_constraint WHERE contypid <> 0 AND contype = 'c' ORDER BY conname;";
    /// <summary>
    /// c.relkind = 'c' keeps standalone composite types and drops the row types that every table
    /// and view also has.
    /// </summary>
    private const string CompositesSql = "SELECT n.nspname, t.typname FROM pg_type t JOIN ns n ON n.oid = t.typnamespace JOIN pg_class c ON c.oid = t.typrelid\nWHERE t.typtype = 'c' AND c.relkind = 'c' AND t.oid NOT IN (SELECT objid FROM ext);";

    /// <summary>
    /// Sequences with an internal dependency (identity columns) are excluded here. Serial sequences
    /// have an auto dependency, so they still come back and ReadAsync drops them through
    /// ownedSequences.
    /// </summary>
    private const string SequencesSql =
        """
        SELECT n.nspname, c.relname, format_type(s.seqtypid, NULL) AS type, s.seqstart, s.seqincrement, s.seqmin, s.seqmax, s.seqcycle
        FROM pg_sequence s JOIN pg_class c ON c.oid = s.seqrelid JOIN ns n ON n.oid = c.relnamespace
        WHERE c.oid NOT IN (SELECT objid FROM ext)
          AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = c.oid AND d.classid = 'pg_class'::regclass AND d.deptype = 'i')
        ORDER BY n.nspname, c.relname;
        """;

    /// <summary>
    /// def is produced only for functions ('f') and procedures ('p'). Aggregates and window
    /// functions get null and become warnings. Ordering by oid keeps overloads in a stable order.
    /// </summary>
    private const string RoutinesSql =
        """
        SELECT p.oid, n.nspname, p.proname, p.prokind::text AS prokind, l.lanname,
               CASE WHEN p.prokind IN ('f', 'p') THEN pg_get_functiondef(p.oid) END AS def
        FROM pg_proc p JOIN ns n ON n.oid = p.pronamespace JOIN pg_language l ON l.oid = p.prolang
        WHERE p.oid NOT IN (SELECT objid FROM ext)
        ORDER BY n.nspname, p.proname, p.oid;
        """;

    /// <summary>
    /// 'v' is a plain view and 'm' a materialized view. pg_get_viewdef returns only the SELECT
    /// text, pretty-printed.
    /// </summary>
    private const string ViewsSql = "SELECT c.oid, n.nspname, c.relname, c.relkind::text AS relkind, pg_get_viewdef(c.oid, true) AS def\nFROM pg_class c JOIN ns n ON n.oid = c.relnamespace\nWHERE c.relkind IN ('v', 'm') AND c.oid NOT IN (SELECT objid FROM ext)\nORDER BY c.oid;";

    /// <summary>
    /// A view's rewrite rule depends on the relations and functions it reads. COALESCE picks
    /// whichever of the two matched, and the rule's dependency on its own view is excluded.
    /// DISTINCT collapses the per-column entries into one row per referenced object.
    /// </summary>
    private const string ViewDependenciesSql =
        """
        SELECT DISTINCT r.ev_class AS view_oid, rn.nspname AS ref_schema, COALESCE(rc.relname, rp.proname) AS ref_name
        FROM pg_rewrite r
        JOIN pg_depend d ON d.objid = r.oid AND d.classid = 'pg_rewrite'::regclass
        LEFT JOIN pg_class rc ON d.refclassid = 'pg_class'::regclass AND rc.oid = d.refobjid
        LEFT JOIN pg_proc rp ON d.refclassid = 'pg_proc'::regclass AND rp.oid = d.refobjid
        JOIN pg_namespace rn ON rn.oid = COALESCE(rc.relnamespace, rp.pronamespace)
        WHERE COALESCE(rc.oid, rp.oid) IS NOT NULL AND d.refobjid <> r.ev_class;
        """;

    /// <summary>
    /// tgisinternal filters triggers the server creates itself. Triggers on partitions are skipped
    /// because partition rows are converted with the parent.
    /// </summary>
    private const string TriggersSql =
        """
        SELECT tg.tgname, n.nspname, c.relname, pg_get_triggerdef(tg.oid, true) AS def, pn.nspname AS fn_schema, p.proname AS fn_name
        FROM pg_trigger tg
        JOIN pg_class c ON c.oid = tg.tgrelid
        JOIN ns n ON n.oid = c.relnamespace
        JOIN pg_proc p ON p.oid = tg.tgfoid
        JOIN pg_namespace pn ON pn.oid = p.pronamespace
        WHERE NOT tg.tgisinternal AND NOT c.relispartition
        ORDER BY n.nspname, c.relname, tg.tgname;
        """;

    /// <inheritdoc />
    public async Task<PortableSchema> ExportAsync(IDatabaseSession session, ExportOptions options, CancellationToken cancellationToken)
    {
        // When the caller has no transaction, this method opens one and rolls it back at the end.
        // set_config with is_local true lasts only until the transaction ends, so the rollback
        // also restores search_path.
        bool own = !session.InTransaction;
        string? previous = null;
        if (own)
        {
            await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Inside the caller's transaction, a rollback is not possible, so the current
            // search_path is saved here and put back in finally.
            IReadOnlyList<IReadOnlyDictionary<string, object>> d = await session.QueryAsync("SELECT current_setting('search_path') AS p;", null, cancellationToken).ConfigureAwait(false);
            previous = (string)d[0]["p"];
        }
        try
        {
            // An empty search_path makes format_type and the pg_get_* functions schema-qualify
            // names outside pg_catalog. Those texts can then be replayed elsewhere.
            await session.QueryAsync("SELECT set_config('search_path', '', true);", null, cancellationToken).ConfigureAwait(false);
            return await ReadAsync(session, options, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // CancellationToken.None lets the cleanup run even after the caller's token has been
            // cancelled.
            if (own) await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            else await session.QueryAsync("SELECT set_config('search_path', @path, true);", new Dictionary<string, object?> { ["path"] = previous }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static async Task<PortableSchema> ReadAsync(IDatabaseSession session, ExportOptions options, CancellationToken cancellationToken)
    {
        // Every query contains Ns and therefore @state, so each query passes this same parameter
        // set.
        var stateParameters = new Dictionary<string, object?> { ["state"] = options.StateSchema };
        async Task<IReadOnlyList<IReadOnlyDictionary<string, object>>> QueryRowsAsync(string sql)
            => await session.QueryAsync(Ns + sql, stateParameters, cancellationToken).ConfigureAwait(false);
        bool IsExcluded(string s, string n) => options.Excluded(new PortableName(s, n));

        // public is the default schema, so the query below lists only the other schemas.
        var schema = new PortableSchema { SourceProvider = "postgresql", DefaultSchema = "public" };
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync("SELECT nspname FROM ns WHERE nspname <> 'public' ORDER BY nspname;"))
            schema.Schemas.Add(S(r["nspname"]));

        // Keyed by table oid. Only tables that are not excluded enter this map, and the column,
        // constraint and index loops skip any oid missing from it.
        var tables = new Dictionary<long, (PortableName Name, string? Comment)>();
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(TablesSql))
        {
            var name = new PortableName(S(r["nspname"]), S(r["relname"]));
            if (IsExcluded(name.Schema, name.Name)) continue;
            if (S(r["relkind"]) == "p") schema.Warnings.Add($"{name}: partitioning is not converted; it becomes one table holding every partition's rows.");
            tables[L(r["oid"])] = (name, S(r["comment"]));
        }
        // These warnings are not checked against the exclusion list.
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(PartitionsSql))
            schema.Warnings.Add($"{S(r["nspname"])}.{S(r["relname"])}: partition of {S(r["parent"])}; its rows are converted with the parent table.");
        var columns = new Dictionary<long, List<PortableColumn>>();
        // Holds "schema.name" strings in the same unquoted form that SequencesSql rows are checked
        // against.
        var ownedSequences = new HashSet<string>(StringComparer.Ordinal);
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(ColumnsSql))
        {
            long oid = L(r["attrelid"]);
            if (!tables.ContainsKey(oid)) continue;
            string? def = S(r["def"]);
            string identity = S(r["attidentity"])!;
            // 'a' is GENERATED ALWAYS and 'd' is BY DEFAULT; the flag is true only for ALWAYS. Any
            // other value means the column is not an identity.
            PortableIdentity? portableIdentity = identity is "a" or "d" ? new PortableIdentity(L(r["seqstart"]), L(r["seqincrement"]), S(r["attidentity"]) == "a") : null;
            if (portableIdentity is null)
            {
                string? seq = S(r["serial_seq"]);
                // A serial column becomes a by-default identity. For example, id serial with
                // default nextval('public.t_id_seq'::regclass) and sequence public.t_id_seq gives
                // identity (1, 1, false). The default is dropped and the sequence name recorded,
                // so the sequence is not exported on its own.
                if (seq is not null && def is not null && def.StartsWith("nextval(", StringComparison.Ordinal)) { portableIdentity = new PortableIdentity(L(r["seqstart"]), L(r["seqincrement"]), false); ownedSequences.Add(seq); def = null; }
            }
            // For a stored generated column ('s'), def holds the generation expression, so it
            // moves to Computed instead of Default.
            bool generated = S(r["attgenerated"]) == "s";
            if (!columns.TryGetValue(oid, out List<PortableColumn>? list)) columns[oid] = list = [];
            list!.Add(new PortableColumn(S(r["attname"])!, S(r["type"])!, !B(r["attnotnull"]))
            {
                Default = generated ? null : def,
                Computed = generated ? def : null,
                ComputedStored = generated,
                Identity = portableIdentity,
                Collation = S(r["collation"]),
                Comment = S(r["comment"])
            });
        }
        // constraint columns
        var constraintColumns = (await QueryRowsAsync(ConstraintColumnsSql)).GroupBy(r => L(r["oid"])).ToDictionary(g => g.Key, g => g.OrderBy(r => L(r["ord"])).Select(r => (Column: S(r["attname"])!, Ref: S(r["fattname"]))).ToList());
        var primary = new Dictionary<long, PortableKey>();
        var uniques = new Dictionary<long, List<PortableKey>>();
        var checks = new Dictionary<long, List<PortableCheck>>();
        var foreign = new Dictionary<long, List<PortableForeignKey>>();
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(ConstraintsSql))
        {
            long tbl = L(r["conrelid"]);
            if (!tables.TryGetValue(tbl, out var t)) continue;
            // Check and exclusion constraints have no rows in ConstraintColumnsSql, so they get an
            // empty list.
            List<(string Column, string? Ref)> cols = constraintColumns.GetValueOrDefault(L(r["oid"])) ?? [];
            string name = S(r["conname"])!;
            switch (S(r["contype"]))
            {
                case "p": primary[tbl] = new PortableKey(name, [.. cols.Select(c => c.Column)]); break;
                case "u": Add(uniques, tbl, new PortableKey(name, [.. cols.Select(c => c.Column)])); break;
                case "c": Add(checks, tbl, new PortableCheck(name, S(r["check_expr"]))); break;
                // Local and referenced column lists are built from the same ordered pairs, so
                // position i of one matches position i of the other.
                case "f": Add(foreign, tbl, new PortableForeignKey(name, [.. cols.Select(c => c.Column)], new PortableName(S(r["ref_schema"])!, S(r["ref_table"])!), [.. cols.Select(c => c.Ref)], Action(S(r["confdeltype"])), Action(S(r["confupdtype"])))); break;
                case "x": schema.Warnings.Add($"{t.Name}: exclusion constraint {name} ({S(r["def"])}) is not converted."); break;
            }
        }
        // indexes
        var indexColumns = (await QueryRowsAsync(IndexColumnsSql)).GroupBy(r => L(r["indexrelid"])).ToDictionary(g => g.Key, g => g.OrderBy(r => L(r["n"])).ToList());
        var indexes = new Dictionary<long, List<PortableIndex>>();
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(IndexesSql))
        {
            long tbl = L(r["indrelid"]);
            if (!tables.ContainsKey(tbl)) continue;
            List<IReadOnlyDictionary<string, object>> cols = indexColumns.GetValueOrDefault(L(r["indexrelid"])) ?? [];
            string amName = S(r["amname"])!;
            // Key columns come before included columns in n order. An expression column carries
            // its definition text with the expression flag set. A btree method is stored as null,
            // and any other access method is kept by name.
            Add(indexes, tbl, new PortableIndex(S(r["relname"])!, B(r["indisunique"]),
                [.. cols.Where(c => !B(c["included"])).Select(c => B(c["is_expr"]) ? new PortableIndexColumn(S(c["coldef"])!, true, B(c["descending"])) : new PortableIndexColumn(S(c["attname"])!, false, B(c["descending"])))],
                [.. cols.Where(c => B(c["included"])).Select(c => S(c["attname"])!)], S(r["pred"]), amName == "btree" ? null : amName));
        }
        // Tables are emitted by ordinal schema and then name. A table with no rows in a lookup
        // gets an empty list, or a null primary key.
        foreach (KeyValuePair<long, (PortableName Name, string? Comment)> pair in tables.OrderBy(t => t.Value.Name.Schema, StringComparer.Ordinal).ThenBy(t => t.Value.Name.Name, StringComparer.Ordinal))
            schema.Tables.Add(new PortableTable(pair.Value.Name,
                columns.GetValueOrDefault(pair.Key) ?? [],
                primary.GetValueOrDefault(pair.Key),
                uniques.GetValueOrDefault(pair.Key) ?? [],
                checks.GetValueOrDefault(pair.Key) ?? [],
                foreign.GetValueOrDefault(pair.Key) ?? [],
                indexes.GetValueOrDefault(pair.Key) ?? [])
            { Comment = pair.Value.Comment });

        // enums
        var labels = (await QueryRowsAsync(EnumLabelsSql)).GroupBy(r => L(r["enumtypid"])).ToDictionary(g => g.Key, g => g.Select(r => S(r["enumlabel"])!).ToList());
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(EnumsSql))
            schema.Enums.Add(new PortableEnum(new PortableName(S(r["nspname"])!, S(r["typname"])!), labels.GetValueOrDefault(L(r["oid"])) ?? []));

        // domains
        // pg_get_constraintdef returns "CHECK (expr)", and the regex keeps only the inner
        // expression. The greedy group with the \z anchor strips just the outermost parentheses:
        // for "CHECK ((VALUE > 0))" the group is "(VALUE > 0)". When the text does not match, the
        // full definition is kept.
        var domainChecks = (await QueryRowsAsync(DomainChecksSql)).GroupBy(r => L(r["contypid"])).ToDictionary(g => g.Key, g => g.Select(r => { string n = S(r["conname"])!; var m = CheckRegex().Match(S(r["def"])!); return new PortableCheck(n, m.Success ? m.Groups[1].Value : S(r["def"])); }).ToList());
        // typnotnull is inverted into the domain's nullability.
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(DomainsSql))
            schema.Domains.Add(new PortableDomain(new PortableName(S(r["nspname"])!, S(r["typname"])!), S(r["base"])!, !B(r["typnotnull"]), S(r["typdefault"]), domainChecks.GetValueOrDefault(L(r["oid"])) ?? []));

        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(CompositesSql))
            schema.Warnings.Add($"composite type {S(r["nspname"])}.{S(r["typname"])} is not converted.");

        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(SequencesSql))
        {
            var name = new PortableName(S(r["nspname"])!, S(r["relname"])!);
            // Serial sequences recorded from ColumnsSql are skipped because their columns already
            // carry them as identities.
            if (ownedSequences.Contains(name.Schema + "." + name.Name) || IsExcluded(name.Schema, name.Name)) continue;
            schema.Sequences.Add(new PortableSequence(name, S(r["type"])!, L(r["seqstart"]), L(r["seqincrement"]), L(r["seqmin"]), L(r["seqmax"]), B(r["seqcycle"])));
        }
        // plpgsql routines go into code. SQL routines, views and triggers go into later and are
        // appended after them.
        var code = new List<PortableCode>();
        var later = new List<PortableCode>();
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(RoutinesSql))
        {
            var name = new PortableName(S(r["nspname"])!, S(r["proname"])!);
            if (IsExcluded(name.Schema, name.Name)) continue;
            string lang = S(r["lanname"])!;
            string prokind = S(r["prokind"])!;
            // prokind 'a' is an aggregate and 'w' a window function; both are reported and
            // skipped.
            if (prokind is "a" or "w") { schema.Warnings.Add($"{(prokind == "a" ? "aggregate" : "window function")} {name} is not converted."); continue; }
            if (lang is not "plpgsql" and not "sql") { schema.Warnings.Add($"function {name} is written in {lang} and is not converted."); continue; }
            (lang == "plpgsql" ? code : later).Add(new PortableCode(prokind == "p" ? PortableCodeKind.Procedure : PortableCodeKind.Function, name, S(r["def"])!) { Language = lang });
        }
        // Maps view oid to the distinct Keys of the objects it reads, which become DependsOn.
        var viewDependencies = (await QueryRowsAsync(ViewDependenciesSql)).GroupBy(r => L(r["view_oid"])).ToDictionary(g => g.Key, g => g.Select(r => new PortableName(S(r["ref_schema"])!, S(r["ref_name"])!).Key).Distinct().ToList());
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(ViewsSql))
        {
            var name = new PortableName(S(r["nspname"])!, S(r["relname"])!);
            if (IsExcluded(name.Schema, name.Name)) continue;
            bool materialized = S(r["relkind"]) == "m";
            // Wraps the query in a full CREATE statement. Trailing whitespace and semicolons are
            // trimmed and a single ';' is added, so "SELECT 1;\n" becomes "... AS\nSELECT 1;".
            string definition = $"CREATE {(materialized ? "MATERIALIZED " : string.Empty)}VIEW {Sql.Ident(name.Schema)}.{Sql.Ident(name.Name)} AS\n{S(r["def"])!.TrimEnd().TrimEnd(';')};";
            later.Add(new PortableCode(PortableCodeKind.View, name, definition) { Materialized = materialized, Language = "sql", DependsOn = viewDependencies.GetValueOrDefault(L(r["oid"])) ?? [] });
        }
        foreach (IReadOnlyDictionary<string, object> r in await QueryRowsAsync(TriggersSql))
        {
            var table = new PortableName(S(r["nspname"])!, S(r["relname"])!);
            if (IsExcluded(table.Schema, table.Name)) continue;
            // The trigger is named in its table's schema. pg_get_triggerdef returns the statement
            // without a terminator, so ';' is appended. Language is always plpgsql.
            later.Add(new PortableCode(PortableCodeKind.Trigger, new PortableName(table.Schema, S(r["tgname"])!), S(r["def"])! + ";")
            {
                Table = table,
                TriggerFunction = new PortableName(S(r["fn_schema"])!, S(r["fn_name"])!),
                Language = "plpgsql"
            });
        }
        code.AddRange(later);
        schema.Code.AddRange(CodeOrder.Sort(code));
        return schema;
    }

    /// <summary>
    /// Creates the per-key list on first use, then appends to it.
    /// </summary>
    private static void Add<T>(Dictionary<long, List<T>> map, long key, T value) { if (!map.TryGetValue(key, out List<T>? l)) map[key] = l = []; l.Add(value); }

    /// <summary>
    /// Maps pg_constraint action letters to SQL. 'a' and any other value fall through to NO ACTION.
    /// </summary>
    private static string Action(string? code) => code switch { "r" => "RESTRICT", "c" => "CASCADE", "n" => "SET NULL", "d" => "SET DEFAULT", _ => "NO ACTION" };
    /// <summary>
    /// Null stays null; non-string values such as oids or chars are formatted with the invariant
    /// culture.
    /// </summary>
    private static string? S(object? value) => value switch { null => null, string s => s, _ => Convert.ToString(value, CultureInfo.InvariantCulture) };
    /// <summary>
    /// Null becomes 0, as with seqstart for a column that has no sequence.
    /// </summary>
    private static long L(object? value) => value is null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Any value that is not a boolean true, null included, reads as false.
    /// </summary>
    private static bool B(object? value) => value is bool b && b;

    /// <summary>
    /// Singleline lets the group span check expressions written over several lines.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\ACHECK\s*\((.*)\)\s*\z", System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex CheckRegex();
}
