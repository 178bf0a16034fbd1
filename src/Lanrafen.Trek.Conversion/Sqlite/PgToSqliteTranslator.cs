/*
 * Translates PostgreSQL expressions, predicates, views, routines and triggers into SQLite script
 * text. Expression and Predicate parse one expression with PgParser and print it with SqlPrinter.
 * Code picks a handler by the object's kind and wraps the result with a header and a file name. A
 * PL/pgSQL trigger function becomes one SQLite trigger per INSERT, UPDATE or DELETE event:
 * Flattener turns its statements into a flat list, inlines variables through the printer's
 * NameReplacements, and attaches the guard of each IF or RETURN path as a WHERE condition.
 * Problems are gathered per call in a list and reported to the context once each, deduplicated.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.Sqlite;

/// <summary>Translates PostgreSQL expressions and code into SQLite.</summary>
internal sealed class PgToSqliteTranslator(ConversionContext ctx) : ITranslator
{
    private readonly ConversionContext ctx = ctx;

    /// <summary>
    /// On a parse failure the result is NULL followed by a review comment holding the original
    /// text.
    /// </summary>
    public string Expression(string expression, ExpressionSite site)
        => Translate(expression, site.Owner, "NULL");

    /// <summary>
    /// Falls back to true, so an untranslatable predicate filters nothing out.
    /// </summary>
    public string Predicate(string predicate, ExpressionSite site)
        => Translate(predicate, site.Owner, "true");

    /// <summary>
    /// The issue list is shared with the printer, so issues it raises and the parse failure are
    /// reported together under the owner.
    /// </summary>
    private string Translate(string text, string owner, string placeholder)
    {
        var issues = new List<string>();
        string result;
        try { result = new SqlPrinter(ctx, issues).Expr(new PgParser(text).ExpressionOnly()); }
        catch (PgParseException parse)
        {
            issues.Add("could not parse " + text + ": " + parse.Message);
            result = placeholder + " " + Review.Comment("could not translate", text);
        }
        // Distinct reports an identical message once, even when several subexpressions raise it.
        foreach (var issue in issues.Distinct()) ctx.Issue(owner, issue);
        return result;
    }

    public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var issues = new List<string>();
        // Every kind other than view, procedure or trigger goes to "functions".
        string folder = code.Kind switch { PortableCodeKind.View => "views", PortableCodeKind.Procedure => "procedures", PortableCodeKind.Trigger => "triggers", _ => "functions" };
        string body;
        try
        {
            body = code.Kind switch
            {
                PortableCodeKind.View => View(code, issues),
                PortableCodeKind.Trigger => Trigger(code, all, issues),
                _ => Routine(code, issues)
            };
        }
        catch (PgParseException parse)
        {
            issues.Add("could not parse: " + parse.Message);
            // On a parse failure the whole definition is kept commented out, and the object is
            // still written to its file.
            body = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for SQLite"));
        }
        // An empty body comes from Routine for a function returning trigger. That function's logic
        // is emitted inside the trigger that uses it, so the result has no folder, file or text,
        // and its issues are not reported.
        if (body.Length == 0) return new TranslatedCode(code, string.Empty, string.Empty, string.Empty, Array.Empty<string>());
        var distinct = issues.Distinct().ToList();
        foreach (var issue in distinct) ctx.Issue(code.Name.ToString(), issue);
        var file = ctx.TargetName(code.Name).Name + ".sql";
        // The body is trimmed and given exactly one final newline after the shared header.
        return new TranslatedCode(code, folder, file, SqliteToPgTranslator.Header("PostgreSQL", code, distinct) + body.TrimEnd() + "\n", distinct);
    }

    private string View(PortableCode code, List<string> issues)
    {
        // The regex takes the view name (quoted parts or runs without whitespace or parentheses),
        // an optional column list without nested parentheses, and everything up to AS. If it does
        // not match, the whole definition is parsed as the query.
        var head = System.Text.RegularExpressions.Regex.Match(code.Definition,
            @"\ACREATE\s+(?:OR\s+REPLACE\s+)?(?<mat>MATERIALIZED\s+)?VIEW\s+(?<name>(?:""[^""]*""|[^\s(])+)\s*(?:\((?<cols>[^)]*)\))?\s+AS\s*\n?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        var afterAs = head.Success ? code.Definition[(head.Index + head.Length)..] : code.Definition;
        var query = new PgParser(afterAs).QueryOnly();
        if (head.Success && head.Groups["mat"].Success) issues.Add("materialized view became a plain view (SQLite has no materialized views)");
        string name = ctx.Qualified(code.Name);
        // For `CREATE VIEW v (a, "B") AS`, the names a and B are each unquoted, passed through
        // ctx.Ident and rejoined inside parentheses.
        string columns = head.Success && head.Groups["cols"].Success
            ? " (" + string.Join(", ", head.Groups["cols"].Value.Split(',').Select(c => ctx.Ident(c.Trim().Trim('"')))) + ")"
            : string.Empty;
        // SQLite has no CREATE OR REPLACE VIEW, so a DROP IF EXISTS lets the script be rerun.
        return $"DROP VIEW IF EXISTS {name};\nCREATE VIEW {name}{columns} AS\n{new SqlPrinter(ctx, issues).Query(query)};\n";
    }

    private static string Routine(PortableCode code, List<string> issues)
    {
        // A trigger function produces nothing here because Trigger inlines it. Any other routine
        // is commented out with an issue.
        if (new PgParser(code.Definition).RoutineHeader().ReturnsTrigger) return string.Empty;
        issues.Add("SQLite has no stored " + (code.Kind == PortableCodeKind.Procedure ? "procedures" : "functions") + ": move this logic into the application, a view, or a trigger");
        return Review.CommentedOut(code.Definition, Review.Comment("SQLite has no stored " + (code.Kind == PortableCodeKind.Procedure ? "procedures" : "functions")));
    }

    private string Trigger(PortableCode code, IReadOnlyList<PortableCode> all, List<string> issues)
    {
        var definition = PgTriggerDefinition.Parse(code.Definition);
        var fn = code.TriggerFunction;
        // The trigger's function is looked up among all objects by name key, and only functions
        // match.
        var function = fn is null ? null : all.FirstOrDefault(c => c.Kind == PortableCodeKind.Function && c.Name.Key == fn.Key);
        var owner = code.Table;
        // All three are needed: the parsed definition for events and timing, the function for the
        // body, and the table to attach the trigger to.
        if (definition is null || function is null || owner is null)
        {
            issues.Add("trigger not translated: its definition or function could not be read");
            return Review.CommentedOut(code.Definition, Review.Comment("trigger not translated"));
        }
        var header = new PgParser(function.Definition).RoutineHeader();
        // Only PL/pgSQL bodies can be flattened. Other languages keep both the trigger and its
        // function commented out.
        if (header.Language != "plpgsql")
        {
            issues.Add("trigger function in " + header.Language + " is not translated");
            return Review.CommentedOut(code.Definition + "\n\n" + function.Definition, Review.Comment("trigger not translated"));
        }
        if (definition.Arguments.Length > 0) issues.Add("trigger arguments (" + definition.Arguments + ") are not passed: TG_ARGV is not translated");

        var block = new PgParser(header.Body).PlpgsqlBody();
        var source = ctx.Schema.Tables.FirstOrDefault(t => t.Name.Key == owner.Key);
        // If the table is not in the schema, the column list is empty. No NEW or OLD column is
        // then nulled, and transition tables project nothing.
        var columns = source?.Columns.Select(c => c.Name).ToList() ?? [];
        string table = ctx.Qualified(owner);
        var sql = new StringBuilder();
        // Each event gets its own SQLite trigger. Events other than these three produce nothing.
        foreach (var ev in definition.Events.Where(e => e == "INSERT" || e == "UPDATE" || e == "DELETE"))
        {
            // With several events, each trigger name gets the first three letters of its event.
            // For example, audit on INSERT and DELETE yields audit_ins and audit_del before
            // ctx.Names.Name is applied.
            string bare = ctx.Names.Name(definition.Events.Count == 1 ? definition.Name : definition.Name + "_" + ev.ToLowerInvariant()[..3]);
            string name = ctx.Quote(bare);
            var printer = new SqlPrinter(ctx, issues);
            // The TG_ variables become string literals fixed for this event. tg_level is always
            // ROW because only row triggers are generated.
            printer.NameReplacements["tg_op"] = "'" + ev + "'";
            printer.NameReplacements["tg_table_name"] = "'" + ctx.TargetName(owner).Name + "'";
            printer.NameReplacements["tg_when"] = "'" + definition.When + "'";
            printer.NameReplacements["tg_name"] = "'" + definition.Name + "'";
            printer.NameReplacements["tg_level"] = "'ROW'";
            bool hasNew = ev == "INSERT" || ev == "UPDATE";
            bool hasOld = ev == "UPDATE" || ev == "DELETE";
            // SQLite has no NEW in DELETE triggers and no OLD in INSERT triggers, so those column
            // references become NULL.
            foreach (string column in columns)
            {
                if (!hasNew) printer.NameReplacements["new." + column] = "NULL";
                if (!hasOld) printer.NameReplacements["old." + column] = "NULL";
            }
            if (!definition.Row)
            {
                issues.Add("statement-level trigger became a row-level trigger (SQLite has only row triggers): it runs once per row, over that row");
                // Each transition table becomes a one-row subquery over NEW or OLD. For columns id
                // and name, a new-table alias on INSERT becomes (SELECT NEW.id AS id, NEW.name AS
                // name), and on DELETE it becomes (SELECT NULL AS id, NULL AS name WHERE 0), an
                // empty set with the same columns.
                foreach (var (alias, which) in definition.TransitionTables)
                {
                    bool present = which == "new" ? hasNew : hasOld;
                    string projection = string.Join(", ", columns.Select(c => $"{which.ToUpperInvariant()}.{ctx.Ident(c)} AS {ctx.Ident(c)}"));
                    printer.TableReplacements[alias] = present && columns.Count > 0
                        ? "(SELECT " + projection + ")"
                        : "(SELECT " + (columns.Count == 0 ? "NULL" : string.Join(", ", columns.Select(c => "NULL AS " + ctx.Ident(c)))) + " WHERE 0)";
                }
            }
            // The WHEN condition is printed before the body is flattened, so it sees the TG_ and
            // nulled-column replacements but not assignments made in the body.
            string when = definition.Condition is null ? string.Empty : " WHEN " + printer.Expr(new PgParser(definition.Condition).ExpressionOnly());
            var flattener = new Flattener(ctx, printer, issues, definition.When, table, source);
            flattener.Block(block, null);
            string timing = definition.When;
            // A write to NEW is emitted as an UPDATE of the stored row, and that row exists only
            // after the event, so the trigger runs AFTER.
            if (flattener.WritesNew)
            {
                if (timing == "BEFORE") issues.Add("BEFORE trigger that changes NEW became an AFTER trigger that updates the row (SQLite cannot change NEW)");
                timing = "AFTER";
            }
            // UPDATE OF columns apply only to the UPDATE event.
            string events = ev + (ev == "UPDATE" && definition.UpdateOf.Count > 0 ? " OF " + string.Join(", ", definition.UpdateOf.Select(ctx.Ident)) : string.Empty);
            sql.Append($"DROP TRIGGER IF EXISTS {name};\n");
            sql.Append($"CREATE TRIGGER {name} {timing} {events} ON {table} FOR EACH ROW{when}\nBEGIN\n");
            // A SQLite trigger body needs at least one statement, so an empty flattening yields
            // SELECT NULL. Continuation lines of multi-line statements get the same indent.
            foreach (string statement in flattener.Statements.DefaultIfEmpty("SELECT NULL;"))
                sql.Append("    ").Append(statement.Replace("\n", "\n    ", StringComparison.Ordinal)).Append('\n');
            sql.Append("END;\n\n");
            // In an AFTER trigger RAISE(IGNORE) no longer skips the row, so the RETURN NULL paths of
            // a BEFORE trigger moved to AFTER run in a BEFORE trigger of their own.
            if (timing != definition.When && flattener.Skips.Count > 0)
            {
                // The skip trigger repeats the events and WHEN condition and contains only the
                // RAISE(IGNORE) statements.
                string skip = ctx.Quote(bare + "_skip");
                sql.Append($"DROP TRIGGER IF EXISTS {skip};\n");
                sql.Append($"CREATE TRIGGER {skip} BEFORE {events} ON {table} FOR EACH ROW{when}\nBEGIN\n");
                foreach (string statement in flattener.Skips)
                    sql.Append("    ").Append(statement).Append('\n');
                sql.Append("END;\n\n");
            }
        }
        return sql.ToString();
    }

    /// <summary>Flattens a PL/pgSQL trigger function's statements into a list of SQLite trigger statements.</summary>
    private sealed class Flattener
    {
        private readonly ConversionContext ctx;
        private readonly SqlPrinter printer;
        private readonly List<string> issues;
        private readonly string timing;
        private readonly string table;
        private readonly PortableTable? source;
        /// <summary>
        /// Guards under which a RETURN has already run. Every later statement is conditioned on NOT
        /// of each.
        /// </summary>
        private readonly List<string> returned;
        /// <summary>
        /// Set by an unconditional RETURN or RAISE EXCEPTION. It ends flattening, because later
        /// statements could never run.
        /// </summary>
        private bool stopped;

        public Flattener(ConversionContext ctx, SqlPrinter printer, List<string> issues, string timing, string table, PortableTable? source)
        {
            this.ctx = ctx;
            this.printer = printer;
            this.issues = issues;
            this.timing = timing;
            this.table = table;
            this.source = source;
            returned = [];
            Statements = [];
        }

        public List<string> Statements { get; }

        /// <summary>The RAISE(IGNORE) statements by which RETURN NULL skips the row in a BEFORE trigger.</summary>
        public List<string> Skips { get; } = [];

        /// <summary>
        /// True once any NEW.column assignment has been flattened.
        /// </summary>
        public bool WritesNew { get; private set; }

        /// <summary>
        /// Null parts are dropped. With no parts left, the result is an empty string, not null.
        /// </summary>
        private static string And(params string?[] parts)
        {
            var list = parts.Where(p => p != null).ToList();
            return list.Count == 0 ? string.Empty : string.Join(" AND ", list);
        }

        /// <summary>
        /// Combines the guard with the negated earlier returns. For guard "(x) IS TRUE" and one
        /// return under "(y) IS TRUE", the result is "(x) IS TRUE AND NOT ((y) IS TRUE)". An empty
        /// result becomes null, meaning unconditional.
        /// </summary>
        private string? Effective(string? guard)
        {
            var stack = new List<string?> { guard };
            stack.AddRange(returned.Select(r => "NOT (" + r + ")"));
            var condition = And(stack.ToArray());
            return condition.Length == 0 ? null : condition;
        }

        public void Block(PgBlock block, string? guard)
        {
            foreach (var declaration in block.Declarations)
            {
                // A declared variable is inlined: its default in parentheses, or NULL without one.
                // Later assignments overwrite this entry.
                printer.NameReplacements[declaration.Name] = declaration.Default is null
                    ? "NULL"
                    : "(" + printer.Expr(declaration.Default) + ")";
                if (declaration.Special is not null) issues.Add($"declaration {declaration.Name} ({declaration.Special}) is not translated");
            }
            // Handlers are ignored, and only the block's body is flattened.
            if (block.Handlers.Count > 0) issues.Add("EXCEPTION handlers are not translated: SQLite triggers stop at the first error");
            List(block.Body, guard);
        }

        private void List(IEnumerable<PgStatement> statements, string? guard)
        {
            foreach (var statement in statements)
            {
                if (stopped) return;
                Statement(statement, guard);
            }
        }

        /// <summary>
        /// The effective condition is computed once from the outer guard and the returns recorded
        /// before this statement.
        /// </summary>
        private void Statement(PgStatement statement, string? guard)
        {
            string? effective = Effective(guard);
            switch (statement)
            {
                case PgBlock innerBlock:
                    Block(innerBlock, guard);
                    break;

                // Each branch runs under the outer guard, NOT of every earlier branch condition,
                // and its own condition. IS TRUE makes a NULL condition count as false. For IF a
                // ... ELSIF b, the second branch gets "NOT (a) IS TRUE AND (b) IS TRUE", and ELSE
                // gets both negations.
                case PgIf ifStatement:
                    var tested = new List<string>();
                    foreach (var (condition, body) in ifStatement.Branches)
                    {
                        string text = "(" + printer.Expr(condition) + ") IS TRUE";
                        var guards = new List<string?> { guard };
                        guards.AddRange(tested.Select(p => "NOT " + p));
                        guards.Add(text);
                        List(body, And(guards.ToArray()));
                        tested.Add(text);
                    }
                    if (ifStatement.Else is not null)
                    {
                        var guards = new List<string?> { guard };
                        guards.AddRange(tested.Select(p => "NOT " + p));
                        List(ifStatement.Else, And(guards.ToArray()));
                    }
                    break;

                // An assignment to NEW.column becomes an UPDATE of the current row, matched by
                // primary key or else by rowid. For guard g and NEW.total := 0, this gives UPDATE
                // t SET total = 0 WHERE id = NEW.id AND g.
                case PgAssign { Target: PgName { Parts: { Count: 2 } parts } } assignNew when parts[0].Equals("new", StringComparison.OrdinalIgnoreCase):
                    {
                        string column = parts[1];
                        string actual = printer.Expr(assignNew.Value);
                        string previous = printer.NameReplacements.GetValueOrDefault("new." + column, "NEW." + ctx.Ident(column));
                        WritesNew = true;
                        string? key = source?.PrimaryKey?.Columns is { Count: > 0 } keys
                            ? string.Join(" AND ", keys.Select(k => ctx.Ident(k) + " = NEW." + ctx.Ident(k)))
                            : "rowid = NEW.rowid";
                        Statements.Add($"UPDATE {table} SET {ctx.Ident(column)} = {actual} WHERE {And(key, effective)};");
                        // Later reads of NEW.column must see the assigned value. Under a guard, a
                        // CASE keeps the previous NEW value when the branch did not run, because SQLite
                        // cannot change NEW itself.
                        printer.NameReplacements["new." + column] = effective is null
                            ? "(" + actual + ")"
                            : $"(CASE WHEN {effective} THEN {actual} ELSE {previous} END)";
                    }
                    break;

                // A variable assignment emits no statement. Its value is inlined into later reads,
                // and under a guard a CASE falls back to the earlier value, or to NULL if there
                // was none.
                case PgAssign { Target: PgName { Parts: { Count: 1 } name } } assigned:
                    {
                        string variable = name[0];
                        string actual = printer.Expr(assigned.Value);
                        string previous = printer.NameReplacements.GetValueOrDefault(variable, "NULL");
                        printer.NameReplacements[variable] = effective is null ? "(" + actual + ")" : $"(CASE WHEN {effective} THEN {actual} ELSE {previous} END)";
                    }
                    break;

                // Only ROW_COUNT is handled. It maps to changes(), which is evaluated wherever the
                // variable is later read.
                case PgGetDiagnostics diagnostics:
                    foreach (var (target, attribute) in diagnostics.Items)
                    {
                        if (target is not PgName { Parts: { Count: 1 } name }) continue;
                        if (attribute.Equals("row_count", StringComparison.OrdinalIgnoreCase)) printer.NameReplacements[name[0]] = "changes()";
                    }
                    break;

                // Each INTO variable becomes a scalar subquery of its own select-list item with
                // LIMIT 1. An INTO list longer than the select list ends handling of this
                // statement at the first unmatched name.
                case PgSelectStatement { Query: { Body: PgSelectCore { Into.Count: > 0 } core } } select:
                    for (int i = 0; i < core.Into.Count; i++)
                    {
                        if (i >= core.Targets.Count) return;
                        if (core.Into[i] is not PgName { Parts: { Count: 1 } name }) continue;
                        string column = name[0];
                        var query = select.Query with { Body = core with { Into = [], Targets = [core.Targets[i]] }, Limit = new PgLiteral(LiteralKind.Number, "1") };
                        printer.NameReplacements[column] = "(" + printer.Query(query) + ")";
                    }
                    break;

                case PgRaise { Level: "exception" } raise:
                    {
                        // The message comes from a string-literal format, else a literal USING
                        // MESSAGE, else "error".
                        string message = raise.Format is PgLiteral { Kind: LiteralKind.String } literal
                            ? literal.Value
                            : raise.Using.TryGetValue("message", out var value) && value is PgLiteral messageLiteral ? messageLiteral.Value : "error";
                        // The % placeholders become ? because SQLite's RAISE takes a constant
                        // message.
                        if (raise.Args.Count > 0 || message.Contains('%', StringComparison.Ordinal))
                        {
                            issues.Add("RAISE with values: SQLite's RAISE takes a fixed message; the values were left out");
                            message = message.Replace("%", "?", StringComparison.Ordinal);
                        }
                        Statements.Add($"SELECT RAISE(ABORT, {Lit(message)}){(effective is null ? string.Empty : " WHERE " + effective)};");
                        // Only an unconditional abort stops flattening. A guarded one leaves later
                        // statements in place.
                        if (effective is null)
                        {
                            stopped = true;
                            return;
                        }
                        break;
                    }

                case PgRaise:
                    issues.Add("RAISE NOTICE / WARNING has no SQLite counterpart; dropped");
                    break;

                // In a BEFORE trigger, RETURN NULL skips the row with RAISE(IGNORE). It is also
                // recorded in Skips for the case where the trigger is moved to AFTER.
                case PgReturn ret:
                    if (timing == "BEFORE" && ret.Value is PgLiteral { Kind: LiteralKind.Null })
                    {
                        Skips.Add("SELECT RAISE(IGNORE)" + (effective is null ? string.Empty : " WHERE " + effective) + ";");
                        Statements.Add(Skips[^1]);
                    }
                    // A guarded RETURN adds its guard so that the statements after it run only
                    // when it did not.
                    if (guard is null)
                    {
                        stopped = true;
                        return;
                    }
                    returned.Add(guard);
                    break;

                // Data-changing statements are printed with the effective condition as an extra
                // restriction.
                case PgInsert insert:
                    Statements.Add(printer.Insert(insert, effective));
                    break;

                case PgUpdate update:
                    Statements.Add(printer.Update(update, effective));
                    break;

                case PgDelete delete:
                    Statements.Add(printer.Delete(delete, effective));
                    break;

                // NULL and PERFORM statements produce no output.
                case PgNull:
                case PgPerform:
                    break;

                default:
                    // Whitespace is collapsed in the issue text, while the review comment keeps
                    // the statement's source as written.
                    issues.Add("not translated: " + Regex.Replace(statement.Source, "\\s+", " ").Trim());
                    Statements.Add(Review.Comment("not translated", statement.Source));
                    break;
            }
        }

        /// <summary>
        /// Builds a SQL string literal by doubling quotes, so it's becomes 'it''s'.
        /// </summary>
        private static string Lit(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
