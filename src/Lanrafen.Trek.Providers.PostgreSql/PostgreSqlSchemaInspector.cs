/*
 * Captures a database's user-defined schema as a deterministic text dump and splits such a dump
 * back into keyed entries. CaptureAsync runs one catalog query that emits one text row per object,
 * each row beginning with a kind name and a pipe, then normalizes, ordinally sorts and
 * newline-joins the rows. Parse consumes that text, starting a new entry at each line whose prefix
 * before the first pipe is in Kinds and attaching every other line to the preceding entry.
 * BuildEntry turns each group into a SchemaEntry keyed by an identity derived from the first
 * line's fields. While capturing, the session's search_path is temporarily emptied and then
 * restored or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>Captures whitelisted PostgreSQL catalog definitions as normalized text and parses them back into entries.</summary>
public sealed class PostgreSqlSchemaInspector : ISchemaInspector
{
    /// <summary>Per-database entry kinds, used only to split dump lines back into entries.</summary>
    private static readonly HashSet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "schema", "extension", "table", "foreign table", "column", "constraint", "index", "view", "function",
        "aggregate", "operator", "cast", "collation", "trigger", "rule", "event trigger", "statistics", "sequence",
        "type", "text search configuration", "text search dictionary", "policy", "publication", "subscription",
        "foreign data wrapper", "server", "comment", "grant", "default privileges", "user mapping",
    };

#pragma warning disable MA0059
    private const string Sql = @"WITH ns AS (
    SELECT oid, nspname FROM pg_namespace
    WHERE nspname NOT IN ('pg_catalog', 'information_schema') AND nspname NOT LIKE 'pg\_%' AND nspname <> @state),
ext AS (SELECT objid FROM pg_depend WHERE deptype = 'e'),
skip AS (SELECT oid FROM pg_class WHERE relispartition AND @partitions = 0),
rel AS (
    SELECT c.* FROM pg_class c JOIN ns n ON n.oid = c.relnamespace
    WHERE c.oid NOT IN (SELECT objid FROM ext) AND c.oid NOT IN (SELECT oid FROM skip))
SELECT 'schema|' || nspname AS line FROM ns

UNION ALL
SELECT 'extension|' || e.extname || '|' || n.nspname || '|' || e.extversion
FROM pg_extension e JOIN pg_namespace n ON n.oid = e.extnamespace
WHERE e.extname <> 'plpgsql'

UNION ALL
SELECT 'table|' || n.nspname || '.' || c.relname || '|' || c.relkind::text || '|' || c.relpersistence::text
       || '|' || COALESCE(pg_get_partkeydef(c.oid), '')
       || '|' || COALESCE((SELECT string_agg(pn.nspname || '.' || p.relname, ',' ORDER BY i.inhseqno) FROM pg_inherits i JOIN pg_class p ON p.oid = i.inhparent JOIN pg_namespace pn ON pn.oid = p.relnamespace WHERE i.inhrelid = c.oid), '')
       || '|' || COALESCE(pg_get_expr(c.relpartbound, c.oid), '')
       || '|' || c.relrowsecurity::text || '|' || c.relforcerowsecurity::text || '|' || c.relreplident::text
       || '|' || COALESCE(array_to_string(c.reloptions, ','), '') || '|' || COALESCE((SELECT spcname FROM pg_tablespace WHERE oid = c.reltablespace), '')
FROM rel c JOIN ns n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'f')

UNION ALL
SELECT 'foreign table|' || n.nspname || '.' || c.relname || '|' || s.srvname || '|' || COALESCE(array_to_string(ft.ftoptions, ','), '')
FROM pg_foreign_table ft
JOIN rel c ON c.oid = ft.ftrelid
JOIN ns n ON n.oid = c.relnamespace
JOIN pg_foreign_server s ON s.oid = ft.ftserver

UNION ALL
SELECT 'column|' || n.nspname || '.' || c.relname || '|' || row_number() OVER (PARTITION BY c.oid ORDER BY a.attnum) || '|' || a.attname
       || '|' || format_type(a.atttypid, a.atttypmod) || '|' || a.attnotnull::text
       || '|' || COALESCE(pg_get_expr(d.adbin, d.adrelid), '') || '|' || a.attidentity::text || '|' || a.attgenerated::text
       || '|' || COALESCE(CASE WHEN a.attcollation <> t.typcollation THEN co.collname END, '')
       || CASE WHEN array_to_string(ARRAY(SELECT o FROM unnest(a.attoptions) AS o WHERE left(o, 3) <> 'pg_'), ',') <> '' OR a.attstorage <> t.typstorage THEN '|' || array_to_string(ARRAY(SELECT o FROM unnest(a.attoptions) AS o WHERE left(o, 3) <> 'pg_'), ',') || '|' || a.attstorage::text ELSE '' END
FROM pg_attribute a
JOIN rel c ON c.oid = a.attrelid
JOIN ns n ON n.oid = c.relnamespace
JOIN pg_type t ON t.oid = a.atttypid
LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
LEFT JOIN pg_collation co ON co.oid = a.attcollation
WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p', 'f')

UNION ALL
SELECT 'constraint|' || n.nspname || '.' || c.relname || '|' || con.conname || '|' || pg_get_constraintdef(con.oid)
FROM pg_constraint con
JOIN rel c ON c.oid = con.conrelid
JOIN ns n ON n.oid = c.relnamespace
WHERE con.contype IN ('p', 'u', 'f', 'c', 'x')

UNION ALL
SELECT 'index|' || n.nspname || '.' || t.relname || '|' || ic.relname || '|' || pg_get_indexdef(i.indexrelid)
       || '|' || COALESCE((SELECT spcname FROM pg_tablespace WHERE oid = ic.reltablespace), '')
FROM pg_index i
JOIN pg_class ic ON ic.oid = i.indexrelid
JOIN rel t ON t.oid = i.indrelid
JOIN ns n ON n.oid = t.relnamespace
WHERE NOT EXISTS (SELECT 1 FROM pg_constraint con WHERE con.conindid = i.indexrelid AND con.conrelid = i.indrelid AND con.contype IN ('p', 'u', 'x'))

UNION ALL
SELECT 'view|' || n.nspname || '.' || c.relname || '|' || c.relkind::text || '|' || COALESCE(array_to_string(c.reloptions, ','), '') || '|' || pg_get_viewdef(c.oid)
FROM rel c JOIN ns n ON n.oid = c.relnamespace
WHERE c.relkind IN ('v', 'm')

UNION ALL
SELECT 'function|' || n.nspname || '.' || p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')|' || pg_get_functiondef(p.oid)
FROM pg_proc p JOIN ns n ON n.oid = p.pronamespace
WHERE p.prokind IN ('f', 'p', 'w') AND p.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'aggregate|' || n.nspname || '.' || p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')|' || a.aggkind::text
       || '|' || a.aggtransfn::regproc::text || '|' || format_type(a.aggtranstype, NULL) || '|' || a.aggfinalfn::regproc::text
       || '|' || a.aggcombinefn::regproc::text || '|' || COALESCE(a.agginitval, '') || '|' || a.aggsortop::regoperator::text
FROM pg_proc p
JOIN pg_aggregate a ON a.aggfnoid = p.oid
JOIN ns n ON n.oid = p.pronamespace
WHERE p.prokind = 'a' AND p.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'operator|' || n.nspname || '.' || o.oprname || '(' || COALESCE(format_type(NULLIF(o.oprleft, 0), NULL), 'NONE') || ', ' || COALESCE(format_type(NULLIF(o.oprright, 0), NULL), 'NONE') || ')'
       || '|' || o.oprcode::regproc::text || '|' || format_type(o.oprresult, NULL) || '|' || o.oprcom::regoperator::text || '|' || o.oprnegate::regoperator::text
       || '|' || o.oprrest::regproc::text || '|' || o.oprjoin::regproc::text || '|' || o.oprcanmerge::text || '|' || o.oprcanhash::text
FROM pg_operator o JOIN ns n ON n.oid = o.oprnamespace
WHERE o.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'cast|' || format_type(c.castsource, NULL) || ' AS ' || format_type(c.casttarget, NULL) || '|' || c.castfunc::regprocedure::text
       || '|' || c.castcontext::text || '|' || c.castmethod::text
FROM pg_cast c
WHERE c.oid >= 16384 AND c.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'collation|' || n.nspname || '.' || co.collname || '|' || co.collprovider::text || '|' || co.collisdeterministic::text
       || '|' || COALESCE(co.collcollate, '') || '|' || COALESCE(co.collctype, '')
FROM pg_collation co JOIN ns n ON n.oid = co.collnamespace
WHERE co.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'trigger|' || n.nspname || '.' || c.relname || '|' || tg.tgname || '|' || pg_get_triggerdef(tg.oid) || '|' || tg.tgenabled::text
FROM pg_trigger tg
JOIN rel c ON c.oid = tg.tgrelid
JOIN ns n ON n.oid = c.relnamespace
WHERE NOT tg.tgisinternal

UNION ALL
SELECT 'rule|' || r.schemaname || '.' || r.tablename || '|' || r.rulename || '|' || r.definition
FROM pg_rules r
WHERE r.schemaname IN (SELECT nspname FROM ns)

UNION ALL
SELECT 'event trigger|' || e.evtname || '|' || e.evtevent || '|' || e.evtfoid::regprocedure::text || '|' || e.evtenabled::text
       || '|' || COALESCE(array_to_string(e.evttags, ','), '')
FROM pg_event_trigger e
WHERE e.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'statistics|' || n.nspname || '.' || st.stxname || '|' || pg_get_statisticsobjdef(st.oid)
FROM pg_statistic_ext st
JOIN ns n ON n.oid = st.stxnamespace
WHERE st.stxrelid NOT IN (SELECT oid FROM skip)

UNION ALL
SELECT 'sequence|' || n.nspname || '.' || c.relname || '|' || format_type(s.seqtypid, NULL) || '|' || s.seqstart || '|' || s.seqincrement
       || '|' || s.seqmin || '|' || s.seqmax || '|' || s.seqcache || '|' || s.seqcycle::text
FROM pg_sequence s
JOIN rel c ON c.oid = s.seqrelid
JOIN ns n ON n.oid = c.relnamespace
WHERE NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.objid = c.oid AND d.deptype = 'i')

UNION ALL
SELECT 'type|' || n.nspname || '.' || t.typname || '|' ||
       CASE t.typtype
           WHEN 'e' THEN 'enum|' || COALESCE((SELECT string_agg(enumlabel, ',' ORDER BY enumsortorder) FROM pg_enum WHERE enumtypid = t.oid), '')
           WHEN 'd' THEN 'domain|' || format_type(t.typbasetype, t.typtypmod) || '|' || t.typnotnull::text || '|' || COALESCE(t.typdefault, '')
                || '|' || COALESCE((SELECT string_agg(conname || ' ' || pg_get_constraintdef(oid), ';' ORDER BY conname) FROM pg_constraint WHERE contypid = t.oid AND contype <> 'n'), '')
           WHEN 'r' THEN 'range|' || COALESCE((SELECT format_type(rngsubtype, NULL) FROM pg_range WHERE rngtypid = t.oid), '')
           ELSE 'composite|' || COALESCE((SELECT string_agg(attname || ' ' || format_type(atttypid, atttypmod), ',' ORDER BY attnum) FROM pg_attribute WHERE attrelid = t.typrelid AND attnum > 0 AND NOT attisdropped), '')
       END
FROM pg_type t
JOIN ns n ON n.oid = t.typnamespace
WHERE (t.typtype IN ('e', 'd', 'r') OR (t.typtype = 'c' AND (SELECT relkind FROM pg_class WHERE oid = t.typrelid) = 'c'))
  AND t.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'text search configuration|' || n.nspname || '.' || c.cfgname || '|' || (SELECT prsname FROM pg_ts_parser WHERE oid = c.cfgparser)
       || '|' || COALESCE((SELECT string_agg(m.maptokentype || ':' || m.mapdict::regdictionary::text, ',' ORDER BY m.maptokentype, m.mapseqno) FROM pg_ts_config_map m WHERE m.mapcfg = c.oid), '')
FROM pg_ts_config c JOIN ns n ON n.oid = c.cfgnamespace
WHERE c.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'text search dictionary|' || n.nspname || '.' || d.dictname || '|' || (SELECT tmplname FROM pg_ts_template WHERE oid = d.dicttemplate) || '|' || COALESCE(d.dictinitoption, '')
FROM pg_ts_dict d JOIN ns n ON n.oid = d.dictnamespace
WHERE d.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'policy|' || n.nspname || '.' || c.relname || '|' || pol.polname || '|' || pol.polcmd::text || '|' || pol.polpermissive::text
       || '|' || COALESCE((SELECT string_agg(CASE WHEN r = 0 THEN 'public' ELSE (SELECT rolname FROM pg_roles WHERE oid = r) END, ',' ORDER BY CASE WHEN r = 0 THEN 'public' ELSE (SELECT rolname FROM pg_roles WHERE oid = r) END) FROM unnest(pol.polroles) r), '')
       || '|' || COALESCE(pg_get_expr(pol.polqual, pol.polrelid), '') || '|' || COALESCE(pg_get_expr(pol.polwithcheck, pol.polrelid), '')
FROM pg_policy pol
JOIN rel c ON c.oid = pol.polrelid
JOIN ns n ON n.oid = c.relnamespace

UNION ALL
SELECT 'publication|' || p.pubname || '|' || p.puballtables::text || '|' || p.pubinsert::text || ',' || p.pubupdate::text || ',' || p.pubdelete::text || ',' || p.pubtruncate::text
       || '|' || COALESCE((SELECT string_agg(pt.schemaname || '.' || pt.tablename, ',' ORDER BY pt.schemaname, pt.tablename) FROM pg_publication_tables pt WHERE pt.pubname = p.pubname), '')
FROM pg_publication p

UNION ALL
SELECT 'subscription|' || s.subname || '|' || s.subenabled::text || '|' || array_to_string(s.subpublications, ',')
FROM pg_subscription s
WHERE s.subdbid = (SELECT oid FROM pg_database WHERE datname = current_database())

UNION ALL
SELECT 'foreign data wrapper|' || w.fdwname || '|' || w.fdwhandler::regproc::text || '|' || w.fdwvalidator::regproc::text || '|' || COALESCE(array_to_string(w.fdwoptions, ','), '')
FROM pg_foreign_data_wrapper w
WHERE w.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'server|' || s.srvname || '|' || w.fdwname || '|' || COALESCE(s.srvtype, '') || '|' || COALESCE(s.srvversion, '') || '|' || COALESCE(array_to_string(s.srvoptions, ','), '')
FROM pg_foreign_server s JOIN pg_foreign_data_wrapper w ON w.oid = s.srvfdw
WHERE s.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'comment|' || o.type || ' ' || o.identity || '|' || d.description
FROM pg_description d
CROSS JOIN LATERAL pg_identify_object(d.classoid, d.objoid, d.objsubid) o
WHERE (o.schema IN (SELECT nspname FROM ns) OR (d.classoid = 'pg_namespace'::regclass AND d.objoid IN (SELECT oid FROM ns)))
  AND d.objoid NOT IN (SELECT objid FROM ext) AND d.objoid NOT IN (SELECT oid FROM skip)

UNION ALL
SELECT 'grant|' || o.type || ' ' || o.identity || '|' || CASE WHEN a.grantee = 0 THEN 'public' ELSE pg_get_userbyid(a.grantee) END
       || '|' || a.privilege_type || CASE WHEN a.is_grantable THEN ' WITH GRANT OPTION' ELSE '' END
FROM rel c
CROSS JOIN LATERAL aclexplode(c.relacl) a
CROSS JOIN LATERAL pg_identify_object('pg_class'::regclass, c.oid, 0) o
WHERE @privileges = 1 AND c.relacl IS NOT NULL AND a.grantee <> c.relowner AND c.relkind IN ('r', 'p', 'v', 'm', 'S', 'f')

UNION ALL
SELECT 'grant|' || o.type || ' ' || o.identity || '|' || CASE WHEN a.grantee = 0 THEN 'public' ELSE pg_get_userbyid(a.grantee) END
       || '|' || a.privilege_type || CASE WHEN a.is_grantable THEN ' WITH GRANT OPTION' ELSE '' END
FROM pg_attribute att
JOIN rel c ON c.oid = att.attrelid
CROSS JOIN LATERAL aclexplode(att.attacl) a
CROSS JOIN LATERAL pg_identify_object('pg_class'::regclass, c.oid, att.attnum) o
WHERE @privileges = 1 AND att.attacl IS NOT NULL AND att.attnum > 0 AND a.grantee <> c.relowner

UNION ALL
SELECT 'grant|' || o.type || ' ' || o.identity || '|' || CASE WHEN a.grantee = 0 THEN 'public' ELSE pg_get_userbyid(a.grantee) END
       || '|' || a.privilege_type || CASE WHEN a.is_grantable THEN ' WITH GRANT OPTION' ELSE '' END
FROM pg_proc p
JOIN ns n ON n.oid = p.pronamespace
CROSS JOIN LATERAL aclexplode(p.proacl) a
CROSS JOIN LATERAL pg_identify_object('pg_proc'::regclass, p.oid, 0) o
WHERE @privileges = 1 AND p.proacl IS NOT NULL AND a.grantee <> p.proowner AND p.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'grant|schema ' || n.nspname || '|' || CASE WHEN a.grantee = 0 THEN 'public' ELSE pg_get_userbyid(a.grantee) END
       || '|' || a.privilege_type || CASE WHEN a.is_grantable THEN ' WITH GRANT OPTION' ELSE '' END
FROM pg_namespace n
CROSS JOIN LATERAL aclexplode(n.nspacl) a
WHERE @privileges = 1 AND n.oid IN (SELECT oid FROM ns) AND n.nspacl IS NOT NULL AND a.grantee <> n.nspowner

UNION ALL
SELECT 'grant|' || o.type || ' ' || o.identity || '|' || CASE WHEN a.grantee = 0 THEN 'public' ELSE pg_get_userbyid(a.grantee) END
       || '|' || a.privilege_type || CASE WHEN a.is_grantable THEN ' WITH GRANT OPTION' ELSE '' END
FROM pg_type t
JOIN ns n ON n.oid = t.typnamespace
CROSS JOIN LATERAL aclexplode(t.typacl) a
CROSS JOIN LATERAL pg_identify_object('pg_type'::regclass, t.oid, 0) o
WHERE @privileges = 1 AND t.typacl IS NOT NULL AND a.grantee <> t.typowner AND t.oid NOT IN (SELECT objid FROM ext)

UNION ALL
SELECT 'default privileges|' || pg_get_userbyid(d.defaclrole) || '|' || COALESCE(n.nspname, '') || '|' || d.defaclobjtype::text || '|' || array_to_string(d.defaclacl, ',')
FROM pg_default_acl d
LEFT JOIN pg_namespace n ON n.oid = d.defaclnamespace
WHERE @privileges = 1 AND (d.defaclnamespace = 0 OR d.defaclnamespace IN (SELECT oid FROM ns))

UNION ALL
SELECT 'user mapping|' || um.srvname || '|' || um.usename
FROM pg_user_mappings um
WHERE @privileges = 1;";
#pragma warning restore MA0059

    /// <summary>
    /// Returns the sorted, newline-joined rows of Sql. It works both inside and outside a caller's
    /// transaction and leaves the session's search_path as it found it. The result is the input
    /// Parse expects.
    /// </summary>
    public async Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken)
    {
        // Falls back to PostgreSqlFingerprintSettings.Default when the session is not a
        // PostgreSqlSession or has no Fingerprint set.
        PostgreSqlFingerprintSettings settings = (session as PostgreSqlSession)?.Fingerprint ?? PostgreSqlFingerprintSettings.Default;
        // The SQL compares these flags against integers. For example, PartitionBoundaries.Ignore
        // maps to 0, so the skip CTE fills with partitions and they drop out of rel and every
        // branch built on it.
        Dictionary<string, object?> parameters = new Dictionary<string, object?>
        {
            ["state"] = stateSchema,
            ["partitions"] = settings.PartitionBoundaries == PartitionBoundaries.Ignore ? 0 : 1,
            ["privileges"] = settings.Privileges == FingerprintPart.Ignore ? 0 : 1,
        };
        // Pin search_path while rendering definitions: format_type, ::regprocedure, array_to_string and the like print
        // user-schema objects unqualified when reached via search_path, which would shift the fingerprint between runs.
        bool own = !session.InTransaction;
        // Stays null when this method owns the transaction, because the rollback then discards the
        // setting and there is nothing to restore.
        string? previous = null;
        // set_config with a true third argument only lasts until the current transaction ends.
        // Without a transaction there would be nothing to scope it to, so one is opened here and
        // rolled back at the end.
        if (own)
        {
            await session.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Inside the caller's transaction the emptied search_path would persist until that
            // transaction ends. The current value is therefore read first so it can be put back.
            // This step assumes the query returns a row.
            IReadOnlyList<IReadOnlyDictionary<string, object?>> saved = await session.QueryAsync("SELECT current_setting('search_path') AS p;", null, cancellationToken).ConfigureAwait(false);
            previous = (string?)saved[0]["p"];
        }

        // The finally block undoes the search_path change even when the query fails or the token
        // is cancelled.
        try
        {
            await session.QueryAsync("SELECT set_config('search_path', '', true);", null, cancellationToken).ConfigureAwait(false);
            // Runs the whole catalog query in one round trip with the three flags bound.
            IReadOnlyList<IReadOnlyDictionary<string, object?>> rows = await session.QueryAsync(Sql, parameters, cancellationToken).ConfigureAwait(false);
            // Converting CRLF to LF and trimming trailing whitespace keeps definitions that differ
            // only in line endings or trailing blanks from producing different dumps. A single row
            // can still span several lines, for example a function or view body.
            List<string> lines = rows.Select(r => ((string)r["line"]!).Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd()).ToList();
            // UNION ALL gives no guaranteed order, so rows are sorted ordinally for a
            // culture-independent, repeatable result. Each multi-line row is sorted as one string,
            // so its lines stay together. For example, "column|…" sorts before "constraint|…"
            // because 'l' precedes 'n'.
            lines.Sort(StringComparer.Ordinal);
            // An empty result set yields an empty string, which Parse turns into an empty list.
            return string.Join('\n', lines);
        }
        finally
        {
            // Which cleanup runs depends on whether this method opened the transaction.
            if (own)
            {
                // CancellationToken.None lets the cleanup finish even after the caller's token has
                // fired. The rollback also discards the local search_path.
                await session.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                // Reapplies the saved path with local scope, so the caller's transaction continues
                // with its earlier setting.
                await session.QueryAsync("SELECT set_config('search_path', @path, true);", new Dictionary<string, object?> { ["path"] = previous }, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reverses CaptureAsync. Lines are grouped so that each group starts at a line whose text
    /// before the first pipe is a known kind. The continuation lines of a multi-line definition
    /// stay with their opening row.
    /// </summary>
    public IReadOnlyList<SchemaEntry> Parse(string dump)
    {
        // Entries are added in the same order their first lines appear in the dump.
        List<SchemaEntry> entries = new List<SchemaEntry>();
        // Holds the lines of the entry being collected. It stays null until the first line is
        // read, and is then reused for each following entry.
        List<string>? current = null;
        // Splitting on '\n' matches the separator CaptureAsync uses both for joining rows and
        // inside normalized definitions.
        foreach (string line in dump.Split('\n'))
        {
            // Only the first pipe matters here. Later pipes belong to the row's fields or to
            // definition text.
            int pipe = line.IndexOf('|', StringComparison.Ordinal);
            // Requiring pipe > 0 rules out lines that start with a pipe. Multi-word kinds match
            // too: "foreign table|s.t|srv|" has the prefix "foreign table", which is in Kinds. A
            // body line such as "  RETURN a|b" has a prefix that is not a kind, so it counts as a
            // continuation.
            bool first = pipe > 0 && Kinds.Contains(line[..pipe]);
            // Lines that come before any kind line are not dropped. They open the first group
            // themselves, and BuildEntry then keys that group through its default arm.
            if (first && current != null)
            {
                // BuildEntry joins the lines into a new string, so clearing and reusing the list
                // afterwards does not change the entry just added.
                entries.Add(BuildEntry(current));
                current.Clear();
            }

            (current ??= new List<string>()).Add(line);
        }

        // This check skips the single empty line that an empty dump splits into. For example, ""
        // becomes [""] and yields no entries, while any non-empty trailing group is still added.
        if (current != null && (current.Count != 1 || current[0].Length > 0))
        {
            entries.Add(BuildEntry(current));
        }

        return entries;
    }

    /// <summary>
    /// Builds the identity from the first line's pipe-separated fields and uses the full text of
    /// all lines as the entry body. For example, "column|s.t|2|id|integer|…" gives "column s.t.id",
    /// because the ordinal field is skipped so a column keeps its key when its position changes.
    /// "constraint|s.t|pk|PRIMARY KEY (id)" gives "constraint s.t.pk".
    /// </summary>
    internal static SchemaEntry BuildEntry(List<string> lines)
    {
        // Only the first line is split. Continuation lines never affect the identity.
        string[] first = lines[0].Split('|');
        // For grants, "grant|table s.t|r|SELECT" becomes "grant table s.t to r SELECT", so each
        // grantee-privilege pair has its own key. Kinds without a special arm, such as schema,
        // table or function, use their second field, which already carries the qualified name or
        // signature.
        string identity = first[0] switch
        {
            "column" => "column " + F(1) + "." + F(3),
            "constraint" or "index" or "policy" or "trigger" or "rule" or "user mapping" => first[0] + " " + F(1) + "." + F(2),
            "grant" => "grant " + F(1) + " to " + F(2) + " " + F(3),
            "default privileges" => "default privileges " + F(1) + " " + F(2) + " " + F(3),
            _ => first[0] + " " + F(1),
        };
        // Rejoining with '\n' restores the row text as it appeared in the dump, including the
        // lines of a multi-line definition.
        return new SchemaEntry(identity, string.Join('\n', lines));

        // A missing field reads as empty instead of throwing. For example, "schema|s" gives empty
        // strings for F(2) and F(3).
        string F(int i) => i < first.Length ? first[i] : string.Empty;
    }
}
