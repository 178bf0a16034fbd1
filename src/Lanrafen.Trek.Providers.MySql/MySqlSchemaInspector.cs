using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.MySql;

/// <summary>
/// Captures a schema as sorted text lines and splits such text back into named entries. Both
/// directions share the line formats below.
/// </summary>
public sealed class MySqlSchemaInspector : ISchemaInspector
{
    /// <summary>The object classes a dump is made of — the records the differ reads.</summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    {
        "table", "column", "index", "foreign key", "check",
        "view", "routine", "trigger", "event", "sequence",
    };

    public async Task<string> CaptureAsync(IDatabaseSession session, string stateSchema, CancellationToken cancellationToken)
    {
        // The working database is the one the session connected to — which, for a scratch
        // replay, is the scratch database, not the profile's own. Everything is scoped to it.
        var database = (string)(await session.QueryAsync("SELECT DATABASE() AS db;", cancellationToken: cancellationToken).ConfigureAwait(false))[0]["db"]!;

        // MariaDB's CHECK constraints and sequences need branches of their own — the versions
        // differ on the columns and the objects — so the one inspector serves both.
        var mariaDb = session is MySqlSession { IsMariaDb: true };
        // the objects Trek keeps in the schema are part of no dump — the target's bookkeeping
        // must not make it differ from a scratch replay that has none of its own
        var prefix = MySqlStateStore.Prefix(stateSchema);
        // The bookkeeping tables carry the state schema's prefix, so the exclusion set holds the
        // prefixed names.
        var stateTables = StateTables.Names.Select(n => prefix + n).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var lines = new List<string>();

        // Only base tables are read here. Views come from information_schema.views and sequences
        // from their own branch.
        var tables = await Rows($"SELECT table_name AS t, engine, table_collation AS coll, table_comment AS cmt" +
                                $"\n  FROM information_schema.tables\n WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE'" );
        foreach (var r in tables.Where(r => Keep(r["t"])))
            lines.Add($"table|{S(r["t"])}|engine={S(r["engine"])}|collation={S(r["coll"])}|comment={S(r["cmt"])}");

        var columns = await Rows(
            "SELECT c.table_name AS t, c.ordinal_position AS pos, c.column_name AS col, c.column_type AS type, c.is_nullable AS nullable," +
            "\n       c.column_default AS def, c.extra, c.collation_name AS coll, c.generation_expression AS gen, c.column_comment AS cmt" +
            "\n  FROM information_schema.columns c" +
            "\n  JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name AND t.table_type = 'BASE TABLE'" +
            "\n WHERE c.table_schema = DATABASE()");
        foreach (var r in columns.Where(r => Keep(r["t"])))
        {
            // DEFAULT_GENERATED is a marker MySQL files for an expression default, not text the
            // dump carries
            var extra = Regex.Replace(S(r["extra"]), @"\bDEFAULT_GENERATED\b", string.Empty).Trim();
            // The position is padded to four digits so it sorts as text: 7 becomes 0007 and lands
            // before 0010. A NULL default prints as (none), so it is not confused with an
            // empty-string default, which prints as nothing.
            lines.Add($"column|{S(r["t"])}|{Convert.ToInt64(r["pos"], CultureInfo.InvariantCulture):D4}|{S(r["col"])}|{S(r["type"])}|null={S(r["nullable"])}|default={(r["def"] == null ? "(none)" : S(r["def"]))}" +
                      $"|extra={extra}|collation={S(r["coll"])}|generated={Unqualify(r["gen"])}|comment={S(r["cmt"])}");
        }

        // the indexes, one line each: uniqueness, type, visibility and the parts in order,
        // with their prefix lengths and sort direction
        foreach (var key in (await Rows($"SELECT table_name AS t, index_name AS name, non_unique, seq_in_index AS seq, column_name AS col, sub_part, collation AS dir," +
                                       $"\n       index_type AS type, " +
                                       (mariaDb ? "NULL AS expression, IF(ignored = 'YES', 'NO', 'YES') AS visible" : "expression, is_visible AS visible") +
                                       $"\n  FROM information_schema.statistics\n WHERE table_schema = DATABASE()"))
            .Where(r => Keep(r["t"]))
            .GroupBy(r => (t: S(r["t"]), name: S(r["name"]))))
        {
            // Uniqueness, type and visibility are the same on every row of one index, so the first
            // row supplies them.
            var first = key.First();
            // An expression part has no column, so it prints as its expression in parentheses. A
            // prefix length is appended, e.g. name(10), and only a "D" collation adds DESC.
            var parts = key.OrderBy(r => Convert.ToInt64(r["seq"], CultureInfo.InvariantCulture)).Select(r => (r["col"] == null
                ? "(" + Unqualify(r["expression"]) + ")"
                : S(r["col"])) + (r["sub_part"] == null ? string.Empty : "(" + S(r["sub_part"]) + ")") + (S(r["dir"]) == "D" ? " DESC" : string.Empty));
            // The server reports non_unique; 0 means unique.
            var unique = Convert.ToInt64(first["non_unique"], CultureInfo.InvariantCulture) == 0;
            lines.Add($"index|{key.Key.t}|{key.Key.name}|{(unique ? "unique" : "non-unique")}|{S(first["type"])}|visible={S(first["visible"])}|{string.Join(", ", parts)}");
        }

        // and the referential rules each one was created with
        var fkColumns = (await Rows($"SELECT table_name AS t, constraint_name AS name, column_name AS col, referenced_column_name AS ref_col, ordinal_position AS pos" +
                                    $"\n  FROM information_schema.key_column_usage\n WHERE table_schema = DATABASE() AND referenced_table_name IS NOT NULL"))
            .ToLookup(r => (t: S(r["t"]), name: S(r["name"])));
        foreach (var fk in (await Rows($"SELECT table_name AS t, constraint_name AS name, referenced_table_name AS ref, unique_constraint_schema AS ref_db,\n       update_rule, delete_rule\n  FROM information_schema.referential_constraints\n WHERE constraint_schema = DATABASE()"))
            .Where(r => Keep(r["t"])))
        {
            // The key columns and referenced columns are paired by ordinal position. An unmatched
            // key gives an empty list and prints as ().
            var cols = fkColumns[(t: S(fk["t"]), name: S(fk["name"]))].OrderBy(c => Convert.ToInt64(c["pos"], CultureInfo.InvariantCulture)).ToList();
            // a referenced table in another database is named with its database
            var references = S(fk["ref_db"]) == database ? S(fk["ref"]) : S(fk["ref_db"]) + "." + S(fk["ref"]);
            lines.Add($"foreign key|{S(fk["t"])}|{S(fk["name"])}|({string.Join(", ", cols.Select(c => S(c["col"])))})" +
                      $" -> {references} ({string.Join(", ", cols.Select(c => S(c["ref_col"])))})|on update {S(fk["update_rule"])}|on delete {S(fk["delete_rule"])}");
        }

        // enforced or not, and the clause with the working database's qualifier taken out
        foreach (var chk in (await Rows($"SELECT tc.table_name AS t, tc.constraint_name AS name, cc.check_clause AS clause, " +
                                        // MariaDB keeps the enforced flag once per constraint, not once per table the way MySQL does
                                        (mariaDb ? "'YES' AS enforced" : "tc.enforced") +
                                        $"\n  FROM information_schema.table_constraints tc\n  JOIN information_schema.check_constraints cc ON cc.constraint_schema = tc.constraint_schema AND cc.constraint_name = tc.constraint_name" +
                                        (mariaDb ? " AND cc.table_name = tc.table_name" : string.Empty) +
                                        $"\n WHERE tc.table_schema = DATABASE() AND tc.constraint_type = 'CHECK'"))
            .Where(r => Keep(r["t"])))
        {
            lines.Add($"check|{S(chk["t"])}|{S(chk["name"])}|enforced={S(chk["enforced"])}|{Unqualify(chk["clause"])}");
        }

        // a view's definition, with its check option and security type
        foreach (var v in await Rows("SELECT table_name AS name, view_definition AS def, check_option, security_type" +
                                     "\n  FROM information_schema.views\n WHERE table_schema = DATABASE()"))
        {
            // The definition goes on the lines after the header, which Parse keeps in the same
            // entry.
            lines.Add($"view|{S(v["name"])}|check={S(v["check_option"])}|security={S(v["security_type"])}\n{Unqualify(v["def"])}");
        }

        // the parameters of every routine, read once and looked up per routine
        var routineParameters = (await Rows("SELECT specific_name AS name, routine_type AS kind, ordinal_position AS pos, parameter_mode AS mode," +
                                           $"\n       parameter_name AS param, dtd_identifier AS type\n  FROM information_schema.parameters" +
                                          $"\n WHERE specific_schema = DATABASE()"))
            .ToLookup(r => (kind: S(r["kind"]), name: S(r["name"])));
        foreach (var r in await Rows("SELECT routine_name AS name, routine_type AS kind, dtd_identifier AS returns, routine_definition AS def," +
                                     "\n       is_deterministic, sql_data_access, security_type" +
                                     "\n  FROM information_schema.routines\n WHERE routine_schema = DATABASE()"))
        {
            // the signature is the parameter list in order — and a function's return type,
            // at position 0, is no parameter
            var signature = routineParameters[(kind: S(r["kind"]), name: S(r["name"]))].Where(p => Convert.ToInt64(p["pos"], CultureInfo.InvariantCulture) > 0)
                .OrderBy(p => Convert.ToInt64(p["pos"], CultureInfo.InvariantCulture)).Select(p => $"{S(p["mode"])} {S(p["param"])} {S(p["type"])}".Trim());
            // The kind is lowercased, e.g. PROCEDURE becomes procedure.
            lines.Add($"routine|{S(r["kind"]).ToLowerInvariant()} {S(r["name"])}({string.Join(", ", signature)})" +
                      $"|returns={S(r["returns"])}|deterministic={S(r["is_deterministic"])}|{S(r["sql_data_access"])}|security={S(r["security_type"])}\n{Unqualify(r["def"])}");
        }

        // a trigger's body and ordering — a trigger of the same name and event that is not
        // the same logic is a different trigger
        foreach (var t in (await Rows($"SELECT trigger_name AS name, event_object_table AS t, action_timing AS timing, event_manipulation AS event," +
                                      $"\n       action_order AS ord, action_statement AS body\n  FROM information_schema.triggers" +
                                      $"\n WHERE trigger_schema = DATABASE()"))
            .Where(r => Keep(r["t"])))
        {
            lines.Add($"trigger|{S(t["t"])}|{S(t["name"])}|{S(t["timing"])} {S(t["event"])}|order={S(t["ord"])}\n{Unqualify(t["body"])}");
        }

        // a scheduled event's body and schedule — the scheduler firing a different query, or
        // at a different time, is a different object
        foreach (var e in await Rows("SELECT event_name AS name, event_type AS type, interval_value AS every, interval_field AS unit, status, event_definition AS body" +
                                     "\n  FROM information_schema.events\n WHERE event_schema = DATABASE()"))
        {
            lines.Add($"event|{S(e["name"])}|{S(e["type"])} {S(e["every"])} {S(e["unit"])}|{S(e["status"])}\n{Unqualify(e["body"])}");
        }

        // MariaDB's sequences, as the server itself prints them; MySQL has none
        if (mariaDb)
        {
            foreach (var s in await Rows("SELECT table_name AS name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'SEQUENCE'"))
            {
                // A backtick inside the name is doubled so the quoted identifier stays one name.
                var ddl = await Rows("SHOW CREATE SEQUENCE `" + S(s["name"]).Replace("`", "``", StringComparison.Ordinal) + "`");
                // The server returns the sequence DDL under the column named Create Table.
                lines.Add($"sequence|{S(s["name"])}|{S(ddl[0]["Create Table"])}");
            }
        }

        // Ordinal sorting makes the dump independent of the order the server returns rows in, so
        // two captures of the same schema compare equal line for line. Multi-line entries sort as
        // whole strings, by their first line.
        lines.Sort(StringComparer.Ordinal);
        return string.Join('\n', lines);

        // The bookkeeping names are matched case-insensitively. A row whose table is not a string
        // is dropped as well.
        bool Keep(object? table) => table is string name && !stateTables.Contains(name);
        string Unqualify(object? definition) => MySqlSchemaInspector.Unqualify(S(definition), database);
        async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> Rows(string sql) => await session.QueryAsync(sql, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits a dump into entries, each being a header line plus any following lines up to the next
    /// header.
    /// </summary>
    public IReadOnlyList<SchemaEntry> Parse(string dump)
    {
        var entries = new List<SchemaEntry>();
        var current = new List<string>();

        static SchemaEntry Entry(List<string> lines)
        {
            var head = lines[0].Split('|');
            // a routine is named by its signature, not its bare name: two overloads of one
            // name are two objects, and the differ pairs an entry per name
            static string Field(string[] f, int i) => i < f.Length ? f[i] : string.Empty;
            // The name is the key the differ pairs entries by. A column line carries its position
            // in field 2, so its name uses field 3, e.g. "column orders.total". A routine's field
            // 1 is its whole signature, e.g. "routine procedure p(IN a int)". A missing field
            // reads as empty instead of throwing.
            var name = head[0] switch
            {
                "column" => $"column {Field(head, 1)}.{Field(head, 3)}",
                "index" or "foreign key" or "check" or "trigger" => $"{head[0]} {Field(head, 1)}.{Field(head, 2)}",
                _ => head[0] + " " + Field(head, 1),
            };
            return new SchemaEntry(name, string.Join('\n', lines));
        }

        foreach (var line in dump.Split('\n'))
        {
            // anything unstructured belongs to the block above it: a trigger or event
            // body carrying its own newlines must not be read as a new schema object
            int bar = line.IndexOf('|', StringComparison.Ordinal);
            // A line starts a new entry only when the text before its first bar is one of Kinds
            // and a block is already open, so a body line that holds a bar after some other word
            // stays with the object above it.
            if (bar > 0 && Kinds.Contains(line[..bar]) && current.Count > 0)
            {
                entries.Add(Entry(current));
                current.Clear();
            }

            current.Add(line);
        }

        // Splitting an empty dump yields one empty line, and that alone must not become an entry
        // with a blank name.
        if (current.Count > 0 && !(current.Count == 1 && current[0].Length == 0))
            entries.Add(Entry(current));

        return entries;
    }

    /// <summary>
    /// Bytes are decoded as UTF-8 as they are. Every other value has CRLF turned into LF and is
    /// trimmed, so line endings and padding do not make two dumps differ.
    /// </summary>
    private static string S(object? value) => value switch
    {
        null => string.Empty,
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        _ => (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
    };

    /// <summary>The working database's own qualifier, stripped from a stored definition.</summary>
    /// <remarks>
    /// A view, trigger or routine body may qualify its own database by name, and a scratch
    /// replay under another name would otherwise call the same body different.
    /// </remarks>
    internal static string Unqualify(string definition, string database)
        => definition.Replace($"`{database.Replace("`", "``", StringComparison.Ordinal)}`.", string.Empty, StringComparison.Ordinal);
}
