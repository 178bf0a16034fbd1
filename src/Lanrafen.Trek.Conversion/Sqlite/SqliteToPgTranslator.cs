/*
 * Converts SQLite expressions, views and triggers into PostgreSQL text by parsing them with
 * PgParser in SQLite mode and printing the parse tree with SqlPrinter. Expression and Predicate
 * share one path, which puts a placeholder value with a review comment in place of input that
 * fails to parse. Intermediate and Code share a path that yields (PortableCode, generated text)
 * pairs: one CREATE OR REPLACE VIEW for a view, or a plpgsql function followed by DROP and CREATE
 * TRIGGER for a trigger. Issues collect in a list handed to the printer, and each distinct one is
 * reported once to the ConversionContext under the owner's name.
 */
using System.Text;
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.Sqlite;

/// <summary>
/// Translates SQLite expressions, queries, views and triggers into PostgreSQL ones.
/// </summary>
internal sealed class SqliteToPgTranslator : IIntermediateTranslator, ITranslator
{
    /// <summary>
    /// Shared with every SqlPrinter this class creates, and used for target names, identifier
    /// quoting and issue reporting.
    /// </summary>
    private readonly ConversionContext context;

    public SqliteToPgTranslator(ConversionContext ctx)
    {
        this.context = ctx;
    }

    /// <summary>
    /// Translates a single expression.
    /// </summary>
    /// <param name="expression">The expression.</param>
    /// <param name="site">Where it is being translated.</param>
    /// <returns>The PostgreSQL expression.</returns>
    public string Expression(string expression, ExpressionSite site)
    {
        return this.Translate(expression, site, predicate: false);
    }

    /// <summary>
    /// Translates a boolean expression.
    /// </summary>
    /// <param name="predicate">The expression.</param>
    /// <param name="site">Where it is being translated.</param>
    /// <returns>The PostgreSQL expression.</returns>
    public string Predicate(string predicate, ExpressionSite site)
    {
        return this.Translate(predicate, site, predicate: true);
    }

    /// <summary>
    /// Parses text as a lone expression and prints it. For a non-predicate whose target column is
    /// boolean or bit, a printed "0" or "1" becomes "false" or "true". Any other result, such as
    /// "01" or "1 + 0", is left as printed.
    /// </summary>
    private string Translate(string text, ExpressionSite site, bool predicate)
    {
        var issues = new List<string>();
        string result;

        try
        {
            var parsed = new PgParser(text, sqlite: true).ExpressionOnly();
            result = new SqlPrinter(this.context, issues).Expr(parsed);

            // Example: an expression "1" with site.TargetType "BIT" prints as "1", matches here
            // case-insensitively and becomes "true".
            if (!predicate
                && site.TargetType is not null
                && (site.TargetType.Equals("boolean", StringComparison.OrdinalIgnoreCase)
                    || site.TargetType.Equals("bit", StringComparison.OrdinalIgnoreCase))
                && (result == "0" || result == "1"))
            {
                result = result == "1" ? "true" : "false";
            }
        }
        catch (PgParseException exception)
        {
            issues.Add("could not parse " + text + ": " + exception.Message);
            // A failed predicate becomes "true" and any other expression becomes "NULL". Each is
            // followed by a review comment holding the original text, so the position still has a
            // value.
            result = (predicate ? "true " : "NULL ") + Review.Comment("could not translate", text);
        }

        // The printer and the catch can add the same message more than once, so each distinct
        // message is reported a single time.
        foreach (string issue in issues.Distinct())
        {
            this.context.Issue(site.Owner, issue);
        }

        return result;
    }

    /// <summary>
    /// Translates a view or a trigger.
    /// </summary>
    /// <param name="code">The code.</param>
    /// <param name="all">All the code in the source database.</param>
    /// <returns>The PostgreSQL code: for a trigger its function first, and the commented
    /// original when it could not be translated.</returns>
    public IReadOnlyList<PortableCode> Intermediate(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var issues = new List<string>();

        // Keeps only the PortableCode from each pair. For a trigger that gives the function first
        // and then the trigger; a failure gives the commented-out original.
        var result = this.Translate(code, issues).Select(pair => pair.Code).ToList();

        foreach (string issue in issues.Distinct())
        {
            this.context.Issue(code.Name.ToString(), issue);
        }

        return result;
    }

    /// <summary>
    /// Translates one view or trigger.
    /// </summary>
    /// <param name="code">The view or trigger.</param>
    /// <param name="all">All the code in the source database.</param>
    /// <returns>The translated view or trigger.</returns>
    public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var issues = new List<string>();
        List<(PortableCode Code, string Generated)> parts = this.Translate(code, issues);
        // Each generated part already ends in a newline, so joining with another one leaves a
        // blank line between a trigger's function and its trigger statements.
        string body = string.Join("\n", parts.Select(part => part.Generated));

        // The de-duplicated list is reused for reporting, for the header's count and for the
        // TranslatedCode, so all three agree.
        issues = issues.Distinct().ToList();
        foreach (string issue in issues)
        {
            this.context.Issue(code.Name.ToString(), issue);
        }

        PortableName target = this.context.TargetName(code.Name);
        // Any kind other than View goes to "triggers", including code whose translation failed.
        // The file is named from the target schema and name, for example "app.orders_view.sql".
        string directory = code.Kind == PortableCodeKind.View ? "views" : "triggers";

        string script = Header("SQLite", code, issues) + body.TrimEnd() + "\n";

        return new TranslatedCode(code, directory, target.Schema + "." + target.Name + ".sql", script, issues);
    }

    /// <summary>
    /// Writes the banner at the top of a file.
    /// </summary>
    /// <param name="source">What it was converted from.</param>
    /// <param name="code">What it is.</param>
    /// <param name="issues">What is in the code to review.</param>
    /// <returns>The banner, ending in a newline.</returns>
    internal static string Header(string source, PortableCode code, IReadOnlyList<string> issues)
    {
        // Example: a view v with two issues gives "-- Converted by trek convert from SQLite view
        // v. 2 item(s) to review (search for 'REVIEW trek convert')." followed by one "-- * " line
        // for each issue.
        var builder = new StringBuilder($"-- Converted by trek convert from {source} {code.Kind.ToString().ToLowerInvariant()} {code.Name}.");

        builder.Append(issues.Count == 0
            ? " Check it before deploying.\n"
            : $" {issues.Count} item(s) to review (search for 'REVIEW trek convert').\n");

        foreach (string issue in issues)
        {
            // Newlines inside an issue become spaces so the whole issue stays inside one SQL line
            // comment.
            builder.Append("-- * ").Append(issue.Replace('\n', ' ')).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// The view name is qualified through the context, and a column list is printed only when the
    /// view declares one. The stored PortableCode uses CREATE VIEW, while the generated script uses
    /// CREATE OR REPLACE VIEW so that it can be rerun.
    /// </summary>
    private List<(PortableCode Code, string Generated)> Translate(PortableCode code, List<string> issues)
    {
        var printer = new SqlPrinter(this.context, issues);

        PortableName target = this.context.TargetName(code.Name);
        string named = this.context.Qualified(code.Name);

        try
        {
            if (code.Kind == PortableCodeKind.View)
            {
                (string _, IReadOnlyList<string> columns, PgQuery query) = new PgParser(code.Definition, sqlite: true).SqliteView();

                string columnList = columns.Count == 0
                    ? string.Empty
                    : " (" + string.Join(", ", columns.Select(this.context.Ident)) + ")";

                string sql = printer.Query(query);

                var portable = new PortableCode(PortableCodeKind.View, target, $"CREATE VIEW {named}{columnList} AS\n{sql};")
                {
                    Language = "sql",
                };

                return
                [
                    (portable, $"CREATE OR REPLACE VIEW {named}{columnList} AS\n{sql};\n"),
                ];
            }

            if (code.Kind == PortableCodeKind.Trigger)
            {
                return this.Trigger(code, printer, issues);
            }
        }
        catch (PgParseException exception)
        {
            issues.Add("could not parse: " + exception.Message);
        }

        {
            // Reached both on a parse failure and for any kind other than View or Trigger. The
            // record copy keeps every other property of the original and swaps only the definition
            // for its commented-out form.
            string commentedOut = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for PostgreSQL"));
            return [(code with { Definition = commentedOut }, commentedOut)];
        }
    }

    private List<(PortableCode Code, string Generated)> Trigger(PortableCode code, SqlPrinter printer, List<string> issues)
    {
        // The function is named after the trigger with "_fn" appended. It goes in the owning
        // table's schema, or the default schema when the code has no table.
        SqliteTriggerDef definition = new PgParser(code.Definition, sqlite: true).SqliteTrigger();

        string schema = this.context.Names.Schema(code.Table?.Schema ?? this.context.Schema.DefaultSchema);
        string table = printer.Table(definition.Table);
        string name = this.context.Names.Name(definition.Name);
        var function = new PortableName(schema, name + "_fn");
        string functionName = this.context.Quote(schema) + "." + this.context.Quote(function.Name);

        var statements = new StringBuilder();
        foreach (PgStatement statement in definition.Body)
        {
            // Each body statement is printed as one or more lines indented by four spaces, ahead
            // of the closing RETURN.
            statements.Append(Statement(statement, printer, issues, definition.Timing)).Append('\n');
        }

        // AFTER triggers return NULL. Otherwise DELETE returns OLD and every other event returns
        // NEW. For example, BEFORE DELETE gives RETURN OLD and BEFORE UPDATE gives RETURN NEW.
        string result = definition.Timing == "AFTER"
            ? "NULL"
            : definition.Event == "DELETE" ? "OLD" : "NEW";

        string functionCode =
            $"CREATE OR REPLACE FUNCTION {functionName}()\n" +
            "RETURNS trigger\n" +
            "LANGUAGE plpgsql\n" +
            $"AS $body$\nBEGIN\n{statements}    RETURN {result};\nEND\n$body$;";

        // Example: an UPDATE trigger on columns a and b gives "UPDATE OF a, b", with each column
        // passed through the context's identifier formatting.
        string events = definition.Event
            + (definition.Columns.Count == 0 ? string.Empty : " OF " + string.Join(", ", definition.Columns.Select(this.context.Ident)));
        string condition = definition.When is null ? string.Empty : " WHEN (" + printer.Expr(definition.When) + ")";

        string createTrigger =
            $"CREATE TRIGGER {this.context.Quote(name)} {definition.Timing} {events} ON {table} FOR EACH ROW{condition} EXECUTE FUNCTION {functionName}();";

        // When the code carries no table, the owner is built from the last part of the trigger's
        // table name in the chosen schema.
        PortableName owner = code.Table is null
            ? new PortableName(schema, definition.Table.Last)
            : this.context.TargetName(code.Table);

        // The function part comes first because CREATE TRIGGER refers to it. The trigger script
        // drops any existing trigger of that name first, so the pair can be rerun.
        return
        [
            (new PortableCode(PortableCodeKind.Function, function, functionCode)
            {
                Language = "plpgsql",
            },
            functionCode + "\n"),
            (new PortableCode(PortableCodeKind.Trigger, new PortableName(schema, name), createTrigger)
            {
                Language = "plpgsql",
                Table = owner,
                TriggerFunction = function,
            },
            $"DROP TRIGGER IF EXISTS {this.context.Quote(name)} ON {table};\n{createTrigger}\n"),
        ];
    }

    private static string Statement(PgStatement statement, SqlPrinter printer, List<string> issues, string timing)
    {
        // A raise() call becomes a raise exception or, ignoring the offence, a return null
        if (statement is PgSelectStatement { Query.Body: PgSelectCore core }
            && Raise(core) is (string kind, var message, var when))
        {
            // Only the kind "ignore" returns NULL, which skips the row. Every other kind raises an
            // exception with the message, or with 'error' when the call gives none.
            string action = kind == "ignore"
                ? "RETURN NULL;"
                : "RAISE EXCEPTION '%', " + (message is null ? "'error'" : printer.Expr(message)) + ";";

            string? condition = when is null ? null : printer.Expr(when);

            // A raise() call with a FROM clause fires when a row of it qualifies
            if (core.From.Count > 0)
            {
                // Example: SELECT raise(abort, 'x') FROM t WHERE t.a = NEW.a becomes IF EXISTS
                // (SELECT 1 FROM t WHERE t.a = NEW.a) THEN RAISE EXCEPTION '%', 'x'; END IF;. A
                // CASE condition is ANDed inside the subquery.
                string from = string.Join(", ", core.From.Select(printer.From));
                string? inner = core.Where is null
                    ? condition
                    : condition is null ? printer.Expr(core.Where) : $"({printer.Expr(core.Where)}) AND ({condition})";
                string innerWhere = inner is null ? string.Empty : " WHERE " + inner;
                condition = $"EXISTS (SELECT 1 FROM {from}" + innerWhere + ")";
            }
            else if (core.Where is not null)
            {
                // Without FROM, a WHERE clause and a CASE condition are both parenthesised and
                // joined with AND, so either one alone guards the action.
                condition = condition is null
                    ? printer.Expr(core.Where)
                    : $"({printer.Expr(core.Where)}) AND ({condition})";
            }

            return condition is null
                ? "    " + action
                : $"    IF {condition} THEN\n        {action}\n    END IF;";
        }

        // A plain SELECT becomes PERFORM by cutting the first seven characters of the printed
        // query, so it relies on that text starting with "SELECT ". A statement of any other
        // unhandled type becomes a review comment.
        return statement switch
        {
            PgSelectStatement select => "    PERFORM " + printer.Query(select.Query)["SELECT ".Length..] + ";",
            PgInsert or PgUpdate or PgDelete => "    " + printer.Statement(statement),
            _ => "    " + Review.Comment("statement not translated", statement.Source) + Track(issues, "not translated: " + statement.Source),
        };
    }

    /// <summary>
    /// Records the issue and returns an empty string so that it can sit inside the expression that
    /// builds the comment.
    /// </summary>
    private static string Track(List<string> issues, string issue)
    {
        issues.Add(issue);
        return string.Empty;
    }

    /// <summary>
    /// Recognises "SELECT raise(ignore)", "SELECT raise(abort, message)" and
    /// "SELECT CASE WHEN c THEN raise(...) END".
    /// </summary>
    private static (string Kind, PgExpr? Message, PgExpr? When)? Raise(PgSelectCore core)
    {
        // Matches raise(...) with at least one argument. A bare name as the first argument gives
        // the lowercased kind, so raise(IGNORE) gives "ignore"; anything else counts as "abort".
        static (string Kind, PgExpr? Message)? Call(PgExpr expr)
        {
            if (expr is not PgCall call || call.Function is not PgName { Last: string name } || !name.Equals("raise", StringComparison.OrdinalIgnoreCase) || call.Args.Count < 1)
            {
                return null;
            }

            string kind = call.Args[0] is PgName { Last: string word } ? word.ToLowerInvariant() : "abort";
            return (kind, call.Args.Count > 1 ? call.Args[1] : null);
        }

        // Only a select with exactly one target can be a raise, so a select with two targets is
        // left to be translated as PERFORM.
        if (core.Targets is not { Count: 1 } targets)
        {
            return null;
        }

        (string Kind, PgExpr? Message)? unconditional = Call(targets[0].Expr);
        if (unconditional is not null)
        {
            return (unconditional.Value.Kind, unconditional.Value.Message, null);
        }

        // The CASE form needs no input expression, exactly one WHEN, and either no ELSE or ELSE
        // NULL. That WHEN's result must itself be a raise call, and its condition is returned as
        // When.
        if (targets[0].Expr is not PgCase { Input: null, Whens: [var when], Else: null or PgLiteral { Kind: LiteralKind.Null } }
            || Call(when.Result) is not (string kind, var message))
        {
            return null;
        }

        return (kind, message, when.Cond);
    }
}
