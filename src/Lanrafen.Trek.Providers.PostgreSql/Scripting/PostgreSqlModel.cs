/*
 * Reads one PostgreSQL database's catalogs into in-memory dictionaries, most of them keyed by a
 * "type identity" string such as "table public.t", together with ready-made CREATE and DROP
 * statements. ReadAsync sets up a transaction and an empty search_path, then ReadCoreAsync runs a
 * fixed series of catalog queries. Each query is prefixed with shared CTEs that limit rows to
 * managed schemas and to objects outside extensions. Table-attached objects are read after the
 * tables so they can find their table's key, and triggers also look up views read earlier.
 * Comments, grants, default privileges and dependencies come last, and the dependency sets are
 * copied onto each entry in Objects before the model is returned.
 */
using System.Globalization;
using System.Text;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

// One database's system catalogs read as ordinary SQL rows. Every object is keyed by the display string from
// pg_identify_object and carries the statements that create and drop it.
internal sealed class PostgreSqlModel
{
    // Every catalog read starts like this: the managed schemas, extension members, and the relations outside extensions.
    private const string Common =
        "WITH ns AS (\n    SELECT oid, nspname FROM pg_namespace\n"
      + "    WHERE nspname NOT IN ('pg_catalog', 'information_schema') AND nspname NOT LIKE 'pg\\_%' AND nspname <> @state),\n"
      + "ext AS (SELECT objid FROM pg_depend WHERE deptype = 'e'),\n"
      + "skip AS (SELECT oid FROM pg_class WHERE false),\n"
      + "rel AS (SELECT c.* FROM pg_class c JOIN ns n ON n.oid = c.relnamespace WHERE c.oid NOT IN (SELECT objid FROM ext))\n";

    /// <summary>
    /// Keyed by pg_identify_object's type plus identity, so a foreign table lands under "foreign
    /// table x" and plain and partitioned tables under "table x"; FindTableKey looks up exactly
    /// these two prefixes.
    /// </summary>
    public Dictionary<string, PgTable> Tables { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only through Add. A later Add with the same key replaces the earlier entry, and the
    /// final step copies each entry's dependencies from Depends by this key.
    /// </summary>
    public Dictionary<string, PgObject> Objects { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PgSequence> Sequences { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PgEnum> Enums { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PgDomain> Domains { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PgComposite> Composites { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, PgPublication> Publications { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the COMMENT ON target text from CommentTarget. The tuple pairs the key of the whole
    /// object the comment belongs to (its table, for a column comment) with the comment text.
    /// </summary>
    public Dictionary<string, (string Owner, string Comment)> Comments { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by a full grant clause such as "SELECT ON TABLE public.t TO reader" and valued with
    /// the granted object's key; the ordinal sorted comparer makes iteration order independent of
    /// query row order.
    /// </summary>
    public SortedDictionary<string, string> Grants { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry holds the FOR ROLE / IN SCHEMA part and the grant part separated by "|"; being a
    /// set, the same rule read twice is stored once.
    /// </summary>
    public SortedSet<string> DefaultPrivileges { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a dependent's "type identity" string to the strings it depends on, from normal
    /// pg_depend rows; an object never lists itself.
    /// </summary>
    public Dictionary<string, HashSet<string>> Depends { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Human-readable notes for objects that were found but not scripted: ordered-set or
    /// hypothetical aggregates and subscriptions.
    /// </summary>
    public List<string> Unsupported { get; } = [];

    public static async Task<PostgreSqlModel> ReadAsync(IDatabaseSession session, string stateSchema, Func<string, bool> excluded, CancellationToken ct)
    {
        // Only a transaction this method starts itself is rolled back afterwards; a caller's open
        // transaction is left for the caller to end. A transaction is needed because set_config
        // with is_local true lasts only until the transaction ends.
        bool own = !session.InTransaction;
        if (own) await session.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            // An empty search_path makes every pg_get_*def call print schema-qualified names.
            await session.QueryAsync("SELECT set_config('search_path', '', true);", null, ct).ConfigureAwait(false);
            return await ReadCoreAsync(session, stateSchema, excluded, ct).ConfigureAwait(false);
        }
        finally
        {
            // The rollback discards the local search_path and nothing else, since only reads ran;
            // CancellationToken.None lets it run even after ct has been canceled.
            if (own) await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the queries in an order later steps depend on: tables before constraints, indexes,
    /// triggers, statistics and policies, which skip rows whose table key is missing; views before
    /// triggers; and every Objects entry before the final dependency copy.
    /// </summary>
    private static async Task<PostgreSqlModel> ReadCoreAsync(IDatabaseSession session, string stateSchema, Func<string, bool> excluded, CancellationToken ct)
    {
        // One parameter dictionary serves every query; only @state, used by the ns filter in
        // Common, is bound.
        Dictionary<string, object?> parameters = new() { ["state"] = stateSchema };
        // Prepends Common to each query so ns, ext, skip and rel are in scope; queries that use
        // none of them still carry the prefix.
        async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> QueryRowsAsync(string sql)
            => await session.QueryAsync(Common + sql, parameters, ct).ConfigureAwait(false);
        // The predicate receives raw, unquoted names joined by a dot, e.g. schema sales and name
        // orders give "sales.orders"; a true result skips that object.
        bool IsExcluded(string schema, string name) => schema is not null && excluded(schema + "." + name);

        var m = new PostgreSqlModel();

        // ---- Non-Table Objects ----

        // Schemas.
        foreach (var row in await QueryRowsAsync("SELECT nspname AS name, quote_ident(nspname) AS ident FROM ns;"))
        {
            string name = S(row["name"])!;
            // public still passes the ns filter, so its objects are read, but no CREATE or DROP
            // SCHEMA object is produced for it.
            if (name == "public") continue;
            string ident = S(row["ident"])!;
            // Key and statements use the quote_ident form, while the third value holds the raw
            // schema name.
            Add(m, new("schema " + ident, "schema", name, "CREATE SCHEMA " + ident + ";", "DROP SCHEMA IF EXISTS " + ident + ";", Phase.Schema, null));
        }

        // Extensions.
        foreach (var row in await QueryRowsAsync("SELECT e.extname, n.nspname, e.extversion FROM pg_extension e JOIN pg_namespace n ON n.oid = e.extnamespace WHERE e.extname <> 'plpgsql';"))
        {
            string name = S(row["extname"])!;
            // The third value joins name, schema and version with "|", so a change in any one of
            // them gives a different value; plpgsql is left out by the query.
            Add(m, new("extension " + Sql.Ident(name), "extension", $"{name}|{row["nspname"]}|{row["extversion"]}",
                $"CREATE EXTENSION IF NOT EXISTS {Sql.Ident(name)} WITH SCHEMA {Sql.Ident(S(row["nspname"])!)} VERSION {Sql.Literal(S(row["extversion"])!)};",
                "DROP EXTENSION IF EXISTS " + Sql.Ident(name) + ";", Phase.Extension, null));
        }

        // Collations.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_collation'::regclass, co.oid, 0)).identity AS id, n.nspname, co.collname, co.collprovider::text AS provider, co.collisdeterministic AS det,
       co.collcollate, co.collctype, COALESCE(to_jsonb(co) ->> 'colllocale', to_jsonb(co) ->> 'colliculocale') AS locale
FROM pg_collation co JOIN ns n ON n.oid = co.collnamespace WHERE co.oid NOT IN (SELECT objid FROM ext);"))
        {
            string schema = S(row["nspname"])!;
            string name = S(row["collname"])!;
            if (IsExcluded(schema, name)) continue;
            // id is pg_identify_object's identity, already schema-qualified and quoted, and is
            // used unchanged in both statements.
            string id = S(row["id"])!;
            // Provider code "i" becomes icu; every other provider code is written as libc.
            string provider = S(row["provider"]) == "i" ? "icu" : "libc";
            // ICU collations take colllocale or colliculocale, whichever column the server has,
            // since to_jsonb ->> yields NULL for a missing key; collcollate and then an empty
            // literal are the fallbacks.
            string locale = provider == "icu" ? "locale = " + Sql.Literal(S(row["locale"]) ?? S(row["collcollate"]) ?? string.Empty)
                : "lc_collate = " + Sql.Literal(S(row["collcollate"]) ?? string.Empty) + ", lc_ctype = " + Sql.Literal(S(row["collctype"]) ?? string.Empty);
            // The deterministic option is written only when it is false; e.g. a nondeterministic
            // ICU collation gives "CREATE COLLATION public.ci (provider = icu, locale = ...,
            // deterministic = false);".
            string sql = $"CREATE COLLATION {id} (provider = {provider}, {locale}{(B(row["det"]) ? string.Empty : ", deterministic = false")});";
            Add(m, new("collation " + id, "collation", sql, sql, "DROP COLLATION IF EXISTS " + id + ";", Phase.Collation, null));
        }

        // User-defined enum, domain, range and composite types.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_type'::regclass, t.oid, 0)).identity AS id, n.nspname, t.typname, t.typtype::text AS kind,
       (SELECT string_agg(quote_literal(enumlabel), ',' ORDER BY enumsortorder) FROM pg_enum WHERE enumtypid = t.oid) AS labels,
       format_type(t.typbasetype, t.typtypmod) AS base, t.typnotnull, t.typdefault,
       CASE WHEN t.typcollation <> 0 AND t.typcollation <> (SELECT typcollation FROM pg_type WHERE oid = t.typbasetype) THEN (SELECT quote_ident(cn.nspname) || '.' || quote_ident(c.collname) FROM pg_collation c JOIN pg_namespace cn ON cn.oid = c.collnamespace WHERE c.oid = t.typcollation) END AS collation,
       (SELECT string_agg(quote_ident(conname) || ' ' || pg_get_constraintdef(oid), E'\n' ORDER BY conname) FROM pg_constraint WHERE contypid = t.oid AND contype <> 'n') AS constraints,
       (SELECT format_type(rngsubtype, NULL) FROM pg_range WHERE rngtypid = t.oid) AS subtype,
       (SELECT string_agg(quote_ident(attname) || E'\t' || format_type(atttypid, atttypmod), E'\n' ORDER BY attnum) FROM pg_attribute WHERE attrelid = t.typrelid AND attnum > 0 AND NOT attisdropped) AS attributes
FROM pg_type t JOIN ns n ON n.oid = t.typnamespace
WHERE (t.typtype IN ('e', 'd', 'r') OR (t.typtype = 'c' AND (SELECT relkind FROM pg_class WHERE oid = t.typrelid) = 'c'))
  AND t.oid NOT IN (SELECT objid FROM ext);"))
        {
            // The exclusion check tests the raw type name, so a composite type is matched by its
            // typname.
            if (IsExcluded(S(row["nspname"])!, S(row["typname"])!)) continue;
            string identity = S(row["id"])!;
            switch (S(row["kind"]))
            {
                case "e":
                    // The empty check keeps SplitLabels from turning "" into one empty label; an
                    // enum with no labels gets an empty list.
                    m.Enums["type " + identity] = new("type " + identity, identity,
                        (S(row["labels"]) ?? string.Empty).Length == 0 ? [] : SplitLabels(S(row["labels"])!));
                    break;
                case "d":
                    // Each constraint line is cut at its first space into (name, definition); e.g.
                    // "positive CHECK ((VALUE > 0))" gives ("positive", "CHECK ((VALUE > 0))").
                    // The query leaves out not-null constraints, which typnotnull carries instead.
                    var constraints = (S(row["constraints"]) ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => { int s = c.IndexOf(' '); return (c[..s], c[(s + 1)..]); }).ToList();
                    // The collation column is non-null only when the domain's collation differs
                    // from its base type's.
                    m.Domains["type " + identity] = new("type " + identity, identity, S(row["base"])!, S(row["collation"]), S(row["typdefault"]), B(row["typnotnull"]), constraints);
                    break;
                case "r":
                    // Only SUBTYPE is written; no other range option is read from the catalog.
                    string rangeSql = $"CREATE TYPE {identity} AS RANGE (SUBTYPE = {S(row["subtype"])});";
                    Add(m, new("type " + identity, "range", rangeSql, rangeSql, "DROP TYPE IF EXISTS " + identity + ";", Phase.Range, null));
                    break;
                // The default branch handles kind "c"; the query admits a composite only when its
                // pg_class row has relkind "c", which leaves out the row types of tables and
                // views.
                default:
                    // Attributes arrive as "name<TAB>type" lines in attnum order and are split at
                    // the tab into (name, type) pairs.
                    var kv = (S(row["attributes"]) ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => { int s = a.IndexOf('\t'); return (a[..s], a[(s + 1)..]); }).ToList();
                    m.Composites["composite type " + identity] = new("composite type " + identity, identity, kv);
                    break;
            }
        }

        // Foreign-data wrappers.
        foreach (var row in await QueryRowsAsync(
            @"SELECT w.fdwname, w.fdwhandler::regproc::text AS handler, w.fdwvalidator::regproc::text AS validator, w.fdwoptions
FROM pg_foreign_data_wrapper w WHERE w.oid NOT IN (SELECT objid FROM ext);"))
        {
            string name = Sql.Ident(S(row["fdwname"])!);
            // regproc renders a zero oid as "-", so that value means no handler or validator and
            // the clause is left out.
            string sql = $"CREATE FOREIGN DATA WRAPPER {name}{(S(row["handler"]) is {} handler && handler != "-" ? " HANDLER " + handler : string.Empty)}"
                + $"{(S(row["validator"]) is {} validator && validator != "-" ? " VALIDATOR " + validator : string.Empty)}{Options(row["fdwoptions"])};";
            // The key prefix "foreign-data wrapper" matches pg_identify_object's type text used by
            // the comment and dependency rows; the kind string is spelled without the hyphen.
            Add(m, new("foreign-data wrapper " + name, "foreign data wrapper", sql, sql, "DROP FOREIGN DATA WRAPPER IF EXISTS " + name + ";", Phase.Wrapper, null));
        }

        // Servers with their user mappings.
        foreach (var row in await QueryRowsAsync(
            @"SELECT s.srvname, w.fdwname, s.srvtype, s.srvversion, s.srvoptions FROM pg_foreign_server s JOIN pg_foreign_data_wrapper w ON w.oid = s.srvfdw
WHERE s.oid NOT IN (SELECT objid FROM ext);"))
        {
            string name = Sql.Ident(S(row["srvname"])!);
            // TYPE and VERSION clauses appear only when the catalog value is non-null; wrapper
            // options follow as an OPTIONS clause.
            string sql = $"CREATE SERVER {name}" + (S(row["srvtype"]) is {} type ? " TYPE " + Sql.Literal(type) : string.Empty)
                + (S(row["srvversion"]) is {} version ? " VERSION " + Sql.Literal(version) : string.Empty) + " FOREIGN DATA WRAPPER "
                + Sql.Ident(S(row["fdwname"])!) + Options(row["srvoptions"]) + ";";
            Add(m, new("server " + name, "server", sql, sql, "DROP SERVER IF EXISTS " + name + ";", Phase.Server, null));
        }

        // User mappings are not limited by the ns or ext filters, so every row of pg_user_mappings
        // becomes an object.
        foreach (var row in await QueryRowsAsync(
            @"SELECT um.srvname, um.usename FROM pg_user_mappings um;"))
        {
            // The user name public becomes the PUBLIC keyword rather than a quoted role; the key
            // keeps the raw user and server names.
            string user = S(row["usename"]) == "public" ? "PUBLIC" : Sql.Ident(S(row["usename"])!);
            string sql = $"CREATE USER MAPPING FOR {user} SERVER {Sql.Ident(S(row["srvname"])!)};";
            Add(m, new("user mapping for " + S(row["usename"]) + " on server " + S(row["srvname"]), "user mapping", sql, sql,
                $"DROP USER MAPPING IF EXISTS FOR {user} SERVER {Sql.Ident(S(row["srvname"])!)};", Phase.UserMapping, null));
        }

        // Sequences that stand alone: identity sequences come back with their column, so they are skipped here.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS id, n.nspname, c.relname, format_type(s.seqtypid, NULL) AS type,
       s.seqstart, s.seqincrement, s.seqmin, s.seqmax, s.seqcache, s.seqcycle,
       (SELECT (pg_identify_object('pg_class'::regclass, d.refobjid, 0)).identity || '.' || quote_ident(a.attname)
        FROM pg_depend d JOIN pg_attribute a ON a.attrelid = d.refobjid AND a.attnum = d.refobjsubid
        WHERE d.objid = c.oid AND d.deptype = 'a' AND d.classid = 'pg_class'::regclass AND d.refclassid = 'pg_class'::regclass LIMIT 1) AS owned_by
FROM pg_sequence s JOIN rel c ON c.oid = s.seqrelid JOIN ns n ON n.oid = c.relnamespace
WHERE NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = c.oid AND d.deptype = 'i');"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["relname"])!)) continue;
            string id = S(row["id"])!;
            // Sequences go into their own dictionary, not Objects, so the final step copies no
            // dependencies onto them. owned_by is "table.column" from an auto dependency on a
            // column, or null when the sequence is not owned.
            m.Sequences[$"sequence {id}"] = new("sequence " + id, id, S(row["type"])!, S(row["seqstart"])!, S(row["seqincrement"])!,
                S(row["seqmin"])!, S(row["seqmax"])!, S(row["seqcache"])!, B(row["seqcycle"]), S(row["owned_by"]));
        }

        // Routines: functions, procedures and window functions.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_proc'::regclass, p.oid, 0)).type AS kind, (pg_identify_object('pg_proc'::regclass, p.oid, 0)).identity AS id,
       n.nspname, p.proname, p.prokind::text AS prokind, pg_get_functiondef(p.oid) AS def,
       pg_get_function_result(p.oid) AS result, pg_get_function_arguments(p.oid) AS args
FROM pg_proc p JOIN ns n ON n.oid = p.pronamespace
WHERE p.prokind IN ('f', 'p', 'w') AND p.oid NOT IN (SELECT objid FROM ext);"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["proname"])!)) continue;
            // kind is pg_identify_object's type, such as "function" or "procedure", and is reused
            // in the key and, upper-cased, in DROP.
            string kind = S(row["kind"])!;
            string id = S(row["id"])!;
            // pg_get_functiondef ends with a newline and no semicolon; TrimEnd strips the
            // whitespace and ";" is added only to the create statement.
            string def = S(row["def"])!.TrimEnd();
            // ReplaceSignature joins prokind, result type and argument list with "|", e.g.
            // "f|integer|a integer"; Routine holds the raw schema and routine name.
            Add(m, new(kind + " " + id, kind, def, def + ";", $"DROP {kind.ToUpperInvariant()} IF EXISTS {id};", Phase.Function, null)
            { ReplaceSignature = $"{S(row["prokind"])}|{S(row["result"])}|{S(row["args"])}", Routine = (S(row["nspname"])!, S(row["proname"])!) });
        }

        // Plain aggregates; ordered-set and hypothetical ones are reported as unsupported.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_proc'::regclass, p.oid, 0)).identity AS id, n.nspname, p.proname, a.aggkind::text AS aggkind,
       a.aggtransfn::regproc::text AS sfunc, format_type(a.aggtranstype, NULL) AS stype, a.aggfinalfn::regproc::text AS ffunc,
       a.aggcombinefn::regproc::text AS cfunc, a.agginitval, a.aggsortop::regoperator::text AS sortop,
       pg_get_function_identity_arguments(p.oid) AS args, quote_ident(n.nspname) || '.' || quote_ident(p.proname) AS qname
FROM pg_proc p JOIN pg_aggregate a ON a.aggfnoid = p.oid JOIN ns n ON n.oid = p.pronamespace
WHERE p.prokind = 'a' AND p.oid NOT IN (SELECT objid FROM ext);"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["proname"])!)) continue;
            // Only aggkind "n" is scripted; any other kind is noted in Unsupported and not added
            // to Objects.
            if (S(row["aggkind"]) != "n") { m.Unsupported.Add("ordered-set or hypothetical aggregate " + S(row["id"])!); continue; }
            string id = S(row["id"])!;
            var options = new List<string> { "SFUNC = " + S(row["sfunc"])!, "STYPE = " + S(row["stype"])! };
            // Missing support functions come back from regproc as "-", and a missing sort operator
            // from regoperator as "0"; these cases add no option.
            if (S(row["ffunc"]) is {} ffunc && ffunc != "-") options.Add("FINALFUNC = " + ffunc);
            if (S(row["cfunc"]) is {} cfunc && cfunc != "-") options.Add("COMBINEFUNC = " + cfunc);
            // INITCOND is written as a literal because agginitval holds the initial state in text
            // form.
            if (S(row["agginitval"]) is {} initval) options.Add("INITCOND = " + Sql.Literal(initval));
            // The regoperator text loses its argument list; e.g. "pg_catalog.<(integer,integer)"
            // becomes OPERATOR(pg_catalog.<).
            if (S(row["sortop"]) is {} sortop && sortop != "0")
                options.Add("SORTOP = OPERATOR(" + sortop[..sortop.IndexOf('(', StringComparison.Ordinal)] + ")");
            // qname quotes both the schema name and the routine name through quote_ident.
            string sql = $"CREATE AGGREGATE {S(row["qname"])}({S(row["args"])}) ({string.Join(", ", options)});";
            Add(m, new("aggregate " + id, "aggregate", sql, sql, "DROP AGGREGATE IF EXISTS " + id + ";", Phase.Aggregate, null));
        }

        // Operators.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_operator'::regclass, o.oid, 0)).identity AS id, n.nspname, o.oprname,
       CASE WHEN o.oprleft = 0 THEN NULL ELSE format_type(o.oprleft, NULL) END AS lt, CASE WHEN o.oprright = 0 THEN NULL ELSE format_type(o.oprright, NULL) END AS rt,
       o.oprcode::regprocedure::text AS func, o.oprcom::regoperator::text AS com, o.oprnegate::regoperator::text AS neg,
       o.oprrest::regproc::text AS rest, o.oprjoin::regproc::text AS jn, o.oprcanhash, o.oprcanmerge
FROM pg_operator o JOIN ns n ON n.oid = o.oprnamespace WHERE o.oid NOT IN (SELECT objid FROM ext);"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["oprname"])!)) continue;
            string id = S(row["id"])!;
            // Operator names are symbols and stay unquoted; only the schema goes through
            // Sql.Ident.
            string name = Sql.Ident(S(row["nspname"])!) + "." + S(row["oprname"])!;
            var options = new List<string> { "FUNCTION = " + S(row["func"])![..S(row["func"])!.IndexOf('(', StringComparison.Ordinal)] };
            // An operand type of zero is returned as NULL by the query, so a prefix operator gets
            // no LEFTARG.
            if (S(row["lt"]) is {} lt) options.Add("LEFTARG = " + lt);
            if (S(row["rt"]) is {} rt) options.Add("RIGHTARG = " + rt);
            // TrimSignature keeps the commutator's or negator's qualified name without its
            // argument types, inside OPERATOR(...).
            if (S(row["com"]) is {} com && com != "0") options.Add("COMMUTATOR = OPERATOR(" + TrimSignature(com) + ")");
            if (S(row["neg"]) is {} neg && neg != "0") options.Add("NEGATOR = OPERATOR(" + TrimSignature(neg) + ")");
            if (S(row["rest"]) is {} rest && rest != "-") options.Add("RESTRICT = " + rest);
            if (S(row["jn"]) is {} join && join != "-") options.Add("JOIN = " + join);
            // HASHES and MERGES are bare flags with no value.
            if (B(row["oprcanhash"])) options.Add("HASHES");
            if (B(row["oprcanmerge"])) options.Add("MERGES");
            string sql = $"CREATE OPERATOR {name} ({string.Join(", ", options)});";
            Add(m, new("operator " + id, "operator", sql, sql, "DROP OPERATOR IF EXISTS " + id + ";", Phase.Operator, null));
        }

        // User-defined casts.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_cast'::regclass, c.oid, 0)).identity AS id, format_type(c.castsource, NULL) AS src, format_type(c.casttarget, NULL) AS tgt,
       c.castfunc::regprocedure::text AS func, c.castcontext::text AS ctx, c.castmethod::text AS method
FROM pg_cast c WHERE c.oid >= 16384 AND c.oid NOT IN (SELECT objid FROM ext);"))
        {
            // castmethod "f" names the function, "i" uses I/O conversion, and any other code, such
            // as binary coercion, gives WITHOUT FUNCTION.
            string via = S(row["method"]) switch { "f" => "WITH FUNCTION " + S(row["func"]), "i" => "WITH INOUT", _ => "WITHOUT FUNCTION" };
            // castcontext "e" falls to the default branch and adds no AS clause.
            string context = S(row["ctx"]) switch { "a" => " AS ASSIGNMENT", "i" => " AS IMPLICIT", _ => string.Empty };
            string sql = $"CREATE CAST ({S(row["src"])} AS {S(row["tgt"])}) {via}{context};";
            // DROP CAST is built from the source and target types rather than from the identity
            // string.
            Add(m, new("cast " + S(row["id"]), "cast", sql, sql, $"DROP CAST IF EXISTS ({S(row["src"])} AS {S(row["tgt"])});", Phase.Cast, null));
        }

        // Text-search dictionaries and configurations; mappings are dumped as ALTER statements after the configuration exists.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_ts_dict'::regclass, d.oid, 0)).identity AS id, n.nspname, d.dictname,
       (SELECT quote_ident(tn.nspname) || '.' || quote_ident(t.tmplname) FROM pg_ts_template t JOIN pg_namespace tn ON tn.oid = t.tmplnamespace WHERE t.oid = d.dicttemplate) AS template, d.dictinitoption
FROM pg_ts_dict d JOIN ns n ON n.oid = d.dictnamespace WHERE d.oid NOT IN (SELECT objid FROM ext);"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["dictname"])!)) continue;
            // dictinitoption is pasted unchanged after the template when present.
            string sql = $"CREATE TEXT SEARCH DICTIONARY {S(row["id"])} (TEMPLATE = {S(row["template"])}{(S(row["dictinitoption"]) is {} opt ? ", " + opt : string.Empty)});";
            Add(m, new("text search dictionary " + S(row["id"]), "text search dictionary", sql, sql, "DROP TEXT SEARCH DICTIONARY IF EXISTS " + S(row["id"]) + ";", Phase.TextSearchDictionary, null));
        }

        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_ts_config'::regclass, c.oid, 0)).identity AS id, n.nspname, c.cfgname,
       (SELECT quote_ident(pn.nspname) || '.' || quote_ident(p.prsname) FROM pg_ts_parser p JOIN pg_namespace pn ON pn.oid = p.prsnamespace WHERE p.oid = c.cfgparser) AS parser,
       (SELECT string_agg(format('ALTER TEXT SEARCH CONFIGURATION %s ADD MAPPING FOR %s WITH %s;', (pg_identify_object('pg_ts_config'::regclass, c.oid, 0)).identity, tt.alias, dicts), E'\n' ORDER BY tt.alias)
        FROM (SELECT m.maptokentype, string_agg(m.mapdict::regdictionary::text, ', ' ORDER BY m.mapseqno) AS dicts FROM pg_ts_config_map m WHERE m.mapcfg = c.oid GROUP BY m.maptokentype) g
        JOIN ts_token_type(c.cfgparser) tt ON tt.tokid = g.maptokentype) AS mappings
FROM pg_ts_config c JOIN ns n ON n.oid = c.cfgnamespace WHERE c.oid NOT IN (SELECT objid FROM ext);"))
        {
            // For each configuration kept, TokenTypes runs one more query to list every token
            // alias of its parser.
            if (IsExcluded(S(row["nspname"])!, S(row["cfgname"])!)) continue;
            // Mappings for every token type of the parser are dropped before the configuration's own are added.
            var aliases = await TokenTypes(session, S(row["parser"])!, ct).ConfigureAwait(false);
            // The create statement has three parts: CREATE with the parser, DROP MAPPING for every
            // alias, then the ADD MAPPING lines built by the query, one per token type with
            // dictionaries in mapseqno order.
            string sql = $"CREATE TEXT SEARCH CONFIGURATION {S(row["id"])} (PARSER = {S(row["parser"])});\n"
                + $"ALTER TEXT SEARCH CONFIGURATION {S(row["id"])} DROP MAPPING IF EXISTS FOR {string.Join(", ", aliases)};"
                + (S(row["mappings"]) is { } map ? "\n" + map : string.Empty);
            Add(m, new("text search configuration " + S(row["id"]), "text search configuration", sql, sql, "DROP TEXT SEARCH CONFIGURATION IF EXISTS " + S(row["id"]) + ";", Phase.TextSearchConfig, null));
        }

        // ---- Tables ----

        // Columns, grouped per relation and ordered by position.
        var columns = (await QueryRowsAsync(
            @"SELECT a.attrelid, a.attnum, a.attname, format_type(a.atttypid, a.atttypmod) AS type, a.attnotnull, a.attidentity::text AS identity, a.attgenerated::text AS generated,
       pg_get_expr(d.adbin, d.adrelid) AS def,
       CASE WHEN a.attcollation <> t.typcollation THEN (SELECT quote_ident(cn.nspname) || '.' || quote_ident(co.collname) FROM pg_collation co JOIN pg_namespace cn ON cn.oid = co.collnamespace WHERE co.oid = a.attcollation) END AS collation,
       CASE a.attstorage WHEN 'p' THEN 'PLAIN' WHEN 'e' THEN 'EXTERNAL' WHEN 'm' THEN 'MAIN' ELSE 'EXTENDED' END AS storage,
       CASE t.typstorage WHEN 'p' THEN 'PLAIN' WHEN 'e' THEN 'EXTERNAL' WHEN 'm' THEN 'MAIN' ELSE 'EXTENDED' END AS default_storage,
       NULLIF(array_to_string(ARRAY(SELECT o FROM unnest(a.attoptions) AS o WHERE left(o, 3) <> 'pg_'), ', '), '') AS options,
       (SELECT format('START WITH %s INCREMENT BY %s MINVALUE %s MAXVALUE %s CACHE %s%s', s.seqstart, s.seqincrement, s.seqmin, s.seqmax, s.seqcache, CASE WHEN s.seqcycle THEN ' CYCLE' ELSE '' END)
        FROM pg_depend dp JOIN pg_sequence s ON s.seqrelid = dp.objid WHERE dp.refobjid = a.attrelid AND dp.refobjsubid = a.attnum AND dp.deptype = 'i' AND dp.classid = 'pg_class'::regclass) AS identity_options
FROM pg_attribute a
JOIN rel c ON c.oid = a.attrelid
JOIN pg_type t ON t.oid = a.atttypid
LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
WHERE a.attnum > 0 AND NOT a.attisdropped AND a.attislocal AND c.relkind IN ('r', 'p', 'f');")).GroupBy(r => Convert.ToUInt32(r["attrelid"], CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.OrderBy(r => Convert.ToInt32(r["attnum"], CultureInfo.InvariantCulture)).ToList());

        // The columns dictionary, read just above, is grouped by attrelid as uint in attnum order;
        // it keeps only local, non-dropped columns of tables, partitioned tables and foreign
        // tables, so inherited columns stay with their parent.
        foreach (var row in await QueryRowsAsync(
            @"SELECT c.oid, (pg_identify_object('pg_class'::regclass, c.oid, 0)).type AS kind, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS id,
       n.nspname, c.relname, c.relkind::text AS relkind, c.relpersistence::text AS persistence, c.relispartition,
       pg_get_partkeydef(c.oid) AS partkey, pg_get_expr(c.relpartbound, c.oid) AS bound,
       (SELECT string_agg((pg_identify_object('pg_class'::regclass, i.inhparent, 0)).identity, ', ' ORDER BY i.inhseqno) FROM pg_inherits i WHERE i.inhrelid = c.oid) AS parents,
       array_to_string(c.reloptions, ', ') AS options, (SELECT quote_ident(spcname) FROM pg_tablespace WHERE oid = c.reltablespace) AS tablespace,
       c.relreplident::text AS replident, (SELECT quote_ident(ic.relname) FROM pg_index ix JOIN pg_class ic ON ic.oid = ix.indexrelid WHERE ix.indrelid = c.oid AND ix.indisreplident) AS replindex,
       c.relrowsecurity, c.relforcerowsecurity,
       (SELECT quote_ident(s.srvname) FROM pg_foreign_table ft JOIN pg_foreign_server s ON s.oid = ft.ftserver WHERE ft.ftrelid = c.oid) AS server,
       (SELECT ft.ftoptions FROM pg_foreign_table ft WHERE ft.ftrelid = c.oid) AS ftoptions
FROM rel c JOIN ns n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'f');"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["relname"])!)) continue;
            // The oid is converted to uint to match the grouping key of the columns dictionary.
            uint oid = Convert.ToUInt32(row["oid"], CultureInfo.InvariantCulture);
            string kind = S(row["kind"])!;
            string id = S(row["id"])!;
            // parents holds parent identities joined with ", " in inhseqno order; a null value
            // gives an empty list.
            var parents = (S(row["parents"]) ?? string.Empty).Split(", ", StringSplitOptions.RemoveEmptyEntries).ToList();
            // A partition gets its single parent as the partition parent and an empty inherits
            // list; any other table keeps all its parents as inheritance.
            bool partition = B(row["relispartition"]);
            // Columns are renumbered 1, 2, ... in attnum order, so dropped columns leave no gap:
            // attnums 1 and 3 become positions 1 and 2. A missing group gives no columns, and
            // storage is null when it equals the type's default. Replica identity codes f, n and i
            // become FULL, NOTHING and USING INDEX with the index name; any other code is DEFAULT.
            var table = new PgTable(kind + " " + id, id, S(row["relkind"])![0], S(row["persistence"])![0],
                (columns.GetValueOrDefault(oid) ?? []).Select((c, i) => new PgColumn(S(c["attname"])!, i + 1, S(c["type"])!,
                    B(c["attnotnull"]), S(c["def"]), Char(c["identity"]), S(c["identity_options"]), Char(c["generated"]), S(c["collation"]),
                    S(c["storage"]) == S(c["default_storage"]) ? null : S(c["storage"]), S(c["default_storage"])!, S(c["options"]))).ToList(),
                partition ? [] : parents, partition ? parents.FirstOrDefault() : null,
                S(row["bound"]), S(row["partkey"]), S(row["options"]), S(row["tablespace"]),
                S(row["replident"])! switch { "f" => "FULL", "n" => "NOTHING", "i" => "USING INDEX " + S(row["replindex"]), _ => "DEFAULT" },
                B(row["relrowsecurity"]), B(row["relforcerowsecurity"]), S(row["server"]), Options(row["ftoptions"]));
            m.Tables[kind + " " + id] = table;
        }

        // A snapshot of the table keys taken once all tables are read; FindTableKey tries "table "
        // then "foreign table " and returns null for an excluded relation or one that is not a
        // table.
        HashSet<string> tableKeys = [.. m.Tables.Keys];
        string? FindTableKey(string identity) => new[] { "table " + identity, "foreign table " + identity }.FirstOrDefault(tableKeys.Contains);

        // ---- Table-Attached Objects ----

        // Constraints, each attached to its table.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_constraint'::regclass, con.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS tbl,
       quote_ident(con.conname) AS name, con.contype::text AS contype, pg_get_constraintdef(con.oid) AS def, con.convalidated
FROM pg_constraint con JOIN rel c ON c.oid = con.conrelid
WHERE con.contype IN ('p', 'u', 'f', 'c', 'x') AND con.conislocal AND con.conparentid = 0;"))
        {
            // Constraints whose table key is missing are skipped; conislocal and conparentid = 0
            // leave out inherited constraints and those cloned onto partitions.
            if (FindTableKey(S(row["tbl"])!) is not {} table) continue;
            // Foreign keys and checks get their own phases; primary, unique and exclusion
            // constraints share Phase.Key.
            int rank = S(row["contype"]) switch { "f" => Phase.ForeignKey, "c" => Phase.Check, _ => Phase.Key };
            string def = S(row["def"])!;
            string sql = $"ALTER TABLE {S(row["tbl"])} ADD CONSTRAINT {S(row["name"])} {def};";
            // The third value is the bare constraint definition, while the create statement wraps
            // it in ALTER TABLE ... ADD CONSTRAINT.
            Add(m, new("table constraint " + S(row["id"]), S(row["contype"]) == "f" ? "foreign key" : "constraint", def, sql,
                $"ALTER TABLE {S(row["tbl"])} DROP CONSTRAINT IF EXISTS {S(row["name"])};", rank, table));
        }

        // Standalone indexes.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_class'::regclass, ic.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, t.oid, 0)).identity AS tbl, t.relkind::text AS relkind,
       pg_get_indexdef(i.indexrelid) AS def, (SELECT quote_ident(spcname) FROM pg_tablespace WHERE oid = ic.reltablespace) AS tablespace
FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid JOIN rel t ON t.oid = i.indrelid
WHERE NOT EXISTS (SELECT 1 FROM pg_constraint con WHERE con.conindid = i.indexrelid AND con.conrelid = i.indrelid AND con.contype IN ('p', 'u', 'x'))
  AND NOT EXISTS (SELECT 1 FROM pg_inherits inh WHERE inh.inhrelid = i.indexrelid);"))
        {
            // The query leaves out indexes that back primary, unique or exclusion constraints and
            // indexes that are partitions of a parent index.
            string tbl = S(row["tbl"])!;
            bool materialized = S(row["relkind"]) == "m";
            // Indexes on materialized views are tied to the "materialized view" key without
            // checking that it exists; any other index needs a table key or is skipped.
            string? table = materialized ? "materialized view " + tbl : FindTableKey(tbl);
            if (table is null) continue;
            // pg_get_indexdef writes ON ONLY for a partitioned table; replacing it gives a
            // statement that also builds the index on the partitions.
            string sql = S(row["def"])!.Replace(" ON ONLY ", " ON ", StringComparison.Ordinal);
            if (S(row["tablespace"]) is {} space)
            {
                // TABLESPACE must come before a partial index's WHERE; e.g. "CREATE INDEX i ON
                // public.t USING btree (a) WHERE (a > 0)" with space fast becomes "... (a)
                // TABLESPACE fast WHERE (a > 0)".
                int i = sql.LastIndexOf(" WHERE ", StringComparison.Ordinal);
                sql = i < 0 ? sql + " TABLESPACE " + space : sql[..i] + " TABLESPACE " + space + sql[i..];
            }
            // Indexes on materialized views take Phase.ViewIndex, all others Phase.Index.
            Add(m, new("index " + S(row["id"]), "index", sql, sql + ";", "DROP INDEX IF EXISTS " + S(row["id"]) + ";",
                materialized ? Phase.ViewIndex : Phase.Index, table));
        }

        // ---- Library Objects ----

        // Views and materialized views.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_class'::regclass, c.oid, 0)).type AS kind, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS id, n.nspname, c.relname,
       pg_get_viewdef(c.oid) AS def, array_to_string(c.reloptions, ', ') AS options
FROM rel c JOIN ns n ON n.oid = c.relnamespace WHERE c.relkind IN ('v', 'm');"))
        {
            if (IsExcluded(S(row["nspname"])!, S(row["relname"])!)) continue;
            string kind = S(row["kind"])!;
            string id = S(row["id"])!;
            // pg_get_viewdef ends with a semicolon, which is trimmed so the definition can be
            // wrapped in the CREATE statement.
            string def = S(row["def"])!.TrimEnd().TrimEnd(';');
            string options = S(row["options"]) is {} o ? " WITH (" + o + ")" : string.Empty;
            // Materialized views are created WITH DATA, so they are populated when created.
            string sql = kind == "view"
                ? $"CREATE VIEW {id}{options} AS\n{def};"
                : $"CREATE MATERIALIZED VIEW {id}{options} AS\n{def}\nWITH DATA;";
            // Views get Routine with their raw schema and relation names, as routines do.
            Add(m, new(kind + " " + id, kind, sql, sql, $"DROP {kind.ToUpperInvariant()} IF EXISTS {id};", Phase.View, null)
            { Routine = (S(row["nspname"])!, S(row["relname"])!) });
        }

        // Triggers and rules; a trigger's enablement state is an ALTER of its own.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_trigger'::regclass, tg.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS tbl,
       quote_ident(tg.tgname) AS name, pg_get_triggerdef(tg.oid) AS def, tg.tgenabled::text AS enabled
FROM pg_trigger tg JOIN rel c ON c.oid = tg.tgrelid
WHERE NOT tg.tgisinternal AND COALESCE((to_jsonb(tg) ->> 'tgparentid')::oid, 0) = 0;"))
        {
            string tbl = S(row["tbl"])!;
            // A trigger attaches to a table key, or to a view key when a view with that identity
            // was added above; otherwise it is skipped. The tgparentid check leaves out triggers
            // cloned onto partitions and reads as 0 where the column does not exist.
            string? table = FindTableKey(tbl) ?? (m.Objects.ContainsKey("view " + tbl) ? "view " + tbl : null);
            if (table is null) continue;
            // tgenabled codes D, R and A append an ALTER after CREATE TRIGGER; "O" and any other
            // code add nothing.
            string state = S(row["enabled"]) switch
            {
                "D" => $"\nALTER TABLE {tbl} DISABLE TRIGGER {S(row["name"])};",
                "R" => $"\nALTER TABLE {tbl} ENABLE REPLICA TRIGGER {S(row["name"])};",
                "A" => $"\nALTER TABLE {tbl} ENABLE ALWAYS TRIGGER {S(row["name"])};",
                _ => string.Empty,
            };
            string sql = S(row["def"]) + ";" + state;
            Add(m, new("trigger " + S(row["id"]), "trigger", sql, sql, $"DROP TRIGGER IF EXISTS {S(row["name"])} ON {tbl};",
                Phase.Trigger, table));
        }

        // The query leaves out _RETURN, the rule that holds a view's own definition.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_rewrite'::regclass, rw.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS tbl,
       quote_ident(rw.rulename) AS name, pg_get_ruledef(rw.oid) AS def
FROM pg_rewrite rw JOIN rel c ON c.oid = rw.ev_class WHERE rw.rulename <> '_RETURN';"))
        {
            string tbl = S(row["tbl"])!;
            // A rule not on a known table is tied to a "view" key without checking that such a
            // view was read.
            string table = FindTableKey(tbl) ?? "view " + tbl;
            string def = S(row["def"])!.TrimEnd();
            // A semicolon is appended only when pg_get_ruledef did not already end with one.
            Add(m, new("rule " + S(row["id"]), "rule", def, def.EndsWith(';') ? def : def + ";", $"DROP RULE IF EXISTS {S(row["name"])} ON {tbl};",
                Phase.Rule, table));
        }

        // Extended statistics.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_statistic_ext'::regclass, st.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, st.stxrelid, 0)).identity AS tbl,
       pg_get_statisticsobjdef(st.oid) AS def
FROM pg_statistic_ext st JOIN ns n ON n.oid = st.stxnamespace JOIN rel c ON c.oid = st.stxrelid;"))
        {
            // Statistics objects on relations that are not tables, such as materialized views, are
            // skipped.
            if (FindTableKey(S(row["tbl"])!) is not {} table) continue;
            Add(m, new("statistics object " + S(row["id"]), "statistics", S(row["def"])!, S(row["def"]) + ";", "DROP STATISTICS IF EXISTS " + S(row["id"]) + ";",
                Phase.Statistics, table));
        }

        // Policies.
        foreach (var row in await QueryRowsAsync(
            @"SELECT (pg_identify_object('pg_policy'::regclass, pol.oid, 0)).identity AS id, (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity AS tbl,
       quote_ident(pol.polname) AS name, pol.polcmd::text AS cmd, pol.polpermissive,
       (SELECT string_agg(CASE WHEN r = 0 THEN 'PUBLIC' ELSE quote_ident(pg_get_userbyid(r)) END, ', ' ORDER BY CASE WHEN r = 0 THEN 'PUBLIC' ELSE quote_ident(pg_get_userbyid(r)) END) FROM unnest(pol.polroles) r) AS roles,
       pg_get_expr(pol.polqual, pol.polrelid) AS qual, pg_get_expr(pol.polwithcheck, pol.polrelid) AS wcheck
FROM pg_policy pol JOIN rel c ON c.oid = pol.polrelid;"))
        {
            if (FindTableKey(S(row["tbl"])!) is not {} table) continue;
            // polcmd "*" falls to the default branch and becomes ALL.
            string cmd = S(row["cmd"]) switch { "r" => "SELECT", "a" => "INSERT", "w" => "UPDATE", "d" => "DELETE", _ => "ALL" };
            // roles arrives sorted, with oid 0 written as PUBLIC; a null list also gives PUBLIC.
            // USING and WITH CHECK appear only when their expression is present.
            string sql = $"CREATE POLICY {S(row["name"])} ON {S(row["tbl"])} AS {(B(row["polpermissive"]) ? "PERMISSIVE" : "RESTRICTIVE")} FOR {cmd} TO {S(row["roles"]) ?? "PUBLIC"}"
                + $"{(S(row["qual"]) is {} qual ? " USING (" + qual + ")" : string.Empty)}{(S(row["wcheck"]) is {} wcheck ? " WITH CHECK (" + wcheck + ")" : string.Empty)};";
            Add(m, new("policy " + S(row["id"]), "policy", sql, sql, $"DROP POLICY IF EXISTS {S(row["name"])} ON {S(row["tbl"])};", Phase.Policy, table));
        }

        // Publications. Subscriptions are not managed: CREATE SUBSCRIPTION's connection string holds a password.
        foreach (var row in await QueryRowsAsync(
            @"SELECT p.pubname, p.puballtables, concat_ws(', ', CASE WHEN p.pubinsert THEN 'insert' END, CASE WHEN p.pubupdate THEN 'update' END, CASE WHEN p.pubdelete THEN 'delete' END, CASE WHEN p.pubtruncate THEN 'truncate' END) AS publish,
       (SELECT string_agg(quote_ident(pt.schemaname) || '.' || quote_ident(pt.tablename), ', ' ORDER BY pt.schemaname, pt.tablename) FROM pg_publication_tables pt WHERE pt.pubname = p.pubname) AS tables
FROM pg_publication p;"))
        {
            // Publications are not filtered by schema or extension; the key uses the quoted name.
            string name = Sql.Ident(S(row["pubname"])!);
            // publish lists the enabled operations, e.g. "insert, update, delete"; tables come
            // from pg_publication_tables as quoted schema.table names split on ", ".
            m.Publications["publication " + name] = new("publication " + name, name, B(row["puballtables"]), S(row["publish"]),
                (S(row["tables"]) ?? string.Empty).Split(", ", StringSplitOptions.RemoveEmptyEntries));
        }

        foreach (var row in await QueryRowsAsync(
            @"SELECT quote_ident(e.evtname) AS name, e.evtevent, e.evtfoid::regprocedure::text AS func, e.evtenabled::text AS enabled,
       (SELECT string_agg(quote_literal(t), ', ') FROM unnest(e.evttags) t) AS tags
FROM pg_event_trigger e WHERE e.oid NOT IN (SELECT objid FROM ext);"))
        {
            string name = S(row["name"])!;
            // WHEN TAG appears only when tags exist; enabled codes D, R and A append an ALTER
            // EVENT TRIGGER, and any other code adds nothing.
            string sql = $"CREATE EVENT TRIGGER {name} ON {S(row["evtevent"])}{(S(row["tags"]) is {} tags ? " WHEN TAG IN (" + tags + ")" : string.Empty)} EXECUTE FUNCTION {S(row["func"])};"
                + S(row["enabled"]) switch { "D" => "\nALTER EVENT TRIGGER " + name + " DISABLE;", "R" => "\nALTER EVENT TRIGGER " + name + " ENABLE REPLICA;", "A" => "\nALTER EVENT TRIGGER " + name + " ENABLE ALWAYS;", _ => string.Empty };
            Add(m, new("event trigger " + name, "event trigger", sql, sql, "DROP EVENT TRIGGER IF EXISTS " + name + ";", Phase.EventTrigger, null));
        }

        // Subscriptions of the current database are only noted in Unsupported, never scripted.
        foreach (var row in await QueryRowsAsync("SELECT subname FROM pg_subscription WHERE subdbid = (SELECT oid FROM pg_database WHERE datname = current_database());"))
            m.Unsupported.Add("subscription " + S(row["subname"]) + " (its connection holds a password)");

        // ---- Managed Database State ----

        // Comments, on managed relations and their inner parts, plus the schemas' own.
        foreach (var row in await QueryRowsAsync(
            @"SELECT o.type, o.identity, d.description, d.objsubid, w.type || ' ' || w.identity AS owner
FROM pg_description d CROSS JOIN LATERAL pg_identify_object(d.classoid, d.objoid, d.objsubid) o CROSS JOIN LATERAL pg_identify_object(d.classoid, d.objoid, 0) w
WHERE (o.schema IN (SELECT nspname FROM ns) OR (d.classoid = 'pg_namespace'::regclass AND d.objoid IN (SELECT oid FROM ns))
       OR d.classoid IN ('pg_event_trigger'::regclass, 'pg_publication'::regclass, 'pg_foreign_server'::regclass, 'pg_foreign_data_wrapper'::regclass, 'pg_extension'::regclass, 'pg_cast'::regclass))
  AND d.objoid NOT IN (SELECT objid FROM ext) AND d.objoid NOT IN (SELECT oid FROM skip);"))
        {
            // Each description is identified twice: with objsubid for the commented part and with
            // 0 for its owning object. Rows come from managed schemas, from the managed schemas
            // themselves and from a fixed list of catalogs whose objects have no schema.
            string type = S(row["type"])!;
            // Types CommentTarget does not map are skipped; e.g. type "table column" with identity
            // public.t.c becomes "COLUMN public.t.c", stored with owner "table public.t".
            if (CommentTarget(type, S(row["identity"])!) is not {} target) continue;
            // A second description for the same target replaces the first.
            m.Comments[target] = (S(row["owner"])!, S(row["description"])!);
        }

        // Privileges: grants on relations, columns, routines, schemas and types, and every default-privilege rule.
        foreach (var row in await QueryRowsAsync(
            @"SELECT o.type, o.identity, a.grantee, a.privilege_type, a.is_grantable, NULL::text AS col, o.type || ' ' || o.identity AS owner
FROM rel c CROSS JOIN LATERAL aclexplode(c.relacl) a CROSS JOIN LATERAL pg_identify_object('pg_class'::regclass, c.oid, 0) o
WHERE c.relacl IS NOT NULL AND a.grantee <> c.relowner AND c.relkind IN ('r', 'p', 'v', 'm', 'S', 'f')
UNION ALL
SELECT 'table', (pg_identify_object('pg_class'::regclass, c.oid, 0)).identity, a.grantee, a.privilege_type, a.is_grantable, quote_ident(att.attname),
       (SELECT o.type || ' ' || o.identity FROM pg_identify_object('pg_class'::regclass, c.oid, 0) o)
FROM pg_attribute att JOIN rel c ON c.oid = att.attrelid CROSS JOIN LATERAL aclexplode(att.attacl) a
WHERE att.attacl IS NOT NULL AND att.attnum > 0 AND a.grantee <> c.relowner
UNION ALL
SELECT o.type, o.identity, a.grantee, a.privilege_type, a.is_grantable, NULL, o.type || ' ' || o.identity
FROM pg_proc p JOIN ns n ON n.oid = p.pronamespace CROSS JOIN LATERAL aclexplode(p.proacl) a CROSS JOIN LATERAL pg_identify_object('pg_proc'::regclass, p.oid, 0) o
WHERE p.proacl IS NOT NULL AND a.grantee <> p.proowner AND p.oid NOT IN (SELECT objid FROM ext)
UNION ALL
SELECT 'schema', quote_ident(n.nspname), a.grantee, a.privilege_type, a.is_grantable, NULL, 'schema ' || quote_ident(n.nspname)
FROM pg_namespace n CROSS JOIN LATERAL aclexplode(n.nspacl) a
WHERE n.oid IN (SELECT oid FROM ns) AND n.nspacl IS NOT NULL AND a.grantee <> n.nspowner
UNION ALL
SELECT o.type, o.identity, a.grantee, a.privilege_type, a.is_grantable, NULL, CASE WHEN t.typrelid <> 0 THEN 'composite type ' ELSE 'type ' END || o.identity
FROM pg_type t JOIN ns n ON n.oid = t.typnamespace CROSS JOIN LATERAL aclexplode(t.typacl) a CROSS JOIN LATERAL pg_identify_object('pg_type'::regclass, t.oid, 0) o
WHERE t.typacl IS NOT NULL AND a.grantee <> t.typowner AND t.oid NOT IN (SELECT objid FROM ext);"))
        {
            // The query's union covers relation, column, routine, schema and type privileges and
            // leaves out the owner's own entries. Views and foreign tables use TABLE, aggregates
            // FUNCTION, and any unlisted type, such as a composite or enum, falls to TYPE.
            string kind = S(row["type"])! switch { "table" or "view" or "materialized view" or "foreign table" => "TABLE", "sequence" => "SEQUENCE",
                "function" or "aggregate" => "FUNCTION", "procedure" => "PROCEDURE", "schema" => "SCHEMA", "domain" => "DOMAIN", _ => "TYPE" };
            // aclexplode reports grantee 0 for PUBLIC; any other oid costs one RoleAsync query per
            // row.
            string grantee = Convert.ToUInt32(row["grantee"], CultureInfo.InvariantCulture) == 0u ? "PUBLIC" : await RoleAsync(session, row["grantee"], ct).ConfigureAwait(false);
            // Column grants carry the quoted column, e.g. "UPDATE (qty) ON TABLE public.t TO
            // clerk".
            string column = S(row["col"]) is { } col ? " (" + col + ")" : string.Empty;
            // The full clause is the key, so the same privilege read twice stays one entry, valued
            // with the object's "type identity" key.
            m.Grants[$"{S(row["privilege_type"])}{column} ON {kind} {S(row["identity"])} TO {grantee}{(B(row["is_grantable"]) ? " WITH GRANT OPTION" : string.Empty)}"] = S(row["owner"])!;
        }

        foreach (var row in await QueryRowsAsync(
            @"SELECT quote_ident(pg_get_userbyid(d.defaclrole)) AS role, quote_ident(n.nspname) AS schema, d.defaclobjtype::text AS objtype, a.grantee, a.privilege_type, a.is_grantable
FROM pg_default_acl d LEFT JOIN pg_namespace n ON n.oid = d.defaclnamespace CROSS JOIN LATERAL aclexplode(d.defaclacl) a
WHERE (d.defaclnamespace = 0 OR d.defaclnamespace IN (SELECT oid FROM ns)) AND a.grantee <> d.defaclrole;"))
        {
            // defaclobjtype r, S, f and T map to TABLES, SEQUENCES, FUNCTIONS and TYPES; any other
            // code is written as SCHEMAS.
            string kind = S(row["objtype"]) switch { "r" => "TABLES", "S" => "SEQUENCES", "f" => "FUNCTIONS", "T" => "TYPES", _ => "SCHEMAS" };
            string grantee = Convert.ToUInt32(row["grantee"], CultureInfo.InvariantCulture) == 0u ? "PUBLIC" : await RoleAsync(session, row["grantee"], ct).ConfigureAwait(false);
            // A database-wide rule has defaclnamespace 0, so the left join gives a null schema and
            // IN SCHEMA is omitted; e.g. "FOR ROLE app IN SCHEMA s|SELECT ON TABLES TO reader".
            m.DefaultPrivileges.Add($"FOR ROLE {S(row["role"])}{(S(row["schema"]) is { } s ? " IN SCHEMA " + s : string.Empty)}|{S(row["privilege_type"])} ON {kind} TO {grantee}{(B(row["is_grantable"]) ? " WITH GRANT OPTION" : string.Empty)}");
        }

        // Ordinary dependencies among user objects; a dependency on a composite type points at its relation.
        foreach (var row in await QueryRowsAsync(
            @"SELECT DISTINCT
       CASE WHEN d.classid = 'pg_rewrite'::regclass THEN (SELECT o.type || ' ' || o.identity FROM pg_rewrite rw CROSS JOIN LATERAL pg_identify_object('pg_class'::regclass, rw.ev_class, 0) o WHERE rw.oid = d.objid)
            WHEN d.classid = 'pg_attrdef'::regclass THEN (SELECT o.type || ' ' || o.identity FROM pg_attrdef ad CROSS JOIN LATERAL pg_identify_object('pg_class'::regclass, ad.adrelid, 0) o WHERE ad.oid = d.objid)
            ELSE (SELECT o.type || ' ' || o.identity FROM pg_identify_object(d.classid, d.objid, 0) o) END AS dependent,
       CASE WHEN d.refclassid = 'pg_type'::regclass AND (SELECT typrelid FROM pg_type WHERE oid = d.refobjid) <> 0
                 THEN (SELECT o.type || ' ' || o.identity FROM pg_identify_object('pg_class'::regclass, (SELECT typrelid FROM pg_type WHERE oid = d.refobjid), 0) o)
            ELSE (SELECT o.type || ' ' || o.identity FROM pg_identify_object(d.refclassid, d.refobjid, 0) o) END AS dependency
FROM pg_depend d
WHERE d.deptype = 'n' AND d.objid >= 16384 AND d.refobjid >= 16384 AND d.objid NOT IN (SELECT objid FROM ext) AND d.refobjid NOT IN (SELECT objid FROM ext);"))
        {
            // Only normal dependencies between objects at or above oid 16384 and outside
            // extensions are read. A rewrite rule is reported as its relation and a column default
            // as its table, so a view's dependencies are filed under the view; a composite type
            // dependency points at its relation.
            string? dependent = S(row["dependent"]);
            string? dependency = S(row["dependency"]);
            // Rows where either side could not be identified are dropped, as are self-references
            // such as a table depending through its own default.
            if (dependent is not null && dependency is not null && dependent != dependency)
            {
                // Sets are created on first use with ordinal comparison; a dependent need not
                // appear in any of the dictionaries.
                if (!m.Depends.TryGetValue(dependent, out var set)) m.Depends[dependent] = set = new(StringComparer.Ordinal);
                set.Add(dependency);
            }
        }

        // Only Objects entries receive their dependencies here; tables, sequences, enums, domains,
        // composites and publications keep theirs only in Depends under their key.
        foreach (var obj in m.Objects.Values) if (m.Depends.TryGetValue(obj.Key, out var d)) obj.Depends.UnionWith(d);
        return m;
    }

    /// <summary>
    /// Resolves a role oid to its quoted name with a separate query; the oid is bound as a long and
    /// cast back to oid in SQL, and the first row's value is returned.
    /// </summary>
    private static async Task<string> RoleAsync(IDatabaseSession session, object? oid, CancellationToken ct)
        => S((await session.QueryAsync("SELECT quote_ident(pg_get_userbyid(@oid::oid)) AS r;",
            new Dictionary<string, object?> { ["oid"] = Convert.ToInt64(oid, CultureInfo.InvariantCulture) }, ct).ConfigureAwait(false))[0]["r"])!;

    // The aliases of every token type a text-search parser defines, in token order.
    private static async Task<IReadOnlyList<string>> TokenTypes(IDatabaseSession session, string parser, CancellationToken ct)
        => (await session.QueryAsync(
            "SELECT alias FROM ts_token_type((SELECT p.oid FROM pg_ts_parser p JOIN pg_namespace n ON n.oid = p.prsnamespace WHERE quote_ident(n.nspname) || '.' || quote_ident(p.prsname) = @parser)) ORDER BY tokid;",
            new Dictionary<string, object?> { ["parser"] = parser }, ct).ConfigureAwait(false))
            .Select(r => S(r["alias"])!).ToList();

    // Maps pg_identify_object's type and identity onto a COMMENT ON target; null for types that are not managed.
    public static string? CommentTarget(string type, string identity) => type switch
    {
        "table" or "index" or "view" or "type" or "cast" or "materialized view" or "foreign table" or "event trigger" or "sequence" or "function" or "operator" or "procedure" or "aggregate"
        or "extension" or "collation" or "schema" or "domain" or "server" or "text search configuration" or "text search dictionary" or "publication" => type.ToUpperInvariant() + " " + identity,
        "statistics object" => "STATISTICS " + identity,
        "foreign-data wrapper" => "FOREIGN DATA WRAPPER " + identity,
        "view column" or "foreign table column" or "table column" or "materialized view column" => "COLUMN " + identity,
        "table constraint" => "CONSTRAINT " + SplitOnTarget(identity).Name + " ON " + SplitOnTarget(identity).Qualified,
        "domain constraint" => "CONSTRAINT " + SplitOnTarget(identity).Name + " ON DOMAIN " + SplitOnTarget(identity).Qualified,
        "rule" or "policy" or "trigger" => $"{type.ToUpperInvariant()} {SplitOnTarget(identity).Name} ON {SplitOnTarget(identity).Qualified}",
        _ => null,
    };

    internal static (string Name, string Qualified) SplitOnTarget(string identity)
    {
        // Splits at the last " on ", e.g. "p1 on public.t" gives ("p1", "public.t"); text without
        // " on " gives -1 here, and the negative range start throws.
        int on = identity.LastIndexOf(" on ", StringComparison.Ordinal);
        return (identity[..on], identity[(on + 4)..]);
    }

    /// <summary>
    /// A duplicate key keeps the object added last.
    /// </summary>
    private static void Add(PostgreSqlModel m, PgObject obj) => m.Objects[obj.Key] = obj;

    // Splits a comma-separated list of quoted labels, keeping each label quoted as it came.
    private static List<string> SplitLabels(string quoted)
    {
        var labels = new List<string>();
        var current = new StringBuilder();
        // inside tracks whether the scan is within a quoted label.
        bool inside = false;
        for (int i = 0; i < quoted.Length; i++)
        {
            char c = quoted[i];
            // A doubled quote inside a label is an escaped quote and is copied whole, so it
            // neither closes the label nor lets a following comma split it.
            if (c == '\'' && inside && i + 1 < quoted.Length && quoted[i + 1] == '\'') { current.Append("''"); i++; continue; }
            if (c == '\'') { inside = !inside; current.Append(c); continue; }
            // Only commas outside quotes separate labels; e.g. "'a','b,c','it''s'" yields 'a',
            // 'b,c' and 'it''s', each still quoted.
            if (c == ',' && !inside) { labels.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        // The last label has no trailing comma and is added after the loop, so any input gives at
        // least one entry.
        labels.Add(current.ToString());
        return labels;
    }

    // An array of "name=value" options as an OPTIONS clause.
    private static string Options(object? value) => value is not string[] options || options.Length == 0 ? string.Empty
        : " OPTIONS (" + string.Join(", ", options.Select(i => { int e = i.IndexOf('=', StringComparison.Ordinal); return Sql.Ident(i[..e]) + " " + Sql.Literal(i[(e + 1)..]); })) + ")";

    // A regoperator's text without its argument list.
    internal static string TrimSignature(string regoperator) => regoperator[..regoperator.IndexOf('(', StringComparison.Ordinal)];

    // Cell text with CRLF normalized to LF; any other value formatted invariantly.
    private static string? S(object? value) => value is null ? null : value is string s ? s.Replace("\r\n", "\n", StringComparison.Ordinal) : Convert.ToString(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only a boxed true counts; null, DBNull or any non-bool value reads as false.
    /// </summary>
    private static bool B(object? value) => value is true;

    /// <summary>
    /// Returns the first character, or '\0' for null or empty text, e.g. an empty attidentity or
    /// attgenerated.
    /// </summary>
    private static char Char(object? value) => (S(value) is { Length: > 0 } s ? s[0] : '\0');
}
