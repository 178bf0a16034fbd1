/*
 * Produces and re-splits a schema fingerprint for SQL Server. CaptureAsync runs one UNION ALL
 * catalog query that emits a pipe-separated line per user schema, column, index, foreign key,
 * check, module, user type, sequence, synonym, temporal period, partition function, partition
 * scheme, partitioned index and top-level object, skipping objects in the schema named by the
 * state parameter. It then hides generated temporal history names, normalizes module text, sorts
 * the lines ordinally and joins them with newlines. Parse reverses the join: a line whose prefix
 * before the first pipe is a known kind opens a new entry, and other lines continue the previous
 * one, which keeps multi-line module definitions together.
 */
namespace Lanrafen.Trek.Providers.SqlServer;

using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

/// <summary>
/// SQL Server schema fingerprint: user-object identities plus normalized comparison definitions from
/// sys catalog views (not originally authored text), far easier to get complete and robust than TSQL regex.
/// </summary>
public sealed partial class SqlServerSchemaInspector : ISchemaInspector
{
    /// <summary>
    /// These are the prefixes the query writes before the first pipe, and Parse treats only these
    /// as the start of an entry, so a line kind added to Sql must also be added here or its lines
    /// are folded into the preceding entry.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "schema", "column", "index", "fk", "check", "module", "type", "sequence", "synonym", "temporal", "pfunction",
        "pscheme", "partitioned", "object"
    };

    private const string Sql = """
                               SELECT CONCAT(N'schema|' COLLATE Latin1_General_BIN2, s.name) AS line
                               FROM sys.schemas s
                               WHERE s.schema_id > 4 AND s.schema_id < 16384 AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'column|' COLLATE Latin1_General_BIN2, s.name, '.', ISNULL(tt.name, o.name), '|', ROW_NUMBER() OVER (PARTITION BY c.object_id ORDER BY c.column_id), '|', c.name, '|', TYPE_NAME(c.user_type_id),
                                      '|', c.max_length, '|', c.precision, '|', c.scale, '|', c.is_nullable, '|', c.is_identity,
                                      '|', ISNULL(c.collation_name, ''), '|', ISNULL(cc.definition, ''), '|', ISNULL(dc.definition, ''),
                                      '|', CASE WHEN dc.is_system_named = 1 THEN '<system>' ELSE ISNULL(dc.name, '') END,
                                      '|', c.is_sparse, '|', c.is_rowguidcol, '|', ISNULL(c.encryption_type_desc, ''), '|', ISNULL(c.encryption_algorithm_name, ''), '|', ISNULL(cek.name, ''),
                                      CASE WHEN c.generated_always_type <> 0 THEN CONCAT('|', c.generated_always_type_desc, CASE WHEN c.is_hidden = 1 THEN '|hidden' ELSE '' END) ELSE '' END)
                               FROM sys.columns c
                               JOIN sys.objects o ON o.object_id = c.object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
                               LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
                               LEFT JOIN sys.column_encryption_keys cek ON cek.column_encryption_key_id = c.column_encryption_key_id
                               LEFT JOIN sys.table_types tt ON tt.type_table_object_id = o.object_id
                               WHERE o.type IN ('U', 'TT') AND o.is_ms_shipped = 0 AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'index|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|',
                                      CASE WHEN kc.is_system_named = 1 THEN '<system>' ELSE i.name END,
                                      '|', i.type_desc, '|', i.is_unique, '|', i.is_primary_key, '|', i.is_unique_constraint, '|', ISNULL(i.filter_definition, ''),
                                      '|', STUFF((SELECT CONCAT(',', c.name, CASE WHEN ic.is_descending_key = 1 THEN ' DESC' ELSE '' END, CASE WHEN ic.is_included_column = 1 THEN ' INCLUDE' ELSE '' END)
                                                  FROM sys.index_columns ic JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                                                  WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id
                                                  ORDER BY ic.is_included_column, ic.key_ordinal, c.name
                                                  FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''))
                               FROM sys.indexes i
                               JOIN sys.objects o ON o.object_id = i.object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
                               WHERE i.type > 0 AND o.is_ms_shipped = 0 AND o.type IN ('U', 'V') AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'fk|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|', CASE WHEN fk.is_system_named = 1 THEN '<system>' ELSE fk.name END,
                                      '|', rs.name, '.', ro.name, '|', fk.delete_referential_action_desc, '|', fk.update_referential_action_desc,
                                      '|', fk.is_disabled, '|', fk.is_not_trusted,
                                      '|', STUFF((SELECT CONCAT(',', pc.name, '->', rc.name)
                                                  FROM sys.foreign_key_columns fkc
                                                  JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
                                                  JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
                                                  WHERE fkc.constraint_object_id = fk.object_id ORDER BY fkc.constraint_column_id
                                                  FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, ''))
                               FROM sys.foreign_keys fk
                               JOIN sys.objects o ON o.object_id = fk.parent_object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               JOIN sys.objects ro ON ro.object_id = fk.referenced_object_id
                               JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
                               WHERE s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'check|' COLLATE Latin1_General_BIN2, s.name, '.', ISNULL(tt.name, o.name), '|', CASE WHEN ck.is_system_named = 1 THEN '<system>' ELSE ck.name END, '|', ck.definition, '|', ck.is_disabled)
                               FROM sys.check_constraints ck
                               JOIN sys.objects o ON o.object_id = ck.parent_object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               LEFT JOIN sys.table_types tt ON tt.type_table_object_id = o.object_id
                               WHERE s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'module|' COLLATE Latin1_General_BIN2, o.type, '|', s.name, '.', o.name, '|', m.definition)
                               FROM sys.sql_modules m
                               JOIN sys.objects o ON o.object_id = m.object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               WHERE o.is_ms_shipped = 0 AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'type|' COLLATE Latin1_General_BIN2, s.name, '.', t.name, '|', TYPE_NAME(t.system_type_id), '|', t.max_length, '|', t.precision, '|', t.scale, '|', t.is_nullable, '|', t.is_table_type)
                               FROM sys.types t
                               JOIN sys.schemas s ON s.schema_id = t.schema_id
                               WHERE t.is_user_defined = 1 AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'sequence|' COLLATE Latin1_General_BIN2, s.name, '.', sq.name, '|', TYPE_NAME(sq.user_type_id), '|', CAST(sq.start_value AS nvarchar(64)), '|', CAST(sq.increment AS nvarchar(64)), '|', sq.is_cycling)
                               FROM sys.sequences sq
                               JOIN sys.schemas s ON s.schema_id = sq.schema_id
                               WHERE s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'synonym|' COLLATE Latin1_General_BIN2, s.name, '.', sy.name, '|', sy.base_object_name)
                               FROM sys.synonyms sy
                               JOIN sys.schemas s ON s.schema_id = sy.schema_id
                               WHERE s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'temporal|' COLLATE Latin1_General_BIN2, s.name, '.', t.name, '|', t.temporal_type_desc, '|', sc.name, '|', ec.name,
                                      '|', ISNULL(hs.name + '.' + h.name, ''), '|', ISNULL(CONVERT(nvarchar(20), t.history_retention_period), ''), '|', ISNULL(t.history_retention_period_unit_desc, ''))
                               FROM sys.periods p
                               JOIN sys.tables t ON t.object_id = p.object_id
                               JOIN sys.schemas s ON s.schema_id = t.schema_id
                               JOIN sys.columns sc ON sc.object_id = p.object_id AND sc.column_id = p.start_column_id
                               JOIN sys.columns ec ON ec.object_id = p.object_id AND ec.column_id = p.end_column_id
                               LEFT JOIN sys.tables h ON h.object_id = t.history_table_id
                               LEFT JOIN sys.schemas hs ON hs.schema_id = h.schema_id
                               WHERE s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'pfunction|' COLLATE Latin1_General_BIN2, pf.name, '|', TYPE_NAME(pp.user_type_id), '|', pp.max_length, '|', pp.precision, '|', pp.scale,
                                      '|', ISNULL(pp.collation_name, ''), '|', CASE WHEN pf.boundary_value_on_right = 1 THEN 'RIGHT' ELSE 'LEFT' END,
                                      CASE WHEN @boundaries = 1 THEN CONCAT('|', STUFF((SELECT CONCAT(',', CONVERT(nvarchar(4000), v.value, 126))
                                                  FROM sys.partition_range_values v WHERE v.function_id = pf.function_id ORDER BY v.boundary_id
                                                  FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')) ELSE '' END)
                               FROM sys.partition_functions pf
                               JOIN sys.partition_parameters pp ON pp.function_id = pf.function_id

                               UNION ALL
                               SELECT CONCAT(N'pscheme|' COLLATE Latin1_General_BIN2, ps.name, '|', pf.name, '|',
                                      CASE WHEN @boundaries = 1
                                           THEN STUFF((SELECT CONCAT(',', fg.name) FROM sys.destination_data_spaces d JOIN sys.filegroups fg ON fg.data_space_id = d.data_space_id
                                                       WHERE d.partition_scheme_id = ps.data_space_id ORDER BY d.destination_id
                                                       FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '')
                                           ELSE STUFF((SELECT CONCAT(',', q.name) FROM (SELECT DISTINCT fg.name FROM sys.destination_data_spaces d JOIN sys.filegroups fg ON fg.data_space_id = d.data_space_id
                                                       WHERE d.partition_scheme_id = ps.data_space_id) q ORDER BY q.name
                                                       FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 1, '') END)
                               FROM sys.partition_schemes ps
                               JOIN sys.partition_functions pf ON pf.function_id = ps.function_id

                               UNION ALL
                               SELECT CONCAT(N'partitioned|' COLLATE Latin1_General_BIN2, s.name, '.', o.name, '|',
                                      CASE WHEN i.index_id = 0 THEN '<heap>' WHEN kc.is_system_named = 1 THEN '<system>' ELSE i.name END, '|', ps.name, '|', c.name)
                               FROM sys.indexes i
                               JOIN sys.partition_schemes ps ON ps.data_space_id = i.data_space_id
                               JOIN sys.objects o ON o.object_id = i.object_id
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.partition_ordinal = 1
                               JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                               LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
                               WHERE o.is_ms_shipped = 0 AND s.name <> @state

                               UNION ALL
                               SELECT CONCAT(N'object|' COLLATE Latin1_General_BIN2, o.type, '|', s.name, '.', ISNULL(tt.name, o.name))
                               FROM sys.objects o
                               JOIN sys.schemas s ON s.schema_id = o.schema_id
                               LEFT JOIN sys.table_types tt ON tt.type_table_object_id = o.object_id
                               WHERE o.is_ms_shipped = 0 AND o.parent_object_id = 0 AND o.type IN ('U', 'V', 'P', 'FN', 'IF', 'TF', 'SO', 'SN', 'TT') AND s.name <> @state;
                               """;

    /// <summary>Snapshot FormatVersion: normalized definitions + sys.* rows.</summary>
    public int FormatVersion => 2;

    /// <summary>System-named temporal history tables together with the table each belongs to.</summary>
    private const string AnonymousHistorySql = """
                                               SELECT h.name AS history, CONCAT(s.name, N'.', t.name) AS parent
                                               FROM sys.tables t
                                               JOIN sys.tables h ON h.object_id = t.history_table_id
                                               JOIN sys.schemas s ON s.schema_id = t.schema_id
                                               WHERE h.name LIKE N'MSSQL[_]TemporalHistoryFor[_]%';
                                               """;

    /// <inheritdoc/>
    public async Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken)
    {
        // Boundaries are kept unless the session is a SqlServerSession whose fingerprint settings
        // say Ignore; any other session type, or missing settings, keeps them. With boundaries
        // off, partition-function lines drop their values and partition-scheme lines list distinct
        // filegroups sorted by name instead of one per partition in destination order.
        var boundaries = (session as SqlServerSession)?.Fingerprint?.PartitionBoundaries
                         != PartitionBoundaries.Ignore;

        // AdaptAsync receives the session and returns the query text that is actually run, so any
        // change to Sql reaches the server only through it.
        var sql = await SqlServerCompatibility.AdaptAsync(session, Sql, cancellationToken).ConfigureAwait(false);

        // The flag is sent as 1 or 0 because the query tests @boundaries = 1, and the state schema
        // is compared with <> in every schema-bound branch.
        var rows = await session.QueryAsync(sql, new Dictionary<string, object?> { ["state"] = stateSchema, ["boundaries"] = boundaries ? 1 : 0 },
            cancellationToken).ConfigureAwait(false);

        // This separate, unparameterized query lists history tables that carry the
        // MSSQL_TemporalHistoryFor_ prefix; the underscores are bracketed so LIKE matches them
        // literally rather than as single-character wildcards.
        var anonymous = await session.QueryAsync(AnonymousHistorySql, null, cancellationToken).ConfigureAwait(false);
        // Each generated name maps to a placeholder built from its parent, e.g. the history of
        // dbo.Orders becomes MSSQL_TemporalHistoryFor_<dbo.Orders>. Longest names are replaced
        // first, so a name that is a prefix of another (..._12 inside ..._123) cannot rewrite part
        // of the longer one.
        var renames = anonymous
            .Select(r => (history: (string)r["history"]!, name: $"MSSQL_TemporalHistoryFor_<{r["parent"]}>"))
            .OrderByDescending(r => r.history.Length)
            .ToList();

        var lines = rows.Select(r =>
        {
            // CRLF is folded to LF so module text saved with either line ending compares equal; a
            // lone CR is left as is.
            var line = ((string)r["line"]!).Replace("\r\n", "\n", StringComparison.Ordinal);
            foreach (var (history, name) in renames)
            {
                // This is an ordinal substring replacement over the whole line, so the generated
                // name is rewritten wherever it appears: temporal, column, index, object or module
                // lines alike.
                line = line.Replace(history, name, StringComparison.Ordinal);
            }

            // Only module lines carry a definition to normalize; every other kind is kept
            // verbatim.
            return line.StartsWith("module|", StringComparison.Ordinal) ? TrimDefinition(line) : line;
        }).ToList();

        // Sorting happens before the join, while each multi-line module is still one list item, so
        // definitions stay intact and the order of rows from the UNION ALL no longer affects the
        // result.
        lines.Sort(StringComparer.Ordinal);
        // After this join, newlines inside a definition look the same as line separators, and
        // Parse relies on the kind prefixes to regroup them.
        return string.Join('\n', lines);
    }

    /// <inheritdoc/>
    public IReadOnlyList<SchemaEntry> Parse(string dump)
    {
        // Builds one entry from a group: the first line supplies the kind and identity fields, and
        // the whole group rejoined with newlines becomes the entry text.
        static SchemaEntry Entry(List<string> lines)
        {
            var text = string.Join('\n', lines);
            var parts = lines[0].Split('|');
            // Missing fields read as empty, so a truncated line still yields a name instead of
            // throwing.
            string Field(int i) => i < parts.Length ? parts[i] : string.Empty;
            // Names keep only identity fields. A column line 'column|dbo.Orders|2|Id|int|...'
            // gives 'column dbo.Orders.Id', skipping the ordinal in field 2. Module and object
            // lines use field 2 because field 1 holds the object type code, and an unrecognized
            // kind falls back to the full text.
            var name = parts[0] switch
            {
                "column" => "column " + Field(1) + "." + Field(3),
                "index" or "check" or "fk" or "partitioned" => $"{parts[0]} {Field(1)}.{Field(2)}",
                "module" or "object" => $"{parts[0]} {Field(2)}",
                "schema" or "type" or "sequence" or "temporal" or "synonym" or "pscheme" or "pfunction" => parts[0] + " " + Field(1),
                _ => text
            };

            return new SchemaEntry(name, text);
        }

        var entries = new List<SchemaEntry>();
        var current = new List<string>();
        // Splitting an empty dump gives one empty string, which the check after the loop handles.
        foreach (var line in dump.Split('\n'))
        {
            var pipe = line.IndexOf('|', StringComparison.Ordinal);
            // A known kind opens a new entry only when one is already in progress, and pipe > 0
            // rules out lines that begin with a pipe. Lines without a known prefix, such as the
            // continuation of a module definition, are appended to the current group.
            if (pipe > 0 && Kinds.Contains(line[..pipe]) && current.Count > 0)
            {
                entries.Add(Entry(current));
                current = [];
            }

            current.Add(line);
        }

        // The last group is flushed unless it is the lone empty line from an empty dump, so
        // Parse("") returns an empty list; a trailing newline in a non-empty dump instead stays as
        // an empty line in the last entry's text.
        if (current.Count > 0 && !(current.Count == 1 && current[0].Length == 0))
        {
            entries.Add(Entry(current));
        }

        return entries;
    }

    /// <summary>Normalizes the definition that follows the third field separator of a module line.</summary>
    private static string TrimDefinition(string line)
    {
        // Starting at -1 makes the first search begin at index 0.
        var cut = -1;

        // After three passes, cut is the third pipe. A module line is
        // module|type|schema.name|definition, so everything after that pipe is the definition; a
        // line with fewer than three pipes is returned unchanged.
        for (var fields = 0; fields < 3; fields++)
        {
            cut = line.IndexOf('|', cut + 1);
            if (cut < 0)
            {
                return line;
            }
        }

        // Example: 'module|V |dbo.V1|  CREATE OR ALTER VIEW dbo.V1 AS ...' becomes 'module|V
        // |dbo.V1|CREATE VIEW dbo.V1 AS ...', and the prefix is kept exactly as it was.
        return line[..(cut + 1)] + NormalizeDefinition(line[(cut + 1)..]);
    }

    /// <summary>Trims a module definition and rewrites a leading CREATE OR ALTER as CREATE.</summary>
    /// <remarks>Only keyword-bearing definitions (functions, procedures, views, triggers) can start with one.</remarks>
    public static string NormalizeDefinition(string definition)
        => LeadingCreateRegex()
            .Replace(definition.Trim(), m => m.Groups["lead"].Value + "CREATE ", 1);

    [GeneratedRegex(
            @"\A(?<lead>(?:\s+|--[^\n]*\n|/\*.*?\*/)*)CREATE\s+(?:OR\s+ALTER\s+)?(?=VIEW|PROC|FUNCTION|TRIGGER)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex LeadingCreateRegex();
}
