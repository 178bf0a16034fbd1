using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.Sqlite.Scripting;

namespace Lanrafen.Trek.Providers.Sqlite.Conversion;

/// <summary>Reads a SQLite database into the portable model.</summary>
public sealed class SqliteExporter : ISchemaExporter {
    /// <summary>
    /// Schema name used for every PortableName built here; the exclusion filter drops its length
    /// plus one from each name, so "main.users" is tested as "users".
    /// </summary>
    private const string Main = "main";

    public async Task<PortableSchema> ExportAsync (IDatabaseSession session, ExportOptions options,
        CancellationToken cancellationToken)
    {
        SqliteModel model = await SqliteModel.ReadAsync(session,
            options.StateSchema,
            name => options.Excluded(new PortableName(Main, name[(Main.Length + 1)..])),
            cancellationToken).ConfigureAwait(false);
        PortableSchema schema = new() { SourceProvider = "sqlite", DefaultSchema = Main };
        // Tables are processed in model order, and a virtual table produces only a warning and no
        // PortableTable.
        foreach (SqliteTable table in model.Tables.Values.OrderBy(t => t.Order)) {
            if (table.Virtual) {
                schema.Warnings.Add($"virtual table {table.Name} ({Collapse(table.Sql)}) is not converted.");
                continue;
            }
            schema.Tables.Add(await TableAsync(session, table, cancellationToken).ConfigureAwait(false));
        }
        // Case-insensitive set of view names; only words matching it count as dependencies, for
        // triggers as well as views.
        HashSet<string> names = model.Objects.Values
            .Where(o => o.Type == "view")
            .Select(o => o.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<PortableCode> code = [ ];
        foreach (SqliteObject o in model.Objects.Values.Where(o => o.Type is "view" or "trigger")
            .OrderBy(o => o.Order)) {
            PortableName name = new(Main, o.Name);
            code.Add(new PortableCode(o.Type == "view"
                    ? PortableCodeKind.View
                    : PortableCodeKind.Trigger,
                name,
                o.Sql) {
                Language = "sqlite",
                Table = o.Type == "trigger" ? new PortableName(Main, o.Table) : null,
                DependsOn = o.Words
                    .Where(w => names.Contains(w) && !w.Equals(o.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(w => new PortableName(Main, w).Key)
                    .ToList(),
            });
        }
        // Every view and trigger is collected first so that CodeOrder.Sort receives all entries
        // and their DependsOn keys together.
        schema.Code.AddRange(CodeOrder.Sort(code));
        return schema;
    }

    private static string Collapse (string text) {
        // A null separator array splits on any whitespace and empty entries are dropped, so "a\n
        // b" becomes "a b".
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static async Task<PortableTable> TableAsync (IDatabaseSession session, SqliteTable table,
        CancellationToken ct)
    {
        // One parameter dictionary is shared by every query below that binds @t to this table.
        Dictionary<string, object> parameters = new() { ["t"] = table.Name };
        IReadOnlyList<IReadOnlyDictionary<string, object>> info = await session.QueryAsync(
            "SELECT name, type, \"notnull\" AS nn, dflt_value, pk, hidden " +
                "FROM pragma_table_xinfo(@t) ORDER BY cid;",
            parameters, ct).ConfigureAwait(false);

        Dictionary<string, SqliteColumn> defined =
            table.Columns.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);
        // Primary key columns are sorted by that position, so rows with pk 2 for "b" and pk 1 for
        // "a" give ["a", "b"].
        List<string> pk = [ .. info
            .Where(r => Convert.ToInt32(r["pk"], CultureInfo.InvariantCulture) > 0)
            .OrderBy(r => Convert.ToInt32(r["pk"], CultureInfo.InvariantCulture))
            .Select(r => (string)r["name"]) ];

        List<PortableCheck> checks = [ ];
        List<PortableColumn> columns = [ ];
        foreach (IReadOnlyDictionary<string, object> r in info) {
            string name = (string)r["name"];
            string type = ((string)r["type"] ?? string.Empty).Trim();
            int hidden = Convert.ToInt32(r["hidden"], CultureInfo.InvariantCulture);
            // Definition text kept by the model for the column; the computed expression, column
            // CHECKs and COLLATE are parsed from it, and it is empty when the model has no
            // matching column.
            string rest = defined.TryGetValue(name, out SqliteColumn? column) ? column.Rest : string.Empty;
            // Identity is chosen only for a single-column INTEGER primary key on a table without
            // WITHOUT ROWID; such a column is reported as not nullable with seed 1 and step 1.
            bool identity = pk.Count == 1 && pk[0] == name &&
                type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) &&
                !table.Options.Contains("WITHOUT ROWID", StringComparison.OrdinalIgnoreCase);
            string? computed = null;
            // Hidden values 2 and 3 mark generated columns, and 3 also sets ComputedStored below.
            if (hidden >= 2)
                computed = After(rest, "AS");
            // Column-level checks carry no constraint name.
            foreach (string check in Clauses(rest, "CHECK"))
                checks.Add(new PortableCheck(null, check));
            columns.Add(new PortableColumn(name, type,
                Convert.ToInt32(r["nn"], CultureInfo.InvariantCulture) == 0 && !identity) {
                Default = r["dflt_value"] as string,
                Identity = identity ? new PortableIdentity(1, 1, false) : null,
                Computed = computed,
                ComputedStored = hidden == 3,
                Collation = Word(rest, "COLLATE"),
            });
        }
        // Table constraints get a name only when they open with CONSTRAINT followed by an
        // identifier and at least one more token.
        foreach (string constraint in table.Constraints) {
            List<Token> tokens = [ .. SqliteLexer.Tokenize(constraint).Where(t => !t.IsTrivia) ];
            string? name = tokens.Count > 2 && SqliteLexer.IsWord(constraint, tokens[0], "CONSTRAINT")
                ? SqliteLexer.Identifier(constraint, tokens[1])
                : null;
            foreach (string check in Clauses(constraint, "CHECK"))
                checks.Add(new PortableCheck(name, check));
        }

        IReadOnlyList<IReadOnlyDictionary<string, object>> keyList = await session.QueryAsync(
            "SELECT id, seq, \"table\" AS tbl, \"from\" AS fc, \"to\" AS tc, on_update, on_delete " +
                "FROM pragma_foreign_key_list(@t) ORDER BY id, seq;",
            parameters, ct).ConfigureAwait(false);
        // Rows sharing an id form one foreign key, and the seq ordering keeps local and referenced
        // columns paired. A reference without a column list yields null "to" values, which become
        // empty strings here.
        List<PortableForeignKey> foreignKeys = keyList
            .GroupBy(r => Convert.ToInt32(r["id"], CultureInfo.InvariantCulture))
            .Select(g => new PortableForeignKey(null,
                [ .. g.Select(r => (string)r["fc"]) ],
                new PortableName(Main, (string)g.First()["tbl"]),
                [ .. g.Select(r => r["tc"] as string ?? string.Empty) ],
                Action(g.First()["on_delete"]),
                Action(g.First()["on_update"])))
            .ToList();
        // A reference without a column list reaches the referenced primary key.
        foreach (PortableForeignKey fk in foreignKeys.Where(f => f.ReferencedColumns.Any(c => c.Length == 0)).ToList()) {
            // Reads the referenced table's primary key in key order; if it has none,
            // ReferencedColumns ends up empty.
            IReadOnlyList<IReadOnlyDictionary<string, object>> keys = await session.QueryAsync(
                "SELECT name FROM pragma_table_info(@t) WHERE pk > 0 ORDER BY pk;",
                new Dictionary<string, object> { ["t"] = fk.Referenced.Name }, ct).ConfigureAwait(false);
            List<string> resolved = [ .. keys.Select(r => (string)r["name"]) ];
            // The loop walks a copied list, so replacing the record in foreignKeys at the same
            // index does not disturb enumeration.
            foreignKeys[foreignKeys.IndexOf(fk)] = fk with { ReferencedColumns = resolved };
        }

        List<PortableKey> uniques = [ ];
        List<PortableIndex> indexes = [ ];
        IReadOnlyList<IReadOnlyDictionary<string, object>> sqlRows = await session.QueryAsync(
            "SELECT name, sql FROM main.sqlite_master WHERE type = 'index' AND tbl_name = @t AND sql IS NOT NULL;",
            parameters, ct).ConfigureAwait(false);
        // Only indexes with stored SQL are mapped; indexes whose sql is NULL are absent and fall
        // back to an empty string below.
        Dictionary<string, string> sqlByIndex =
            sqlRows.ToDictionary(r => (string)r["name"], r => (string)r["sql"], StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<IReadOnlyDictionary<string, object>> list = await session.QueryAsync(
            "SELECT name, \"unique\" AS uq, origin, partial FROM pragma_index_list(@t);", parameters, ct)
            .ConfigureAwait(false);
        foreach (IReadOnlyDictionary<string, object> index in list) {
            string name = (string)index["name"];
            string origin = (string)index["origin"];
            // key = 1 keeps only the index's key columns in key order; a cid of -2 marks an
            // expression rather than a table column.
            IReadOnlyList<IReadOnlyDictionary<string, object>> keys = await session.QueryAsync(
                "SELECT cid, name, \"desc\" AS d FROM pragma_index_xinfo(@i) WHERE key = 1 ORDER BY seqno;",
                new Dictionary<string, object> { ["i"] = name }, ct).ConfigureAwait(false);
            List<IReadOnlyDictionary<string, object>> keyColumns = [ .. keys ];
            // An origin of "pk" is skipped, "u" becomes a unique key, and any other origin becomes
            // a PortableIndex.
            switch (origin) {
                case "pk":
                    // Already carried by the inline primary key.
                    break;
                case "u":
                    uniques.Add(new PortableKey(null, [ .. keyColumns.Select(k => (string)k["name"]) ]));
                    break;
                default:
                    // Expression entries take their text by position from the parsed column list,
                    // with "NULL" when the list is shorter than the key columns.
                    string sql = sqlByIndex.GetValueOrDefault(name) ?? string.Empty;
                    List<string> expressions = ColumnList(sql);
                    List<PortableIndexColumn> entries = [ .. keyColumns.Select((k, i) => Convert.ToInt32(k["cid"],
                        CultureInfo.InvariantCulture) == -2
                            ? new PortableIndexColumn(i < expressions.Count ? StripDirection(expressions[i]) : "NULL",
                                true,
                                Convert.ToInt32(k["d"], CultureInfo.InvariantCulture) == 1)
                            : new PortableIndexColumn((string)k["name"],
                                false,
                                Convert.ToInt32(k["d"], CultureInfo.InvariantCulture) == 1)) ];
                    // For a partial index the filter is the text after the first top-level WHERE
                    // in the stored SQL.
                    indexes.Add(new PortableIndex(name,
                        Convert.ToInt32(index["uq"], CultureInfo.InvariantCulture) == 1,
                        entries,
                        [ ],
                        Convert.ToInt32(index["partial"], CultureInfo.InvariantCulture) == 1 ? After(sql, "WHERE") : null,
                        null));
                    break;
            }
        }
        // The primary key is null when no column has a pk position.
        return new PortableTable(new PortableName(Main, table.Name),
            columns,
            pk.Count == 0 ? null : new PortableKey(null, pk),
            uniques,
            checks,
            foreignKeys,
            indexes);
    }

    private static string Action (object? value) {
        // Null and unknown values both map to NO ACTION, and the match ignores case.
        return ((value as string) ?? "NO ACTION").ToUpperInvariant() switch {
            "CASCADE" => "CASCADE",
            "SET NULL" => "SET NULL",
            "SET DEFAULT" => "SET DEFAULT",
            "RESTRICT" => "RESTRICT",
            _ => "NO ACTION",
        };
    }

    /// <summary>The bodies of every keyword-led clause in the text.</summary>
    internal static List<string> Clauses (string text, string keyword) {
        // Each keyword must be followed by "(" with a matching ")"; "CHECK (a > 0) CHECK (b IN
        // (1,2))" gives ["a > 0", "b IN (1,2)"].
        List<string> bodies = [ ];
        List<Token> tokens = SqliteLexer.Tokenize(text);
        for (int i = 0; i < tokens.Count; i++) {
            if (!SqliteLexer.IsWord(text, tokens[i], keyword))
                continue;
            int open = tokens.FindIndex(i + 1, t => !t.IsTrivia);
            if (open < 0 || tokens[open].Kind != TokenKind.Punctuation || text[tokens[open].Start] != '(')
                continue;
            // Unbalanced parentheses leave that clause out instead of failing.
            int close = Close(text, tokens, open);
            if (close < 0)
                continue;
            bodies.Add(text[tokens[open].End..tokens[close].Start].Trim());
            // Jumping to the closing token keeps nested text from being searched again.
            i = close;
        }
        return bodies;
    }

    private static string? After (string text, string keyword) {
        List<Token> tokens = SqliteLexer.Tokenize(text);
        int depth = 0;
        // Only a keyword at parenthesis depth zero counts, so a WHERE inside a subexpression is
        // ignored.
        for (int i = 0; i < tokens.Count; i++) {
            Token t = tokens[i];
            if (t.Kind == TokenKind.Punctuation)
                depth += text[t.Start] == '(' ? 1 : text[t.Start] == ')' ? -1 : 0;
            if (depth != 0 || !SqliteLexer.IsWord(text, t, keyword))
                continue;
            int open = tokens.FindIndex(i + 1, x => !x.IsTrivia);
            // For AS followed by "(", the body inside the parentheses is returned, so "AS (a*2)
            // STORED" gives "a*2".
            if (keyword == "AS" && open >= 0 && text[tokens[open].Start] == '(') {
                int close = Close(text, tokens, open);
                if (close >= 0)
                    return text[tokens[open].End..tokens[close].Start].Trim();
            }
            // Otherwise everything after the keyword is returned with trailing semicolons removed,
            // so "WHERE a > 0;" gives "a > 0".
            return open < 0 ? null : text[tokens[open].Start..].Trim().TrimEnd(';').Trim();
        }
        return null;
    }

    private static string? Word (string text, string keyword) {
        // Returns the token after the first occurrence of the keyword as an identifier, so
        // "COLLATE NOCASE" gives NOCASE, and null when nothing follows.
        List<Token> tokens = [ .. SqliteLexer.Tokenize(text).Where(t => !t.IsTrivia) ];
        int i = tokens.FindIndex(t => SqliteLexer.IsWord(text, t, keyword));
        return i < 0 || i + 1 >= tokens.Count ? null : SqliteLexer.Identifier(text, tokens[i + 1]);
    }

    private static int Close (string text, List<Token> tokens, int open) {
        // Counts parentheses from the opening token and returns the index of the ")" that brings
        // the depth back to zero, or -1 when none does.
        int depth = 0;
        for (int i = open; i < tokens.Count; i++) {
            if (tokens[i].Kind != TokenKind.Punctuation)
                continue;
            char c = text[tokens[i].Start];
            if (c == '(')
                depth++;
            else if (c == ')' && --depth == 0)
                return i;
        }
        return -1;
    }

    private static List<string> ColumnList (string sql) {
        List<Token> tokens = SqliteLexer.Tokenize(sql);
        // Uses the first ON word and the first "(" after it.
        int on = tokens.FindIndex(t => SqliteLexer.IsWord(sql, t, "ON"));
        int open = on < 0 ? -1 : tokens.FindIndex(on, t => t.Kind == TokenKind.Punctuation && sql[t.Start] == '(');
        int close = open < 0 ? -1 : Close(sql, tokens, open);
        if (close < 0)
            return [ ];
        List<string> items = [ ];
        // The list's own closing ")" is not counted in depth and ends the final item, so "ON t (a,
        // lower(b) DESC)" gives ["a", "lower(b) DESC"].
        int depth = 0, start = tokens[open].End;
        for (int i = open + 1; i <= close; i++) {
            Token t = tokens[i];
            if (t.Kind != TokenKind.Punctuation)
                continue;
            char c = sql[t.Start];
            depth += c == '(' ? 1 : c == ')' && i != close ? -1 : 0;
            if ((c == ',' && depth == 0) || i == close) {
                items.Add(sql[start..t.Start].Trim());
                start = t.End;
            }
        }
        return items;
    }

    private static string StripDirection (string item) {
        string trimmed = item.Trim();
        // " DESC" is tested before " ASC", and a single matching suffix is removed, so "lower(b)
        // DESC" becomes "lower(b)".
        foreach (string suffix in new[] { " DESC", " ASC" }) {
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return trimmed[..^suffix.Length].Trim();
        }
        return trimmed;
    }
}
