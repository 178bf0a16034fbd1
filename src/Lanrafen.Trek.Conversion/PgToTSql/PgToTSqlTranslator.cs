/*
 * Converts PostgreSQL views, routines, triggers and standalone expressions into T-SQL text by
 * walking the tree that PgParser produces. Code() handles one schema object: it starts a fresh
 * Scope and dispatches to View, Trigger or Routine. It then prefixes the result with a header
 * listing every issue gathered in Scope.Issues and reports the same issues to ctx. Expression()
 * and Predicate() do the same for a single expression and report through Flush. Statement handlers
 * append lines to a Writer, while the expression renderers Value and Pred return strings; both
 * kinds add DECLAREs, issues and row-count use to the shared Scope. Because of that,
 * Declarations() and Writer.Render run only after a body has been fully translated, and the loops
 * stack and usedExitLabels link nested Loop and Exit calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// Translates the parsed PostgreSQL tree into Microsoft T-SQL.
///
/// Generation is tree-driven: every node type has a dedicated handler, and anything without one
/// is carried through with a <c>-- REVIEW trek convert</c> comment at the closest statement
/// position plus a report item. PL/pgSQL control flow is handled because most converted routines need it.
/// </summary>
internal sealed class PgToTSqlTranslator : ITranslator
{
    /// <summary>
    /// Statement is for top-level queries, which keep their ORDER BY. Subquery marks view bodies,
    /// subqueries, CTE bodies and EXISTS tests, where Query drops ORDER BY unless a TOP was
    /// produced and reports any nested WITH.
    /// </summary>
    private enum QueryContext
    {
        Statement,
        Subquery,
    }

    /// <summary>
    /// Source of name mapping (ctx.Names), literal quoting, qualified names, the schema model
    /// (tables, code, default schema) and the issue sink used by Code and Flush.
    /// </summary>
    private readonly ConversionContext ctx;
    /// <summary>
    /// IsPredicate and Pred use this set to tell a comparison, which stays as written in a
    /// condition and becomes a CASE in value position, from arithmetic operators.
    /// </summary>
    private static readonly HashSet<string> ComparisonOps = new(new[] { "=", "<>", "<", ">", "<=", ">=" }, System.StringComparer.Ordinal);
    // Words that look like a call but are not user routines, so a same-named function defined in
    // the source still falls through to the built-in handling.
    private static readonly HashSet<string> BuiltIns = new(
        new[] { "now", "coalesce", "count", "sum", "min", "max", "avg", "lower", "upper", "length" },
        System.StringComparer.OrdinalIgnoreCase);

    // to_char formats to pattern, working on the pattern rather than the value: longest first so
    // "YYYY" is not read as "YY".
    private static readonly (string Pg, string Net)[] DateTokens = new[]
    {
        ("YYYY", "yyyy"), ("YY", "yy"), ("Month", "MMMM"), ("Mon", "MMM"), ("MM", "MM"),
        ("Day", "dddd"), ("Dy", "ddd"), ("DD", "dd"),
        ("HH24", "HH"), ("HH12", "hh"), ("HH", "hh"), ("MI", "mm"), ("SS", "ss"), ("MS", "fff"), ("US", "ffffff"),
        ("AM", "tt"), ("PM", "tt"),
    };

    // Statement-level output: the loop bodies that a CONTINUE can target, the per-statement variable
    // state, and the GOTO labels that must be emitted.
    private readonly List<LoopFrame> loops;
    private string resultVariable;
    /// <summary>
    /// Non-null only while Returning renders RETURNING expressions; during that time Name turns a
    /// bare column into inserted.col or deleted.col as the OUTPUT clause requires.
    /// </summary>
    private string outputPrefix;
    /// <summary>
    /// Holds the exit labels that an EXIT of an outer loop jumped to with GOTO. Loop removes its
    /// own label once its body is written and writes "label:" after END only if the label was
    /// present.
    /// </summary>
    private readonly HashSet<string> usedExitLabels;
    /// <summary>
    /// Replaced at the start of every Code, Expression and Predicate call, so variables,
    /// declarations and issues belong to one object at a time.
    /// </summary>
    private Scope scope;

    /// <summary>
    /// Only the loop stack, the exit-label set and a placeholder Scope are created here; the user
    /// routine name sets are built lazily on first use.
    /// </summary>
    public PgToTSqlTranslator(ConversionContext ctx)
    {
        this.ctx = ctx;
        loops = new List<LoopFrame>();
        usedExitLabels = new HashSet<string>(System.StringComparer.Ordinal);
        scope = new Scope("expression");
    }

    // User-defined names tell a user function from a built-in with the same spelling.
    private HashSet<string> userFunctions;
    private HashSet<string> userProcedures;

    /// <summary>
    /// Built once from ctx.Schema.Code on first access and kept for the translator's lifetime. Only
    /// the unqualified name is stored, case-insensitively, so functions a.f and b.f both just add
    /// "f".
    /// </summary>
    private HashSet<string> UserFunctions => userFunctions ??= ctx.Schema.Code
        .Where(c => c.Kind == PortableCodeKind.Function).Select(c => c.Name.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    // Procedures are called with EXEC; a call to one from an expression is flagged.
    internal HashSet<string> UserProcedures
    {
        // Same lazy build as UserFunctions, but for procedures. The setter lets a caller supply
        // the set; assigning null makes the next read rebuild it from the schema.
        get => userProcedures ??= ctx.Schema.Code
            .Where(c => c.Kind == PortableCodeKind.Procedure).Select(c => c.Name.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        set => userProcedures = value;
    }

    /// <summary>
    /// Returns the file location and text for one object. A definition that comes back empty, which
    /// Routine produces for a RETURNS trigger function, yields a TranslatedCode with empty folder,
    /// file name and text.
    /// </summary>
    public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        // The Scope owner is the object's full name; the loop stack and the result variable are
        // cleared so nothing carries over from the previous object.
        scope = new Scope(code.Name.ToString());
        loops.Clear();
        resultVariable = null;

        // This is the default folder. Routine receives it by ref and switches it to "procedures"
        // when it turns a function into a procedure.
        var folder = code.Kind switch
        {
            PortableCodeKind.View => "views",
            PortableCodeKind.Procedure => "procedures",
            PortableCodeKind.Trigger => "triggers",
            _ => "functions",
        };
        // The file name is the mapped schema and mapped name joined with a dot, plus ".sql", for
        // example "sales.order_total.sql" when the mapping leaves the names unchanged.
        var fileName = ctx.Names.Schema(code.Name.Schema) + "." + ctx.Names.Name(code.Name.Name) + ".sql";

        string definition;
        // Only PgParseException is caught here. On a parse failure the whole source is written
        // back commented out with a marker and the parser message becomes an issue; any other
        // exception propagates to the caller.
        try
        {
            definition = code.Kind switch
            {
                PortableCodeKind.View => View(code),
                PortableCodeKind.Trigger => Trigger(code, all),
                _ => Routine(code, ref folder),
            };
        }
        catch (PgParseException ex)
        {
            scope.Issues.Add("could not parse: " + ex.Message);
            definition = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for SQL Server"));
        }

        // This check comes before the issue loop, so nothing gathered for an empty result is
        // passed to ctx.
        if (definition.Length == 0)
        {
            return new TranslatedCode(code, string.Empty, string.Empty, string.Empty, System.Array.Empty<string>());
        }

        // Distinct keeps the first occurrence of each message in order. The same text, such as a
        // repeated unknown-type warning, is reported and listed only once.
        var issues = scope.Issues.Distinct().ToList();
        foreach (var issue in issues)
        {
            ctx.Issue(code.Name.ToString(), issue);
        }

        // CREATE OR ALTER keeps an already deployed function's grants. Errors are collected in the
        // original order; a summary comment at the top lets you find the file needing attention.
        var header = new StringBuilder($"-- Converted by trek convert from PostgreSQL {code.Kind.ToString().ToLowerInvariant()} {code.Name}.");
        // Example: two issues on function s.f give "-- Converted by trek convert from PostgreSQL
        // function s.f. 2 item(s) to review (search for '<marker>')." followed by two "-- * "
        // lines. Newlines inside an issue become spaces so each issue stays within one comment
        // line.
        header.Append(issues.Count == 0
            ? " Check it before deploying.\n"
            : $" {issues.Count} item(s) to review (search for '{Review.Marker}').\n");
        foreach (var issue in issues)
        {
            header.Append("-- * ").Append(issue.Replace('\n', ' ')).Append('\n');
        }

        // The body's trailing whitespace is trimmed and exactly one newline ends the file.
        return new TranslatedCode(code, folder, fileName, header + definition.TrimEnd() + "\n", issues);
    }

    /// <summary>
    /// Strips the CREATE ... VIEW ... AS introduction, parses the remaining text as a single query,
    /// and emits CREATE OR ALTER VIEW. The query is rendered in Subquery context, so an ORDER BY
    /// without LIMIT is dropped with a note.
    /// </summary>
    private string View(PortableCode code)
    {
        // The definition may start with CREATE [MATERIALIZED] VIEW ... AS or a bare VIEW keyword;
        // that introduction is stripped so only the query is parsed.
        var clause = Regex.Match(
            code.Definition,
            @"\AVIEW\s|\ACREATE\s+(?:OR\s+REPLACE\s+)?(?:MATERIALIZED\s+)?VIEW\s+.+?\s+AS\s*\n?",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The query starts where the match ends. When the regex does not match, Index and Length
        // are both 0 and the whole definition is parsed as the query.
        var select = code.Definition[(clause.Index + clause.Length)..];

        var query = new PgParser(select).QueryOnly();
        if (code.Materialized)
        {
            scope.Issues.Add("materialized view became a plain view; use an indexed view or a table refreshed by a job if it must be stored");
        }

        scope.Kind = "view";
        // scope.Kind is set to "view" before the query is rendered, so Name() treats FOUND as a
        // statement-level row count in this context.
        return $"CREATE OR ALTER VIEW {ctx.Qualified(code.Name)}\nAS\n{Query(query, QueryContext.Subquery)};\n";
    }

    /// <summary>
    /// Parses the routine header and body, then picks one T-SQL shape: a procedure, an inline table
    /// function (a single SQL SELECT), a multi-statement table function, a scalar function
    /// returning one expression, or a scalar function with a body. The folder is changed through
    /// ref only in the procedure case.
    /// </summary>
    private string Routine(PortableCode code, ref string folder)
    {
        var header = new PgParser(code.Definition).RoutineHeader();
        if (header.ReturnsTrigger)
        {
            // A trigger function only exists as a TRIGGER: the portable scan picks the CREATE
            // TRIGGER up and Trigger() rebuilds it with the function body inlined.
            return string.Empty;
        }

        var qualified = ctx.Qualified(code.Name);

        var parameters = new List<string>();
        var hasOut = false;
        // Each parameter gets a T-SQL name from its own name, or from p1, p2, ... by position.
        // Every parameter is added to Positional so $n resolves, and only named ones go into
        // Variables. Example: f(integer, b text) gives @p1 and @b, and $1 in the body resolves to
        // @p1 (names after ctx.Names mapping).
        for (var i = 0; i < header.Args.Count; i++)
        {
            var a = header.Args[i];
            var parameterName = "@" + SafeVar(ctx.Names.Name(a.Name ?? $"p{i + 1}"));
            var typed = TypeMapper.PgToTSql(a.Type, ctx).Type;
            scope.Positional.Add(parameterName);
            if (a.Name != null)
            {
                scope.Variables[a.Name] = (parameterName, typed);
            }

            // Both OUT and INOUT become OUTPUT. A single one is enough to force the procedure form
            // below.
            var output = a.Mode is "out" or "inout";
            hasOut |= output;
            // A parameter default is rendered through Value, so a boolean default becomes 1 or 0
            // and a string goes through ctx.Literal.
            parameters.Add($"{parameterName} {typed}" + (a.Default != null ? " = " + Value(a.Default) : string.Empty)
                + (output ? " OUTPUT" : string.Empty));
        }

        List<PgStatement> body;
        // A plpgsql body parses to one block statement, wrapped here in a one-item list; a
        // SQL-language body parses to a list of statements. Any other language is returned
        // commented out.
        if (header.Language == "plpgsql")
        {
            body = new List<PgStatement> { new PgParser(header.Body).PlpgsqlBody() };
        }
        else if (header.Language == "sql")
        {
            body = new PgParser(header.Body).SqlBody();
        }
        else
        {
            scope.Issues.Add("LANGUAGE " + header.Language + " is not translated");
            return Review.CommentedOut(code.Definition, Review.Comment("not translated"));
        }

        // A routine is table-valued when it declares RETURNS TABLE(...) columns or RETURNS SETOF.
        var table = header.ReturnsTable.Count > 0 || header.SetOf;
        // Computed before choosing the shape, because a function that writes data cannot stay a
        // T-SQL function.
        var writes = Writes(body);

        // Any of these four conditions produces a procedure. A plain procedure source also lands
        // here, with its parameters unchanged.
        if (hasOut || header.Procedure || header.Returns == "void" || writes)
        {
            // OUT parameters and RETURNS void have no function form; so does anything that
            // writes data (TRUNCATE, INSERT, UPDATE ...), which SQL Server refuses inside a
            // function. Such a function becomes a procedure, which callers reach with EXEC.
            if (!header.Procedure && header.Returns is not null and not "void")
            {
                scope.Issues.Add(writes
                    ? "this function changes data, which a SQL Server function cannot: it became a procedure; callers must EXEC it"
                    : "this function has OUT parameters: it became a procedure; callers must EXEC it");
                if (!table)
                {
                    resultVariable = "@result";
                    parameters.Add("@result " + TypeMapper.PgToTSql(header.Returns, ctx).Type + " OUTPUT");
                }
            }

            folder = "procedures";
            scope.Kind = "procedure";

            // A new Writer starts at depth 1, so statements are indented one level inside BEGIN.
            // SET NOCOUNT ON is written first. Declarations() is evaluated in the return
            // expression after Statements has filled scope.Declarations and UsesRowCount.
            var procedureWriter = new Writer();
            procedureWriter.Line("SET NOCOUNT ON;");
            Statements(body, procedureWriter);
            return $"CREATE OR ALTER PROCEDURE {qualified}"
                + (parameters.Count == 0 ? string.Empty : "\n    " + string.Join(",\n    ", parameters))
                + $"\nAS\nBEGIN\n{Declarations()}{procedureWriter.Render(scope.UsesRowCount)}END;\n";
        }

        // The parameter list for a function is comma-joined on one line; OUTPUT never appears here
        // because any OUTPUT parameter already sent the routine down the procedure path.
        var signature = $"CREATE OR ALTER FUNCTION {qualified}({string.Join(", ", parameters)})";
        if (table)
        {
            var columns = ReturnColumns(header, code);
            // A SQL-language function whose body is one SELECT becomes an inline table function:
            // RETURNS TABLE AS RETURN (query), with no column list and no variables.
            if (header.Language == "sql" && body != null && body.Count == 1 && body[0] is PgSelectStatement s)
            {
                scope.Kind = "inline";
                return signature + "\nRETURNS TABLE\nAS\nRETURN\n(\n"
                    + Query(s.Query, QueryContext.Subquery) + "\n);\n";
            }

            // Every other table-valued routine writes into the table variable @result. The SELECT,
            // RETURN QUERY and RETURN NEXT handlers check Kind "tvf" to emit INSERT INTO @result,
            // and RETURN; closes the body.
            scope.Kind = "tvf";
            resultVariable = "@result";

            var tvfWriter = new Writer();
            Statements(body, tvfWriter);
            tvfWriter.Line("RETURN;");
            return signature + $"\nRETURNS @result TABLE ({columns})\nAS\nBEGIN\n"
                + Declarations() + tvfWriter.Render(scope.UsesRowCount) + "END;\n";
        }

        // Scalar function path; a missing RETURNS clause is treated as text before type mapping.
        scope.Kind = "scalar";
        var returns = TypeMapper.PgToTSql(header.Returns ?? "text", ctx).Type;

        // A single SELECT becomes a RETURN of its expression, or of the query as a scalar subquery;
        // anything with control flow uses a body.
        if (header.Language == "sql" && body != null && body.Count == 1 && body[0] is PgSelectStatement single)
        {
            // A SELECT with no FROM, no WHERE and one target returns that expression directly:
            // "SELECT $1 * 2" becomes "RETURN @p1 * 2;". Any other single SELECT is returned as a
            // parenthesized scalar subquery.
            var returned = single.Query.Body is PgSelectCore { From.Count: 0, Where: null, Targets: { Count: 1 } t }
                ? Value(t[0].Expr)
                : "(" + Query(single.Query, QueryContext.Subquery) + ")";
            return signature + $"\nRETURNS {returns}\nAS\nBEGIN\n    RETURN {returned};\nEND;\n";
        }

        var w = new Writer();
        Statements(body, w);
        // T-SQL requires a scalar function's body to end in RETURN, so RETURN NULL is appended; it
        // is reached only when the translated body falls through.
        w.Line("RETURN NULL;");
        return signature + $"\nRETURNS {returns}\nAS\nBEGIN\n" + Declarations() + w.Render(scope.UsesRowCount) + "END;\n";
    }

    // --- triggers ---------------------------------------------------------------------------

    private static Regex TriggerRegex() => new(
        @"^CREATE\s+(?:CONSTRAINT\s+)?TRIGGER\s+(?<name>\S+)\s+(?<when>BEFORE|AFTER|INSTEAD\s+OF)\s+(?<events>.+?)\s+ON\s+(?<table>\S+)(?<rest>.*?)\s+FOR\s+EACH\s+(?<level>ROW|STATEMENT)(?:\s+WHEN\s+\((?<cond>.*)\))?\s+EXECUTE\s+(?:FUNCTION|PROCEDURE)\s+(?<fn>[^(]+)\((?<args>.*)\)\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Rebuilds a PostgreSQL trigger as one SQL Server trigger with the trigger function's PL/pgSQL
    /// body inlined. The CREATE TRIGGER text is read with TriggerRegex. The function comes from all
    /// by the key in code.TriggerFunction. The body is then written for statement level, or wrapped
    /// in a cursor over inserted/deleted for row level.
    /// </summary>
    private string Trigger(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        // Groups: name, when, events, table, rest (text between the table and FOR EACH, such as
        // REFERENCING), level, an optional WHEN cond, fn and args.
        var m = TriggerRegex().Match(code.Definition.Trim());
        // The function is matched by code.TriggerFunction's key against Function entries in all;
        // the regex's fn group is not used for the lookup.
        var fn = code.TriggerFunction is { } trigFn
            ? all.FirstOrDefault(c => c.Kind == PortableCodeKind.Function && c.Name.Key == trigFn.Key)
            : null;
        if (!m.Success || fn == null || code.Table == null)
        {
            scope.Issues.Add("trigger not translated: its definition or function could not be read");
            return Review.CommentedOut(code.Definition, Review.Comment("trigger not translated"));
        }

        // Runs of whitespace collapse, so "instead   of" becomes "INSTEAD OF", the exact text
        // compared below.
        var when = Regex.Replace(m.Groups["when"].Value.ToUpperInvariant(), @"\s+", " ");
        var row = m.Groups["level"].Value.Equals("ROW", System.StringComparison.OrdinalIgnoreCase);
        // Events are split on OR: "INSERT OR UPDATE OF a, b" gives ["INSERT", "UPDATE OF a, b"].
        var events = System.Text.RegularExpressions.Regex.Split(m.Groups["events"].Value, @"\s+OR\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(e => e.Trim()).ToList();
        var updateOf = events.FirstOrDefault(e => e.StartsWith("UPDATE OF", System.StringComparison.OrdinalIgnoreCase));
        // updateOf[9..] skips the nine characters of "UPDATE OF". " a, \"b\"" then becomes the
        // column list ["a", "b"] after trimming spaces and double quotes.
        var columns = updateOf is null
            ? new List<string>()
            : updateOf[9..].Split(',').Select(c => c.Trim().Trim('"')).ToList();
        // The first word of each event is kept when it is INSERT, UPDATE or DELETE, without
        // repeats; "UPDATE OF a" therefore counts as UPDATE.
        var operations = events.Select(e => e.Split(' ')[0].ToUpperInvariant()).Where(o => o is "INSERT" or "UPDATE" or "DELETE").Distinct().ToList();
        if (events.Any(e => e.StartsWith("TRUNCATE", System.StringComparison.OrdinalIgnoreCase)))
        {
            scope.Issues.Add("TRUNCATE triggers have no SQL Server counterpart");
        }

        if (m.Groups["args"].Value.Trim().Length > 0)
        {
            scope.Issues.Add("trigger arguments (" + m.Groups["args"].Value + ") are not passed: TG_ARGV is not translated");
        }

        // Null when the table is not in the schema model, as for a view; only the row-level path
        // needs the columns.
        var table = FindTable(new PgName(new[] { code.Table.Schema, code.Table.Name }));
        var qualified = ctx.Qualified(code.Table);
        var header = new PgParser(fn.Definition).RoutineHeader();
        if (header.Language != "plpgsql")
        {
            scope.Issues.Add("trigger function in " + header.Language + " is not translated");
            return Review.CommentedOut(code.Definition + "\n\n" + fn.Definition, Review.Comment("trigger not translated"));
        }

        var body = new PgParser(header.Body).PlpgsqlBody();

        // The TG_* values that Name() substitutes: tg_op reads the @tg_op variable declared below,
        // and the rest are fixed literals. tg_when keeps the source timing, such as BEFORE, even
        // though the trigger is emitted as AFTER; Return compares against it.
        scope.TriggerValues["tg_op"] = "@tg_op";
        scope.TriggerValues["tg_table_name"] = ctx.Literal(ctx.Names.Name(code.Table.Name));
        scope.TriggerValues["tg_table_schema"] = ctx.Literal(ctx.Names.Schema(code.Table.Schema));
        scope.TriggerValues["tg_relname"] = ctx.Literal(ctx.Names.Name(code.Table.Name));
        scope.TriggerValues["tg_name"] = ctx.Literal(code.Name.Name);
        scope.TriggerValues["tg_when"] = "N'" + when + "'";
        scope.TriggerValues["tg_level"] = row ? "N'ROW'" : "N'STATEMENT'";

        // Several triggers of the same name (on different tables) get the table name as a prefix.
        var shared = all.Count(c => c.Kind == PortableCodeKind.Trigger
            && c.Name.Schema == code.Name.Schema && c.Name.Name.Equals(code.Name.Name, System.StringComparison.OrdinalIgnoreCase));
        // Example: triggers named audit on tables t1 and t2 in the same schema become t1_audit and
        // t2_audit; a trigger name used once keeps its name.
        var triggerName = shared > 1 ? ctx.Names.Name(code.Table.Name) + "_" + ctx.Names.Name(code.Name.Name) : ctx.Names.Name(code.Name.Name);

        var w = new StringBuilder();
        // Only INSTEAD OF is kept; BEFORE and AFTER both become AFTER.
        var timing = when == "INSTEAD OF" ? "INSTEAD OF" : "AFTER";
        if (when == "BEFORE")
        {
            scope.Issues.Add("BEFORE trigger became an AFTER trigger: changes to NEW are written back with an UPDATE by primary key, and errors still roll the statement back");
        }

        w.Append($"CREATE OR ALTER TRIGGER {ctx.QualifiedTarget(ctx.Names.Schema(code.Name.Schema), triggerName)} ON {qualified}\n");
        w.Append($"{timing} {string.Join(", ", operations)}\n");
        w.Append("AS\nBEGIN\n");
        w.Append("    SET NOCOUNT ON;\n");
        // A statement-level SQL Server trigger also fires when no row was touched; this line
        // returns at once in that case.
        w.Append("    IF NOT EXISTS (SELECT 1 FROM inserted) AND NOT EXISTS (SELECT 1 FROM deleted) RETURN;\n");
        // The operation comes from which pseudo-tables have rows: both means UPDATE, only inserted
        // means INSERT, otherwise DELETE.
        w.Append("    DECLARE @tg_op nvarchar(6) = CASE WHEN EXISTS (SELECT 1 FROM inserted) AND EXISTS (SELECT 1 FROM deleted) THEN N'UPDATE' "
            + "WHEN EXISTS (SELECT 1 FROM inserted) THEN N'INSERT' ELSE N'DELETE' END;\n");
        if (columns.Count > 0)
        {
            // UPDATE OF a, b becomes a test that returns unless UPDATE() is true for at least one
            // of the listed columns, written with their mapped, quoted names.
            w.Append($"    IF @tg_op = N'UPDATE' AND NOT ({string.Join(" OR ", columns.Select(c => "UPDATE(" + Q(ctx.Names.Name(c)) + ")"))}) RETURN;\n");
        }

        // Statement-level path. A REFERENCING NEW TABLE AS x / OLD TABLE AS y clause in rest maps
        // x to inserted and y to deleted; Table() and Name() then replace those aliases.
        if (!row)
        {
            scope.Kind = "trigger_statement";
            foreach (System.Text.RegularExpressions.Match t in System.Text.RegularExpressions.Regex.Matches(m.Groups["rest"].Value, @"(?<which>NEW|OLD)\s+TABLE\s+AS\s+(?<alias>\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                scope.TransitionTables[t.Groups["alias"].Value.Trim('"')] = t.Groups["which"].Value.Equals("NEW", System.StringComparison.OrdinalIgnoreCase)
                    ? "inserted" : "deleted";
            }

            var statementWriter = new Writer();
            // The whole function block is translated straight into the trigger body; a RETURN
            // becomes RETURN; because Kind is trigger_statement.
            Statement(body, statementWriter);
            w.Append(Declarations()).Append(statementWriter.Render(scope.UsesRowCount)).Append("END;\n");
            return w.ToString();
        }

        // Without the table's columns there is nothing to declare NEW and OLD from, so the trigger
        // and its function are both written out commented.
        if (table == null)
        {
            // The table's columns are needed to read NEW and OLD; a view carries no column list.
            scope.Issues.Add("row trigger on a table whose columns are unknown (a view?): not translated");
            return Review.CommentedOut(code.Definition + "\n\n" + fn.Definition, Review.Comment("trigger not translated"));
        }

        scope.Kind = "trigger_row";

        // NEW and OLD become variables declared once, filled per row. A BEFORE trigger's changes
        // to NEW are written back by primary key, since an AFTER SQL Server trigger cannot modify
        // the row being written.
        var newFields = new Dictionary<string, (string Name, string Type)>(System.StringComparer.OrdinalIgnoreCase);
        var oldFields = new Dictionary<string, (string Name, string Type)>(System.StringComparer.OrdinalIgnoreCase);
        var declarations = new List<string>();
        foreach (var c in table.Columns)
        {
            var type = TypeMapper.PgToTSql(c.Type, ctx).Type;
            newFields[c.Name] = ("@new_" + SafeVar(ctx.Names.Name(c.Name)), type);
            oldFields[c.Name] = ("@old_" + SafeVar(ctx.Names.Name(c.Name)), type);
            declarations.Add($"DECLARE @new_{SafeVar(ctx.Names.Name(c.Name))} {type}, @old_{SafeVar(ctx.Names.Name(c.Name))} {type};");
        }

        scope.Records["new"] = newFields;
        scope.Records["old"] = oldFields;

        // An empty key list means no primary key: UPDATE rows cannot be paired and NEW writes
        // cannot go back.
        var keys = table.PrimaryKey?.Columns ?? System.Array.Empty<string>();

        var selectNew = string.Join(", ", table.Columns.Select(c => "i." + Q(ctx.Names.Name(c.Name))));
        var selectOld = string.Join(", ", table.Columns.Select(c => "d." + Q(ctx.Names.Name(c.Name))));

        string rowQuery;
        // The select list always lists every new column and then every old column, in the same
        // order as fetchInto. Single-operation triggers fill the missing side with NULLs. Mixed
        // operations FULL JOIN inserted and deleted on the primary key, so an UPDATE row carries
        // its before and after images.
        if (operations != null && operations.Count == 1 && operations[0] == "INSERT")
        {
            rowQuery = $"SELECT {selectNew}, {string.Join(", ", table.Columns.Select(_ => "NULL"))} FROM inserted AS i";
        }
        else if (operations != null && operations.Count == 1 && operations[0] == "DELETE")
        {
            rowQuery = $"SELECT {string.Join(", ", table.Columns.Select(_ => "NULL"))}, {selectOld} FROM deleted AS d";
        }
        else if (keys.Count > 0)
        {
            rowQuery = $"SELECT {selectNew}, {selectOld} FROM inserted AS i FULL JOIN deleted AS d ON {string.Join(" AND ", keys.Select(k => "i." + Q(ctx.Names.Name(k)) + " = d." + Q(ctx.Names.Name(k))))}";
        }
        else
        {
            // The inserted rows are read with a NULL old side. Deleted rows are added only when
            // inserted is empty, which is a DELETE, so an UPDATE only shows its new images.
            scope.Issues.Add("the table has no primary key, so NEW and OLD rows of an UPDATE cannot be paired; OLD is NULL");
            rowQuery = $"SELECT {selectNew}, {string.Join(", ", table.Columns.Select(_ => "NULL"))} FROM inserted AS i "
                + $"UNION ALL SELECT {string.Join(", ", table.Columns.Select(_ => "NULL"))}, {selectOld} FROM deleted AS d WHERE NOT EXISTS (SELECT 1 FROM inserted)";
        }

        // The same FETCH text is used three times: before the loop, at trek_next_row, and as the
        // CONTINUE prelude of the loop frame.
        var fetchInto = "FETCH NEXT FROM trek_rows INTO "
            + string.Join(", ", newFields.Values.Select(v => v.Name).Concat(oldFields.Values.Select(v => v.Name))) + ";";

        var bodyWriter = new Writer();
        // A LOCAL cursor is private to this trigger's batch, and FAST_FORWARD declares it
        // read-only and forward-only.
        bodyWriter.Line("DECLARE trek_rows CURSOR LOCAL FAST_FORWARD FOR " + rowQuery + ";");
        bodyWriter.Line("OPEN trek_rows;");
        bodyWriter.Line(fetchInto);
        bodyWriter.Line("WHILE @@FETCH_STATUS = 0");
        bodyWriter.Line("BEGIN");
        bodyWriter.Indent();

        // The key is captured before the body runs, so the write-back WHERE still finds the row if
        // the body assigns NEW.id. For INSERT/UPDATE the new key is used, for DELETE the old one.
        // These DECLAREs join the column declarations emitted before scope declarations.
        foreach (var k in keys)
        {
            var target = "@trek_key_" + SafeVar(ctx.Names.Name(k));
            declarations.Add($"DECLARE {target} {newFields[k].Type};");
            bodyWriter.Line($"SET {target} = COALESCE({newFields[k].Name}, {oldFields[k].Name});");
        }

        // The trigger's WHEN (...) condition is parsed as an expression. A row that does not
        // satisfy it jumps past the body and the write-back.
        if (m.Groups["cond"].Success)
        {
            bodyWriter.Line("IF NOT (" + Pred(new PgParser(m.Groups["cond"].Value).ExpressionOnly()) + ") GOTO trek_next_row;");
        }

        // The row loop acts as the innermost loop frame for the body: a top-level CONTINUE fetches
        // the next row and continues, and a top-level EXIT becomes BREAK, which leaves the cursor
        // loop.
        loops.Add(new LoopFrame(null, fetchInto, "trek_rows_end"));
        Statement(body, bodyWriter);
        loops.RemoveAt(loops.Count - 1);

        // RETURN NEW jumps here with GOTO, and the body also falls through to here, so NEW changes
        // are applied. Other RETURNs jump to trek_next_row instead.
        bodyWriter.Line("trek_apply:");
        // AssignedNew is filled while the body is translated, so this check must follow
        // Statement(body). Example: NEW.updated_at := now() in a BEFORE trigger on a table keyed
        // by id writes UPDATE t SET updated_at = @new_updated_at WHERE id = @trek_key_id, skipped
        // for a DELETE.
        if (when == "BEFORE" && scope.AssignedNew.Count > 0)
        {
            if (keys.Count == 0)
            {
                scope.Issues.Add("changes to NEW cannot be written back: the table has no primary key");
            }
            else
            {
                bodyWriter.Line("IF @tg_op <> N'DELETE'");
                bodyWriter.Line($"    UPDATE {qualified} SET "
                    + string.Join(", ", scope.AssignedNew.Select(c => Q(ctx.Names.Name(c)) + " = " + newFields[c].Name))
                    + " WHERE " + string.Join(" AND ", keys.Select(k => Q(ctx.Names.Name(k)) + " = @trek_key_" + SafeVar(ctx.Names.Name(k))))
                    + ";");
            }
        }

        // Every row ends by fetching the next one; WHILE @@FETCH_STATUS = 0 stops after the last
        // row, and the cursor is then closed and freed.
        bodyWriter.Line("trek_next_row:");
        bodyWriter.Line(fetchInto);
        bodyWriter.Outdent();
        bodyWriter.Line("END;");
        bodyWriter.Line("CLOSE trek_rows;");
        bodyWriter.Line("DEALLOCATE trek_rows;");

        // Added for every translated row-level trigger, whatever its body.
        scope.Issues.Add("row-level trigger runs row by row with a cursor over inserted/deleted; rewrite it set-based if statements touch many rows");

        // The column and key declarations come first, then the scope's hoisted declarations, then
        // the rendered cursor loop.
        w.Append(string.Concat(declarations.Select(d => "    " + d + "\n")));
        w.Append(Declarations());
        w.Append(bodyWriter.Render(scope.UsesRowCount));
        w.Append("END;\n");
        return w.ToString();
    }

    private string Declarations()
    {
        var lines = new List<string>(scope.Declarations);
        if (scope.UsesRowCount)
        {
            lines.Insert(0, "DECLARE @trek_rowcount bigint = 0;");
        }

        return string.Concat(lines.Distinct().Select(d => "    " + d + "\n"));
    }

    private string ReturnColumns(RoutineHeader header, PortableCode code)
    {
        if (header.ReturnsTable.Count > 0)
        {
            return string.Join(", ", header.ReturnsTable.Select(c => Q(ctx.Names.Name(c.Name)) + " " + TypeMapper.PgToTSql(c.Type, ctx).Type));
        }

        if (header.Returns is { } ret)
        {
            // RETURNS SETOF table: the columns are the table's.
            var t = FindTable(ret);
            if (t != null)
            {
                return string.Join(", ", t.Columns.Select(c => Q(ctx.Names.Name(c.Name)) + " " + TypeMapper.PgToTSql(c.Type, ctx).Type));
            }
        }

        if (header.Returns == "record")
        {
            scope.Issues.Add("SETOF record: the result columns are unknown; declare them");
            return "[value] sql_variant";
        }

        return Q(ctx.Names.Name(code.Name.Name)) + " " + TypeMapper.PgToTSql(header.Returns ?? "text", ctx).Type;
    }

    /// <summary>
    /// Splits on dots and strips double quotes. The schema is the second-to-last part, or the
    /// schema model's default when there is none, and both parts are compared case-insensitively.
    /// "public.orders" looks up public/orders; "orders" looks up the default schema. Returns null
    /// when no table matches.
    /// </summary>
    private PortableTable FindTable(string qualified)
    {
        var parts = qualified.Split('.').Select(p => p.Trim('"')).ToList();
        var schema = parts.Count > 1 ? parts[^2] : ctx.Schema.DefaultSchema;
        return ctx.Schema.Tables.FirstOrDefault(t => t.Name.Schema.Equals(schema, System.StringComparison.OrdinalIgnoreCase)
            && t.Name.Name.Equals(parts[^1], System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Joins the name parts with dots and reuses the string lookup.
    /// </summary>
    private PortableTable FindTable(PgName name) => FindTable(string.Join('.', name.Parts));

    // --- statement-level: PL/pgSQL statements ---------------------------------------------

    // A statement anywhere (including inside a nested block) that INSERTs/UPDATEs/DELETEs/TRUNCATEs
    // data makes the enclosing function impossible to keep as a scalar function.
    private static bool Writes(IEnumerable<PgStatement> statements) => statements.Any(s => s switch
    {
        PgInsert or PgUpdate or PgDelete or PgExecute or PgCallStatement => true,
        PgRaise r => r.Level == "exception",
        PgBlock b => Writes(b.Body) || b.Handlers.Any(h => Writes(h.Body)),
        PgIf i => i.Branches.Any(b => Writes(b.Body)) || i.Else != null && Writes(i.Else),
        PgLoop l => Writes(l.Body),
        PgWhile w => Writes(w.Body),
        PgForRange r => Writes(r.Body),
        PgForQuery q => Writes(q.Body),
        PgSelectStatement sel => sel.Query?.With.Any(c => c.Body is not PgSelectStatement) == true,
        _ => false,
    });

    /// <summary>
    /// Translates each statement in source order into the same Writer.
    /// </summary>
    private void Statements(IEnumerable<PgStatement> statements, Writer w)
    {
        foreach (var s in statements)
        {
            Statement(s, w);
        }
    }

    /// <summary>
    /// Wraps statements in BEGIN/END one level deeper. Comparing Count before and after detects a
    /// body that wrote nothing, for example an IF branch containing only NULL;.
    /// </summary>
    private void Block(IEnumerable<PgStatement> statements, Writer w)
    {
        w.Line("BEGIN");
        w.Indent();
        var before = w.Count;
        Statements(statements, w);
        if (w.Count == before)
        {
            // T-SQL does not allow an empty BEGIN ... END.
            w.Line("DECLARE @trek_noop bit;");
        }

        w.Outdent();
        w.Line("END");
    }

    /// <summary>
    /// Dispatches one PL/pgSQL or SQL statement to its handler. Statements with no handler are
    /// written as a marker comment with the source and add an issue, and translation continues.
    /// </summary>
    private void Statement(PgStatement s, Writer w)
    {
        switch (s)
        {
            case PgBlock b:
                // Declarations inside any block are hoisted to routine level through
                // scope.Declarations. Only their default assignments are written here, in place,
                // so a nested block inside a loop re-initializes its variables on each pass.
                foreach (var d in b.Declarations)
                {
                    Declare(d, w);
                }

                if (b.Handlers.Count == 0)
                {
                    // A block without EXCEPTION is just its statements; the DECLARE BEGIN scoping
                    // has already been resolved by declaring the variables at function level.
                    Statements(b.Body, w);
                }
                else
                {
                    // Each handler body runs inside BEGIN CATCH; Handlers decides which one
                    // applies from ERROR_NUMBER().
                    scope.Issues.Add("EXCEPTION block became TRY/CATCH: PostgreSQL undid the block's changes when it "
                        + "caught the error, SQL Server does not; use a transaction savepoint if that matters");
                    w.Line("BEGIN TRY");
                    w.Indent();
                    Statements(b.Body, w);
                    w.Outdent();
                    w.Line("END TRY");
                    w.Line("BEGIN CATCH");
                    w.Indent();
                    Handlers(b.Handlers, w);
                    w.Outdent();
                    w.Line("END CATCH;");
                }

                break;

            case PgAssign a:
                Assign(a, w);
                break;

            case PgSelectStatement select:
                SelectStatement(select, w);
                break;

            case PgInsert i:
                Insert(i, w);
                break;

            case PgUpdate u:
                Update(u, w);
                break;

            case PgDelete d:
                Delete(d, w);
                break;

            case PgIf i:
                // The first branch is IF and later ones are ELSE IF. Every body goes through
                // Block, so even an empty branch still forms a valid BEGIN/END.
                for (var n = 0; n < i.Branches.Count; n++)
                {
                    w.Line((n == 0 ? "IF" : "ELSE IF") + " " + Pred(i.Branches[n].Condition));
                    Block(i.Branches[n].Body, w);
                }

                if (i.Else != null)
                {
                    w.Line("ELSE");
                    Block(i.Else, w);
                }

                break;

            case PgLoop l:
                // A bare LOOP runs until EXIT: WHILE 1 = 1 with no CONTINUE prelude.
                Loop(l.Label, null, "1 = 1", l.Body, w);
                break;

            case PgWhile wh:
                Loop(wh.Label, null, Pred(wh.Condition), wh.Body, w);
                break;

            case PgForRange f:
            {
                // The loop variable is declared int if it was not declared. Example: FOR i IN
                // 1..10 BY 2 writes SET @i = 1; WHILE @i <= 10 ... SET @i = @i + 2;. REVERSE uses
                // >= and subtraction. The increment is both the CONTINUE prelude and the last line
                // of the body.
                var loopVar = LoopVariable(f.Variable, "int");
                var step = f.Step == null ? "1" : Value(f.Step);
                w.Line($"SET {loopVar} = {Value(f.From)};");
                var incr = $"SET {loopVar} = {loopVar} {(f.Reverse ? "-" : "+")} {step};";
                Loop(f.Label, incr, $"{loopVar} {(f.Reverse ? ">=" : "<=")} {Value(f.To)}", f.Body, w, incr);
                break;
            }

            case PgForQuery f:
                ForQuery(f, w);
                break;

            case PgExit e:
                Exit(e, w);
                break;

            case PgReturn r:
                Return(r, w);
                break;

            case PgReturnQuery rq:
                // Inside a multi-statement table function the rows are appended to @result.
                // Anywhere else, including a table function turned into a procedure, the query is
                // emitted as a result set.
                if (resultVariable != null && scope.Kind == "tvf")
                {
                    w.Line("INSERT INTO @result " + Query(rq.Query, QueryContext.Statement) + ";");
                }
                else
                {
                    w.Line(Query(rq.Query, QueryContext.Statement) + ";");
                    scope.Issues.Add("RETURN QUERY became a result set returned by the procedure");
                }

                break;

            case PgReturnNext rnext:
                // Only a value that is not a bare record variable can be inserted as one row of
                // @result; RETURN NEXT of a record, or with no value, gets a marker and an issue.
                if (rnext.Value != null && scope.Kind == "tvf"
                    && !(rnext.Value is PgName { Parts.Count: 1 } nm && scope.Records.ContainsKey(nm.Last)))
                {
                    w.Line("INSERT INTO @result VALUES (" + Value(rnext.Value) + ");");
                }
                else
                {
                    w.Line(Review.Comment("RETURN NEXT not translated: insert the row into @result", rnext.Source));
                    scope.Issues.Add("RETURN NEXT is not translated");
                }

                break;

            case PgRaise r:
                Raise(r, w);
                break;

            case PgPerform p:
                Perform(p, w);
                break;

            case PgExecute ex:
                // The SQL text expression is passed unchanged to sp_executesql, so the dynamic
                // statement itself is still PostgreSQL; any INTO or USING lists are mentioned in
                // the note.
                w.Line("EXEC sp_executesql " + Value(ex.Sql) + ";"
                    + Note("dynamic SQL: the statement text is still PostgreSQL" + (ex.Into.Count > 0 || ex.Using.Count > 0 ? ", and INTO / USING are not passed" : string.Empty)));
                break;

            case PgGetDiagnostics g:
                // ROW_COUNT reads @trek_rowcount and sets UsesRowCount, so each row-count marker
                // line written by DML renders as a capture of @@ROWCOUNT. Every other diagnostic
                // item gets a marker and an issue.
                foreach (var (target, item) in g.Items)
                {
                    if (item.Equals("row_count", System.StringComparison.OrdinalIgnoreCase))
                    {
                        scope.UsesRowCount = true;
                        w.Line($"SET {Value(target)} = @trek_rowcount;");
                    }
                    else
                    {
                        w.Line(Review.Comment($"GET DIAGNOSTICS {item} not translated"));
                        scope.Issues.Add($"GET DIAGNOSTICS {item} is not translated");
                    }
                }
                break;

            case PgCallStatement c:
                w.Line(Exec(c.Call));
                break;

            // NULL; writes nothing; an enclosing Block fills an empty body itself.
            case PgNull:
                break;

            // A statement the parser kept unparsed, with the parser's reason; the reason goes into
            // both the marker and the issue.
            case PgRaw raw:
                w.Line(Review.Comment("not translated (" + raw.Why + ")", s.Source));
                scope.Issues.Add("not translated (" + raw.Why + "): " + Collapse(s.Source));
                break;

            default:
                w.Line(Review.Comment("not translated", s.Source));
                scope.Issues.Add("not translated: " + Collapse(s.Source));
                break;
        }
    }

    // A lone OTHERS handler needs no ERROR_NUMBER() test: its body is the whole CATCH.
    private void Handlers(IReadOnlyList<PgHandler> handlers, Writer w)
    {
        // This pattern needs exactly one handler whose conditions are exactly ["others"] (lower
        // case, compared exactly). The loop below matches "others" case-insensitively.
        if (handlers is [{ Conditions: ["others"] } single])
        {
            Statements(single.Body, w);
            return;
        }

        var first = true;
        foreach (var h in handlers)
        {
            // An OTHERS handler becomes the final ELSE of the chain, and handlers listed after it
            // are not written.
            if (h.Conditions.Contains("others", System.StringComparer.OrdinalIgnoreCase))
            {
                w.Line("ELSE");
                Block(h.Body, w);
                return;
            }

            // Each condition is mapped to its SQL Server error numbers. Conditions without a
            // mapping are reported, and only known numbers go into the IN list; if none are known
            // the list is (0). Example: unique_violation gives IN (2601, 2627).
            var numbers = h.Conditions.Select(ErrorNumbers).ToList();
            if (numbers.Any(n => n == null))
            {
                scope.Issues.Add("exception condition " + string.Join(" OR ", h.Conditions) + " has no SQL Server error number; check the CATCH");
            }

            w.Line($"{(first ? "IF" : "ELSE IF")} ERROR_NUMBER() IN ({string.Join(", ", numbers.Where(n => n != null))}" + (numbers.All(n => n == null) ? "0" : string.Empty) + ")");
            Block(h.Body, w);
            first = false;
        }

        // Without an OTHERS handler, an error that matches no listed number is rethrown unchanged.
        w.Line("ELSE");
        w.Line("    THROW;");
    }

    // SQL Server error numbers for the PostgreSQL exception conditions that have one.
    internal static string ErrorNumbers(string condition) => condition.ToLowerInvariant() switch
    {
        "unique_violation" => "2601, 2627",
        "foreign_key_violation" or "check_violation" => "547",
        "not_null_violation" => "515",
        "division_by_zero" => "8134",
        "deadlock_detected" => "1205",
        "lock_not_available" => "1222",
        _ => null,
    };

    /// <summary>
    /// Registers a PL/pgSQL declaration in the scope. The DECLARE goes to scope.Declarations for
    /// hoisting, while a default is written as a SET at the declaration's place in the body.
    /// Special forms (ALIAS FOR, record, %rowtype, %type) are handled first, and any other special
    /// form gets a marker and an issue.
    /// </summary>
    private void Declare(PgDeclaration d, Writer w)
    {
        var name = "@" + SafeVar(ctx.Names.Name(d.Name));
        string type;

        switch (d.Special)
        {
            case { } special when special.StartsWith("alias ", System.StringComparison.Ordinal):
            {
                var target = special[6..];
                // x ALIAS FOR $2 makes x resolve to the second positional parameter, such as @p2,
                // typed as sql_variant. Other alias targets, or a position beyond the parameter
                // count, register nothing.
                if (target.StartsWith('$') && int.TryParse(target[1..], out var n) && n <= scope.Positional.Count)
                {
                    scope.Variables[d.Name] = (scope.Positional[n - 1], "sql_variant");
                }

                return;
            }
            // A record starts with no fields. SELECT INTO, FOR loops and first references in Name
            // add one variable per field as they appear.
            case "record":
                scope.Records[d.Name] = new Dictionary<string, (string, string)>(System.StringComparer.OrdinalIgnoreCase);
                return;
            case { } special when special.EndsWith("%rowtype", System.StringComparison.Ordinal):
            {
                // special[..^8] drops "%rowtype". A declaration r orders%rowtype over columns id
                // and total declares @r_id and @r_total with the columns' mapped types.
                var t = FindTable(special[..^8]);
                if (t != null)
                {
                    var fields = new Dictionary<string, (string, string)>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var c in t.Columns)
                    {
                        var varName = "@" + SafeVar(d.Name) + "_" + SafeVar(c.Name);
                        var columnType = TypeMapper.PgToTSql(c.Type, ctx).Type;
                        fields[c.Name] = (varName, columnType);
                        scope.Declarations.Add($"DECLARE {varName} {columnType};");
                    }

                    scope.Records[d.Name] = fields;
                    return;
                }

                scope.Issues.Add($"declaration of {d.Name} is not translated ({special})");
                w.Line(Review.Comment($"declaration of {d.Name} not translated ({special})"));
                return;
            }
            case { } special when special.EndsWith("%type", System.StringComparison.Ordinal):
            {
                // special[..^5] drops "%type". v orders.total%type takes the mapped type of that
                // column; v w%type takes the type of an already registered variable w; anything
                // else becomes sql_variant.
                var source = special[..^5];
                var dot = source.LastIndexOf('.');
                string t;
                if (dot > 0 && FindTable(source[..dot]) is { } table
                    && table.Columns.FirstOrDefault(c => c.Name.Equals(source[(dot + 1)..], System.StringComparison.OrdinalIgnoreCase)) is { } col)
                {
                    t = TypeMapper.PgToTSql(col.Type, ctx).Type;
                }
                else
                {
                    t = scope.Variables.TryGetValue(source, out var outer) ? outer.Type : "sql_variant";
                }

                scope.Variables[d.Name] = (name, t);
                scope.Declarations.Add($"DECLARE {name} {t};");
                if (d.Default != null)
                {
                    w.Line($"SET {name} = {Value(d.Default)};");
                }

                return;
            }
            case { } special:
                scope.Issues.Add($"declaration of {d.Name} is not translated ({special})");
                w.Line(Review.Comment($"declaration of {d.Name} not translated ({special})"));
                return;
        }

        // A plain declaration without a type is mapped as text.
        type = TypeMapper.PgToTSql(d.Type ?? "text", ctx).Type;
        scope.Variables[d.Name] = (name, type);
        scope.Declarations.Add($"DECLARE {name} {type};");
        if (d.Default != null)
        {
            w.Line($"SET {name} = {Value(d.Default)};");
        }
    }

    // FOR loop variables that were not declared.
    private string LoopVariable(string name, string type)
    {
        if (!scope.Variables.TryGetValue(name, out var info))
        {
            info = ("@" + SafeVar(ctx.Names.Name(name)), type);
            scope.Variables[name] = info;
            scope.Declarations.Add($"DECLARE {info.Name} {type};");
        }

        return info.Name;
    }

    // A CONTINUE runs the loop's prelude (the increment or the next FETCH) before CONTINUE; an
    // EXIT of an outer loop jumps to a label placed after that loop.
    private void Loop(string label, string continuePrelude, string condition, IReadOnlyList<PgStatement> body, Writer w, string atEnd = null)
    {
        // The inner label carries no pg name: it can never collide with a SQL Server label.
        var inner = $"trek_exit_{++scope.Counter}";
        // The frame is pushed before the body is translated so EXIT and CONTINUE inside it can
        // find it, and popped after END. Counter makes the exit label unique within the object,
        // for example trek_exit_3.
        loops.Add(new LoopFrame(label, continuePrelude, inner));

        w.Line("WHILE " + condition);
        w.Line("BEGIN");
        w.Indent();
        Statements(body, w);
        // The FOR increment or the cursor FETCH is added as the last body statement, after any
        // CONTINUE preludes already written.
        if (atEnd != null)
        {
            w.Line(atEnd);
        }

        w.Outdent();
        w.Line("END;");
        loops.RemoveAt(loops.Count - 1);

        // Only loops that an EXIT actually jumps out of need the label.
        if (usedExitLabels.Remove(inner))
        {
            w.Line(inner + ":");
        }
    }

    /// <summary>
    /// Resolves EXIT or CONTINUE against the loop stack. The target is the innermost loop, or the
    /// innermost one with a matching label (case-insensitive); an unknown label falls back to the
    /// innermost.
    /// </summary>
    private void Exit(PgExit e, Writer w)
    {
        if (loops.Count == 0)
        {
            w.Line(Review.Comment("EXIT outside a loop not translated", e.Source));
            scope.Issues.Add("EXIT outside a loop is not translated");
            return;
        }

        var target = e.Label == null ? loops.Count - 1 : loops.FindLastIndex(l => string.Equals(l.Label, e.Label, System.StringComparison.OrdinalIgnoreCase));
        if (target < 0)
        {
            target = loops.Count - 1;
        }

        var frame = loops[target];
        string action;
        // CONTINUE writes the target frame's prelude before CONTINUE, so a FOR range steps and a
        // cursor loop fetches. T-SQL CONTINUE only restarts the innermost loop, hence the issue
        // for an outer target.
        if (e.Continue)
        {
            if (target != loops.Count - 1)
            {
                scope.Issues.Add("CONTINUE of an outer loop is not translated");
            }

            action = (frame.ContinuePrelude == null ? string.Empty : frame.ContinuePrelude + " ") + "CONTINUE;";
        }
        else if (target == loops.Count - 1)
        {
            action = "BREAK;";
        }
        else
        {
            // Example: EXIT outer inside an inner loop of <<outer>> becomes GOTO to the outer
            // loop's trek_exit_N label. Recording it makes Loop write "trek_exit_N:" right after
            // the outer loop's END.
            usedExitLabels.Add(frame.ExitLabel);
            action = "GOTO " + frame.ExitLabel + ";";
        }

        // EXIT WHEN cond becomes IF cond BEGIN action END, with cond rendered as a condition.
        if (e.When != null)
        {
            w.Line("IF " + Pred(e.When));
            w.Line("BEGIN");
            w.Line("    " + action);
            w.Line("END");
        }
        else
        {
            w.Line(action);
        }
    }

    /// <summary>
    /// RETURN is translated differently for each object kind set in scope.Kind.
    /// </summary>
    private void Return(PgReturn r, Writer w)
    {
        switch (scope.Kind)
        {
            case "scalar":
                // In a scalar function a bare RETURN returns NULL.
                w.Line("RETURN " + (r.Value != null ? Value(r.Value) : "NULL") + ";");
                break;

            case "trigger_row":
                // RETURN NEW writes NEW back; anything else moves on to the next row.
                var which = (r.Value as PgName)?.Parts is { Count: 1 } ? ((PgName)r.Value).Last.ToLowerInvariant() : r.Value is PgLiteral { Kind: LiteralKind.Null } ? "null" : "other";
                // tg_when holds "N'BEFORE'" for a BEFORE trigger, as set in Trigger.
                if (which == "null" && scope.TriggerValues.TryGetValue("tg_when", out var when) && when == "N'BEFORE'")
                {
                    scope.Issues.Add("a BEFORE trigger that returns NULL skips the row in PostgreSQL; SQL Server has already written it: delete it or raise an error instead");
                }

                // RETURN NEW jumps to trek_apply so the write-back runs; RETURN OLD, RETURN NULL
                // and others skip straight to the next row.
                w.Line(which == "new" ? "GOTO trek_apply;" : "GOTO trek_next_row;");
                break;

            case "trigger_statement":
                w.Line("RETURN;");
                break;

            // In a procedure that carries @result, the returned value is stored in that OUTPUT
            // parameter before RETURN; table functions, views and plain procedures just RETURN.
            default:
                if (r.Value != null && resultVariable == "@result" && scope.Kind == "procedure")
                {
                    w.Line($"SET @result = {Value(r.Value)};");
                }

                w.Line("RETURN;");
                break;
        }
    }

    /// <summary>
    /// Builds a message from USING MESSAGE or the format string. Non-exception levels become PRINT.
    /// Exceptions become THROW 50000 with state 1, or a bare THROW for a re-raise.
    /// </summary>
    private void Raise(PgRaise r, Writer w)
    {
        string message = null;
        if (r.Using.TryGetValue("message", out var msg))
        {
            message = Value(msg);
        }
        else if (r.Format is PgLiteral { Kind: LiteralKind.String } fmt)
        {
            // RAISE format markers are only %; %% is a literal percent sign.
            var marked = fmt.Value.Replace("%%", "\u0002", System.StringComparison.Ordinal).Replace("%", "%s", System.StringComparison.Ordinal).Replace("\u0002", "%%", System.StringComparison.Ordinal);
            message = r.Args.Count == 0
                ? ctx.Literal(fmt.Value.Replace("%%", "%", System.StringComparison.Ordinal))
                : $"FORMATMESSAGE({string.Join(", ", new[] { ctx.Literal(marked) }.Concat(r.Args.Select(a => "CAST(" + Value(a) + " AS nvarchar(4000))")))})";
        }

        // NOTICE, WARNING, INFO and similar levels print in procedures and triggers, and are
        // dropped without an issue in functions.
        if (r.Level != "exception")
        {
            if (scope.Kind is "scalar" or "tvf")
            {
                // PRINT is not allowed in a function.
                return;
            }

            w.Line("PRINT " + (message ?? "N''") + ";");
            return;
        }

        if (scope.Kind is "scalar" or "tvf")
        {
            // THROW and RAISERROR are not allowed in a SQL Server function.
            w.Line(Review.Comment("a SQL Server function cannot raise errors", r.Source));
            scope.Issues.Add("RAISE EXCEPTION inside a function: SQL Server functions cannot raise errors; validate in the caller or make it a procedure");
            return;
        }

        // A bare RAISE; with nothing attached re-raises the current error, which THROW; does
        // inside CATCH.
        if (message == null && r.Format == null && r.Using.Count == 0)
        {
            w.Line("THROW;");
            return;
        }

        // Without a message, the errcode (if any) is appended to the text "error".
        message ??= r.Using.TryGetValue("errcode", out var code) ? "N'error ' + " + Value(code) : "N'error'";
        if (r.Using.ContainsKey("detail") || r.Using.ContainsKey("hint"))
        {
            scope.Issues.Add("RAISE ... USING DETAIL/HINT dropped");
        }

        // THROW takes only a literal or a variable as its message. A message that is one N'...'
        // literal without concatenation is used directly; FORMATMESSAGE calls and concatenations
        // go through @trek_message.
        if (message.StartsWith("N'", System.StringComparison.Ordinal) && message.EndsWith('\'') && !message.Contains("' +", System.StringComparison.Ordinal))
        {
            w.Line($"THROW 50000, {message}, 1;");
            return;
        }

        scope.Declarations.Add("DECLARE @trek_message nvarchar(2048);");
        w.Line($"SET @trek_message = {message};");
        w.Line("THROW 50000, @trek_message, 1;");
    }

    /// <summary>
    /// Translates PERFORM in three ways. A call to a user or schema-qualified routine becomes EXEC
    /// or a discarded assignment. A known side-effecting built-in is flagged. Any other query
    /// becomes an EXISTS test that sets the row count for FOUND.
    /// </summary>
    private void Perform(PgPerform p, Writer w)
    {
        // PERFORM of a user routine (or a schema-qualified one) with no FROM is an EXEC or a
        // discarded function call, not a SELECT.
        if (p.Query.Body is PgSelectCore
            {
                From.Count: 0,
                Targets: [{ Expr: PgCall call }],
            } && (call.Function.Parts.Count > 1 || UserFunctions.Contains(call.Function.Last) || UserProcedures.Contains(call.Function.Last)))
        {
            // A procedure is called with EXEC. A function's result is assigned to the shared
            // @trek_ignore variable, since T-SQL cannot call a function as a statement.
            if (UserProcedures.Contains(call.Function.Last))
            {
                w.Line(Exec(call));
            }
            else
            {
                scope.Declarations.Add("DECLARE @trek_ignore sql_variant;");
                w.Line($"SET @trek_ignore = {Call(call)};");
            }

            return;
        }

        // Side-effecting built-ins (pg_sleep, pg_notify, set_config, advisory locks) have no
        // SQL Server form: the expression is kept, flagged.
        if (p.Query.Body is PgSelectCore { From.Count: 0, Targets: [{ Expr: PgCall c }] }
            && c.Function is { } pgName
            && pgName.Last is "pg_sleep" or "pg_notify" or "set_config" or "pg_advisory_lock" or "pg_advisory_xact_lock")
        {
            w.Line(Review.Comment(pgName.Last + "() not translated", p.Source));
            scope.Issues.Add(pgName.Last + "() is not translated");
            return;
        }

        // PERFORM sets FOUND; an EXISTS test gives the row count it needs without returning rows.
        scope.UsesRowCount = true;
        w.Line("SET @trek_rowcount = CASE WHEN EXISTS (" + Query(p.Query, QueryContext.Subquery) + ") THEN 1 ELSE 0 END;");
    }

    private string Exec(PgCall call)
    {
        var schema = call.Function.Parts.Count > 1 ? call.Function.Parts[^2] : ctx.Schema.DefaultSchema;
        var args = call.Args.Select((a, i) =>
        {
            var name = i < call.ArgNames.Count ? call.ArgNames[i] : null;
            var v = Value(a);
            // EXEC accepts only constants and variables as arguments, so a computed argument such
            // as a + 1 is still written but reported.
            if (a is not PgLiteral and not PgName and not PgParam)
            {
                scope.Issues.Add("EXEC arguments must be constants or variables: compute " + Collapse(v) + " into a variable first");
            }

            return name == null ? v : "@" + SafeVar(ctx.Names.Name(name)) + " = " + v;
        });
        return $"EXEC {Q(ctx.Names.Schema(schema))}.{Q(ctx.Names.Name(call.Function.Last))}{(call.Args.Count == 0 ? string.Empty : " " + string.Join(", ", args))};";
    }

    /// <summary>
    /// Translates := assignments into SET. A one-part target goes through Name, so it resolves to a
    /// declared variable or parameter.
    /// </summary>
    private void Assign(PgAssign a, Writer w)
    {
        if (a.Target is PgName { Parts.Count: 1 } single)
        {
            w.Line($"SET {Name(single)} = {Value(a.Value)};");
            return;
        }

        // A record field (NEW.x, OLD.x, or a declared record's field) is a variable; assigning a
        // NEW field also marks it for the write-back UPDATE of a BEFORE trigger.
        if (a.Target is PgName { Parts.Count: 2 } field && scope.Records.TryGetValue(field.Parts[0], out _))
        {
            if (field.Parts[0].Equals("new", System.StringComparison.OrdinalIgnoreCase))
            {
                // Recorded names drive the write-back UPDATE at trek_apply in a BEFORE row
                // trigger.
                scope.AssignedNew.Add(field.Parts[1]);
            }

            w.Line($"SET {Name(field)} = {Value(a.Value)};");
            return;
        }

        // Targets such as array elements or three-part names are not translated.
        w.Line(Review.Comment("assignment not translated", a.Source));
        scope.Issues.Add("assignment not translated: " + Collapse(a.Source));
    }

    // INTO targets: a record pseudo-variable expands to its declared fields.
    private List<string> IntoVariables(IReadOnlyList<PgExpr> into, IReadOnlyList<PgTarget> targets, IReadOnlyList<PgFrom> from)
    {
        // When INTO names a single record, each select target becomes a field named by its alias,
        // else the last part of its name, else colN. A new field is declared with the column's
        // type from the FROM tables when one is found, otherwise as sql_variant. Example: SELECT
        // id, total * 2 AS t INTO r FROM orders gives @r_id (typed from orders.id) and @r_t
        // (sql_variant).
        if (into is [PgName { Parts.Count: 1 } record] && scope.Records.TryGetValue(record.Last, out var fields))
        {
            var names = new List<string>();
            foreach (var t in targets)
            {
                var field = t.Alias ?? (t.Expr as PgName)?.Last ?? $"col{names.Count + 1}";
                if (!fields.TryGetValue(field, out var info))
                {
                    info = ("@" + SafeVar(record.Last) + "_" + SafeVar(field), ColumnType(t.Expr, from) ?? "sql_variant");
                    fields[field] = info;
                    scope.Declarations.Add($"DECLARE {info.Name} {info.Type};");
                }

                names.Add(info.Name);
            }

            return names;
        }

        // Any other INTO list is rendered as ordinary variable names, matched to select targets by
        // position.
        return into.Select(Value).ToList();
    }

    /// <summary>
    /// Looks up only plain names. The first table in FROM order (join sides included) that has a
    /// column with the name's last part decides the type; any qualifier is ignored. Returns null
    /// otherwise.
    /// </summary>
    private string ColumnType(PgExpr e, IReadOnlyList<PgFrom> from)
    {
        if (e is not PgName n)
        {
            return null;
        }

        foreach (var t in Tables(from))
        {
            if (FindTable(t) is { } table && table.Columns.FirstOrDefault(c => c.Name.Equals(n.Last, System.StringComparison.OrdinalIgnoreCase)) is { } col)
            {
                return TypeMapper.PgToTSql(col.Type, ctx).Type;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields table references in FROM order and recurses into both sides of joins; subqueries,
    /// VALUES and function sources yield nothing.
    /// </summary>
    private static IEnumerable<PgName> Tables(IEnumerable<PgFrom> from)
    {
        foreach (var f in from)
        {
            switch (f)
            {
                case PgTableRef r:
                    yield return r.Name;
                    break;
                case PgJoin { Left: var left, Right: var right }:
                    foreach (var t in Tables(new[] { left, right }))
                    {
                        yield return t;
                    }

                    break;
            }
        }
    }

    private void SelectStatement(PgSelectStatement sel, Writer w)
    {
        if (sel.Query.Body is PgSelectCore { Into.Count: > 0 } core)
        {
            if (core.IntoStrict)
            {
                scope.Issues.Add("SELECT ... INTO STRICT: SQL Server does not raise an error when no row or several rows match");
            }

            var vars = IntoVariables(core.Into, core.Targets, core.From);
            // The with-expressions copy the query and its core with an empty Into, leaving the
            // parsed tree unchanged.
            w.Line(Query(sel.Query with { Body = core with { Into = System.Array.Empty<PgExpr>() } }, QueryContext.Statement, vars) + ";");
            w.Line(RowCountMarker);
            return;
        }

        // In a multi-statement table function a plain SELECT produces rows of the result, so it is
        // inserted into @result.
        if (scope.Kind == "tvf")
        {
            w.Line("INSERT INTO @result " + Query(sel.Query, QueryContext.Statement) + ";");
            return;
        }

        w.Line(Query(sel.Query, QueryContext.Statement) + ";");
        w.Line(RowCountMarker);
    }

    /// <summary>
    /// Renders just the WITH prefix for an INSERT, UPDATE or DELETE. It translates a query whose
    /// body is an empty select core, which Select renders as "SELECT NULL AS trek_empty", and cuts
    /// the text at that point. The result is "WITH ... " with a trailing space, or an empty string
    /// when there are no CTEs.
    /// </summary>
    private string With(IReadOnlyList<PgCte> with)
    {
        if (with.Count == 0)
        {
            return string.Empty;
        }

        var body = Query(new PgQuery(with, false, new PgSelectCore(false, null, System.Array.Empty<PgTarget>(), System.Array.Empty<PgFrom>(), null, System.Array.Empty<PgExpr>(), null), System.Array.Empty<PgOrder>(), null, null), QueryContext.Statement);
        return body.Split(" SELECT NULL AS trek_empty", 2)[0] + " ";
    }

    // --- DML with RETURNING -----------------------------------------------------------------

    // RETURNING becomes an OUTPUT clause into a table variable; an INTO list then reads from it.
    private (string Clause, string Readback) Returning(IReadOnlyList<PgTarget> returning, IReadOnlyList<PgExpr> into, string pseudo, PgName table)
    {
        // Without RETURNING there is no OUTPUT clause, and the null readback tells the DML handler
        // to write nothing after the statement.
        if (returning.Count == 0)
        {
            return (string.Empty, null);
        }

        // While this is set, bare column names in the RETURNING list render as inserted.col or
        // deleted.col, as OUTPUT requires.
        outputPrefix = pseudo;
        var outputs = returning.Select(r => r.Expr is PgStar
            ? pseudo + ".*"
            : Value(r.Expr) + (r.Alias == null ? string.Empty : " AS " + Q(ctx.Names.Name(r.Alias))))
            .ToList();
        outputPrefix = null;

        // A returned column's type comes from the target table when the expression is a name of
        // one of its columns; any other expression gets sql_variant. The sequence is evaluated
        // once at ToList below.
        var types = returning.Select(r =>
        {
            if (r.Expr is not PgName n)
            {
                return null;
            }

            var t = FindTable(table);
            var col = t?.Columns.FirstOrDefault(c => c.Name.Equals(n.Last, System.StringComparison.OrdinalIgnoreCase));
            return col == null ? null : TypeMapper.PgToTSql(col.Type, ctx).Type;
        });

        var columnTypes = types.ToList();
        // Example: RETURNING id, total INTO v_id, v_total declares @trek_out_N TABLE (c1 <type>,
        // c2 <type>). The readback is SELECT @v_id = c1, @v_total = c2 FROM @trek_out_N, matched
        // by position.
        var variable = $"@trek_out_{++scope.Counter}";
        var slotTypes = returning.Select((r, i) => columnTypes[i] ?? "sql_variant").ToList();
        scope.Declarations.Add($"DECLARE {variable} TABLE ({string.Join(", ", slotTypes.Select((t, i) => $"c{i + 1} {t}"))});");

        string readback;
        if (into.Count > 0)
        {
            readback = $"SELECT {string.Join(", ", into.Select(Value).Select((t, i) => $"{t} = c{i + 1}"))} FROM {variable};";
        }
        else
        {
            // Without INTO, the rows are returned as a result set whose columns are named by
            // alias, else the last part of the name, else columnN.
            readback = $"SELECT {string.Join(", ", returning.Select((r, i) => $"c{i + 1} AS " + Q(ctx.Names.Name(r.Alias ?? (r.Expr as PgName)?.Last ?? $"column{i + 1}"))))} FROM {variable};";
        }

        // OUTPUT ... INTO fills the table variable by position, so any trailing "AS alias" is
        // removed from each expression.
        return (" OUTPUT " + string.Join(", ", outputs.Select((c, i) => Regex.Replace(c, @"\s+AS\s+\S+$", string.Empty))) + " INTO " + variable, readback);
    }

    /// <summary>
    /// Translates INSERT. The body is DEFAULT VALUES, a VALUES list written directly when the rows
    /// have no ORDER BY or LIMIT, or a translated query. ON CONFLICT is kept only as a note beside
    /// the statement.
    /// </summary>
    private void Insert(PgInsert i, Writer w)
    {
        var table = Table(i.Table);
        var columns = i.Columns.Count == 0 ? string.Empty : " (" + string.Join(", ", i.Columns.Select(c => Q(ctx.Names.Name(c)))) + ")";
        var (clause, readback) = Returning(i.Returning, i.Into, "inserted", i.Table);

        string body;
        if (i.DefaultValues)
        {
            body = "DEFAULT VALUES";
        }
        else if (i.Rows is { Body: PgValuesBody { Rows: var rows }, OrderBy.Count: 0, Limit: null })
        {
            body = "VALUES " + string.Join(", ", rows.Select(r => "(" + string.Join(", ", r.Select(Value)) + ")"));
        }
        else
        {
            body = Query(i.Rows, QueryContext.Statement);
        }

        var onConflict = i.OnConflict == null
            ? string.Empty
            : Note(i.OnConflict + " is not translated; use MERGE or IF NOT EXISTS");

        w.Line($"{With(i.With)}INSERT INTO {table}{columns}{clause} {body};{onConflict}");
        // The marker comes right after the INSERT and before the readback SELECT, so the captured
        // @@ROWCOUNT is the INSERT's and not the readback's.
        w.Line(RowCountMarker);
        if (readback != null)
        {
            w.Line(readback);
        }
    }

    /// <summary>
    /// Translates UPDATE. With an alias or a FROM list, it uses T-SQL's UPDATE target SET ... FROM
    /// form. Example: UPDATE orders o SET x = 1 FROM c WHERE ... becomes UPDATE o SET x = 1 FROM
    /// orders AS o, c WHERE ... (quoted, mapped names).
    /// </summary>
    private void Update(PgUpdate u, Writer w)
    {
        var table = Table(u.Table);
        var alias = u.Alias == null ? null : Q(ctx.Names.Name(u.Alias));
        var sets = string.Join(", ", u.Sets.Select(s => Q(ctx.Names.Name(s.Column)) + " = " + Value(s.Value)));
        // RETURNING of an UPDATE reads the inserted pseudo-table, which holds the values after the
        // update.
        var (clause, readback) = Returning(u.Returning, u.Into, "inserted", u.Table);
        var where = u.Where == null ? string.Empty : " WHERE " + Pred(u.Where);

        if (u.From.Count > 0 || alias != null)
        {
            var source = table + (alias == null ? string.Empty : " AS " + alias)
                + string.Concat(u.From.Select(f => ", " + From(f)));
            w.Line($"{With(u.With)}UPDATE {alias ?? table} SET {sets}{clause} FROM {source}{where};");
        }
        else
        {
            w.Line($"{With(u.With)}UPDATE {table} SET {sets}{clause}{where};");
        }

        w.Line(RowCountMarker);
        if (readback != null)
        {
            w.Line(readback);
        }
    }

    /// <summary>
    /// Translates DELETE. An alias or USING list produces DELETE alias FROM table AS alias,
    /// sources; RETURNING reads the deleted pseudo-table.
    /// </summary>
    private void Delete(PgDelete d, Writer w)
    {
        var table = Table(d.Table);
        var alias = d.Alias == null ? null : Q(ctx.Names.Name(d.Alias));
        var (clause, readback) = Returning(d.Returning, d.Into, "deleted", d.Table);
        var where = d.Where == null ? string.Empty : " WHERE " + Pred(d.Where);

        if (d.Using.Count > 0 || alias != null)
        {
            var source = table + (alias == null ? string.Empty : " AS " + alias)
                + string.Concat(d.Using.Select(f => ", " + From(f)));
            w.Line($"{With(d.With)}DELETE {alias ?? table}{clause} FROM {source}{where};");
        }
        else
        {
            w.Line($"{With(d.With)}DELETE FROM {table}{clause}{where};");
        }

        w.Line(RowCountMarker);
        if (readback != null)
        {
            w.Line(readback);
        }
    }

    private const string RowCountMarker = "\u0001ROWCOUNT\u0001";

    /// <summary>
    /// Translates FOR ... IN query LOOP into a cursor named trek_cursor_N with FETCH into the loop
    /// variables. FOR ... IN EXECUTE, which has no parsed query, is flagged instead.
    /// </summary>
    private void ForQuery(PgForQuery f, Writer w)
    {
        if (f.Query == null)
        {
            w.Line(Review.Comment("FOR ... IN EXECUTE not translated", f.Source));
            scope.Issues.Add("FOR ... IN EXECUTE (dynamic SQL loop) is not translated");
            return;
        }

        var cursor = "trek_cursor_" + ++scope.Counter;

        // The loop variable is either a declared variable or a record that takes one variable per
        // column of the query.
        List<string> into;
        // An already declared scalar variable receives the single fetched column. Otherwise the
        // loop variable is a record, and each column of a plain SELECT gets its own field variable
        // through IntoVariables. A set operation or VALUES body gets one sql_variant variable.
        if (scope.Variables.TryGetValue(f.Variable, out var existing))
        {
            into = new List<string> { existing.Name };
        }
        else
        {
            if (!scope.Records.ContainsKey(f.Variable))
            {
                scope.Records[f.Variable] = new Dictionary<string, (string, string)>(System.StringComparer.OrdinalIgnoreCase);
            }

            if (f.Query.Body is PgSelectCore core)
            {
                into = IntoVariables(new PgExpr[] { new PgName(new[] { f.Variable }) }, core.Targets, core.From);
            }
            else
            {
                into = new List<string> { LoopVariable(f.Variable, "sql_variant") };
            }

            // SELECT * gives IntoVariables no column names, so each star target becomes a colN
            // field; this is reported.
            if (f.Query.Body is PgSelectCore core2 && core2.Targets.Any(t => t.Expr is PgStar))
            {
                scope.Issues.Add("FOR " + f.Variable + " IN SELECT *: list the columns so each gets a variable");
            }
        }

        // The FETCH is written before the loop, at the end of each pass, and before any CONTINUE.
        var fetch = $"FETCH NEXT FROM {cursor} INTO {string.Join(", ", into)};";
        w.Line($"DECLARE {cursor} CURSOR LOCAL FAST_FORWARD FOR {Query(f.Query, QueryContext.Statement)};");
        w.Line("OPEN " + cursor + ";");
        w.Line(fetch);
        Loop(f.Label, fetch, "@@FETCH_STATUS = 0", f.Body, w, fetch);
        // BREAK and the GOTO label that Loop writes after END both land before these two lines, so
        // the cursor is closed and freed on every way out of the loop except RETURN.
        w.Line("CLOSE " + cursor + ";");
        w.Line("DEALLOCATE " + cursor + ";");
    }

    // --- expressions ------------------------------------------------------------------------

    public string Expression(string expression, ExpressionSite site)
    {
        // A fresh Scope owned by the site. Its Kind stays "expression", so Name does not turn
        // FOUND into a row count. Issues are reported through Flush on success; a parse failure
        // yields NULL with a marker comment.
        scope = new Scope(site.Owner);
        try
        {
            var result = Value(new PgParser(expression).ExpressionOnly());
            Flush();
            return result;
        }
        catch (PgParseException ex)
        {
            ctx.Issue(site.Owner, "could not parse " + expression + ": " + ex.Message);
            return "NULL " + Review.Comment("could not translate", expression);
        }
    }

    public string Predicate(string predicate, ExpressionSite site)
    {
        // Same pattern as Expression, but the result is a condition, and the parse-failure
        // fallback is 1 = 1.
        scope = new Scope(site.Owner);
        try
        {
            var result = Pred(new PgParser(predicate).ExpressionOnly());
            Flush();
            return result;
        }
        catch (PgParseException ex)
        {
            ctx.Issue(site.Owner, "could not parse " + predicate + ": " + ex.Message);
            return "1 = 1 " + Review.Comment("could not translate", predicate);
        }
    }

    /// <summary>
    /// Reports the scope's issues once each under its owner; Code reports its own issues instead
    /// and does not call this.
    /// </summary>
    private void Flush()
    {
        foreach (var issue in scope.Issues.Distinct())
        {
            ctx.Issue(scope.Owner, issue);
        }
    }

    // An expression that cannot be represented keeps a placeholder in its place, with the source
    // beside it; the rewrite still parses, so the comment is what finds the gap in review.
    private string Unsupported(string why, string original, string placeholder = "NULL")
    {
        // The issue text is the reason plus the collapsed source. The returned text is the
        // placeholder followed by a marker comment, or only the comment when the placeholder is
        // empty, as FROM items and CTE bodies use.
        scope.Issues.Add(why + ": " + Collapse(original));
        return (placeholder.Length == 0 ? string.Empty : placeholder + " ") + Review.Comment(why, original);
    }

    // A rewrite that still runs but needs checking: the issue points at what has to be decided.
    private string Note(string message)
    {
        // The leading space lets callers append the note directly after code on the same line.
        scope.Issues.Add(message);
        return " " + Review.Comment(message);
    }

    /// <summary>
    /// Whitespace runs become single spaces. Text over 120 characters keeps its first 117 and gets
    /// "...", so a message stays at most 120 characters long.
    /// </summary>
    private static string Collapse(string text)
    {
        var one = Regex.Replace(text, @"\s+", " ").Trim();
        return one.Length <= 120 ? one : one[..117] + "...";
    }

    /// <summary>
    /// Turns a node back into PostgreSQL-like text for issue messages. Nodes not listed show their
    /// type name with "Pg" removed, so a PgRow shows as Row.
    /// </summary>
    private static string Show(PgNode node) => node switch
    {
        PgName n => string.Join('.', n.Parts),
        PgLiteral l => l.Kind == LiteralKind.String ? "'" + l.Value + "'" : l.Value,
        PgCall c => string.Join('.', c.Function.Parts) + "(" + string.Join(", ", c.Args.Select(Show)) + ")",
        PgBinary b => $"{Show(b.Left)} {b.Op} {Show(b.Right)}",
        PgCast c => Show(c.Operand) + "::" + c.Type,
        PgArray a => "ARRAY[" + string.Join(", ", a.Elements.Select(Show)) + "]",
        PgTypedLiteral t => t.Type + " '" + t.Value + "'",
        PgStatement s => s.Source,
        _ => node.GetType().Name.Replace("Pg", string.Empty, System.StringComparison.Ordinal),
    };

    // --- names ------------------------------------------------------------------------------

    private string Q(string name) => ConversionContext.TSqlQuote(name);

    // A transition table name of a statement trigger becomes inserted or deleted.
    private string Table(PgName name)
    {
        // In a statement-level trigger a one-part name that is a transition-table alias becomes
        // inserted or deleted. Otherwise only the last two parts are kept: "a.b.c" becomes quoted
        // b.c, and "c" becomes quoted c.
        if (name.Parts.Count == 1 && scope.TransitionTables.TryGetValue(name.Last, out var pseudo))
        {
            return pseudo;
        }

        return name.Parts.Count < 2
            ? Q(ctx.Names.Name(name.Last))
            : Q(ctx.Names.Schema(name.Parts[^2])) + "." + Q(ctx.Names.Name(name.Last));
    }

    /// <summary>
    /// Resolves a name to a variable, pseudo-value or quoted identifier. Order matters: a declared
    /// variable or parameter named found or tg_op wins over the special meanings checked after it.
    /// </summary>
    private string Name(PgName n)
    {
        var head = n.Parts[0];
        if (n.Parts.Count == 1)
        {
            if (scope.Variables.TryGetValue(head, out var local))
            {
                return local.Name;
            }

            // FOUND is "the last statement affected at least one row": outside an expression context
            // (where there is no natural equivalent), the statement-level rowcount drives it.
            if (head.Equals("found", System.StringComparison.OrdinalIgnoreCase) && scope.Kind != "expression")
            {
                scope.UsesRowCount = true;
                return "CASE WHEN @trek_rowcount > 0 THEN 1 ELSE 0 END";
            }

            if (scope.TriggerValues.TryGetValue(head, out var tg))
            {
                return tg;
            }

            if (head.Equals("sqlerrm", System.StringComparison.OrdinalIgnoreCase))
            {
                return "ERROR_MESSAGE()";
            }

            if (head.Equals("sqlstate", System.StringComparison.OrdinalIgnoreCase))
            {
                return "CAST(ERROR_NUMBER() AS nvarchar(10))" + Note("SQLSTATE becomes ERROR_NUMBER(), a SQL Server error number");
            }

            // Inside OUTPUT, a bare column is read from the pseudo-table, such as inserted.total.
            if (outputPrefix != null)
            {
                // Inside an OUTPUT clause a column has to be read from the pseudo-table.
                return outputPrefix + "." + Q(ctx.Names.Name(head));
            }

            return Q(ctx.Names.Name(head));
        }

        // Two-part names whose head is a record (new, old, a declared record or a FOR loop record)
        // resolve to field variables. A field seen for the first time, such as r.x before any
        // SELECT INTO r, is declared sql_variant and reported.
        if (n.Parts.Count == 2 && scope.Records.TryGetValue(head, out var fields))
        {
            var field = n.Parts[1];
            if (!fields.TryGetValue(field, out var info))
            {
                info = ("@" + SafeVar(head) + "_" + SafeVar(field), "sql_variant");
                fields[field] = info;
                scope.Declarations.Add($"DECLARE {info.Name} sql_variant;");
                scope.Issues.Add($"the type of {head}.{field} is unknown; it was declared sql_variant");
            }

            return info.Name;
        }

        // Three parts are treated as schema.table.column.
        if (n.Parts.Count == 3)
        {
            return $"{Q(ctx.Names.Schema(n.Parts[0]))}.{Q(ctx.Names.Name(n.Parts[1]))}.{Q(ctx.Names.Name(n.Parts[2]))}";
        }

        // Other multi-part names quote each part after mapping, replacing transition-table
        // aliases. In a statement trigger, new_rows.id with new_rows referencing NEW TABLE becomes
        // inserted.id (quoted column).
        return string.Join('.', n.Parts.Select(p => (scope.TransitionTables.TryGetValue(p, out var pseudo) ? pseudo : Q(ctx.Names.Name(p)))));
    }

    // A constant string argument as a plain .NET string, if it is one.
    private static string StringArg(PgExpr e) => e switch
    {
        PgLiteral { Kind: LiteralKind.String } l => l.Value,
        PgCast { Operand: PgLiteral { Kind: LiteralKind.String } l } => l.Value,
        PgCall { Function.Parts: [var p] } c when p == "(" => StringArg(c.Args[0]),
        _ => null,
    };

    /// <summary>
    /// The parser stores parentheses as a call whose function name is "("; this removes any number
    /// of such layers.
    /// </summary>
    private static PgExpr Unparen(PgExpr e) => e is PgCall { Function.Parts: [var p] } c && p == "("
        ? Unparen(c.Args[0])
        : e;

    /// <summary>
    /// Every character other than an ASCII letter, digit or underscore becomes an underscore:
    /// "order-id" becomes "order_id".
    /// </summary>
    private static string SafeVar(string name) => Regex.Replace(name, "[^A-Za-z0-9_]", "_");

    // An expression in boolean position (AND/OR operand, CASE condition) that has no
    // comparison operator still needs one in T-SQL: BIT columns and boolean values are
    // compared against 1.
    private static bool IsPredicate(PgExpr e) => e switch
    {
        PgBinary b => b.Op is "and" or "or" || ComparisonOps.Contains(b.Op),
        PgUnary u => u.Op == "not",
        PgIs or PgIsDistinct or PgBetween or PgInList or PgInQuery or PgLike or PgExists or PgQuantified => true,
        PgCall { Function.Parts: ["("] } c => IsPredicate(c.Args[0]),
        _ => false,
    };

    /// <summary>
    /// Renders an expression that is used where SQL Server needs a value (a SELECT target, a
    /// comparison operand, a function argument). Boolean comparisons necessarily become CASE
    /// expressions; the predicate renderer handles comparisons written directly as conditions.
    /// </summary>
    private string Value(PgExpr e)
    {
        // T-SQL has no boolean values, so a comparison or logical expression used as a value
        // becomes a CASE. Example: SELECT a > b gives CASE WHEN a > b THEN 1 ELSE 0 END.
        if (IsPredicate(e))
        {
            return "CASE WHEN " + Pred(e) + " THEN 1 ELSE 0 END";
        }

        // Booleans become 1 and 0, DEFAULT stays a keyword, and other literals such as numbers
        // pass through unchanged.
        return e switch
        {
            PgLiteral l => l.Kind switch
            {
                LiteralKind.String => ctx.Literal(l.Value),
                LiteralKind.Null => "NULL",
                LiteralKind.True => "1",
                LiteralKind.False => "0",
                LiteralKind.Default => "DEFAULT",
                _ => l.Value,
            },
            PgName n => Name(n),
            PgStar s => s.Qualifier == null ? "*" : Name(s.Qualifier) + ".*",
            PgParam p => p.Index <= scope.Positional.Count ? scope.Positional[p.Index - 1] : "@p" + p.Index,
            PgCall c => Call(c),
            PgBinary b => Binary(b),
            PgUnary u when u.Op == "~" => "~" + Value(u.Operand),
            PgUnary u => u.Op + Value(u.Operand),
            PgCast c => Cast(c),
            PgTypedLiteral t => TypedLiteral(t),
            PgCase c => "CASE " + (c.Input == null ? string.Empty : Value(c.Input) + " ")
                + string.Concat(c.Whens.Select(w => $"WHEN {(c.Input == null ? Pred(w.Cond) : Value(w.Cond))} THEN {Value(w.Result)} "))
                + (c.Else == null ? string.Empty : "ELSE " + Value(c.Else) + " ") + "END",
            PgSubquery s => "(" + Query(s.Query, QueryContext.Subquery) + ")",
            PgExtract x => Extract(x.Field, Value(x.Source)),
            PgAtTimeZone a => StringArg(a.Zone)?.Equals("utc", System.StringComparison.OrdinalIgnoreCase) == true
                ? (Unparen(a.Operand) is PgCall
                    {
                        // now() AT TIME ZONE 'utc' (also through parentheses) becomes
                        // SYSUTCDATETIME(). Any other operand with the utc zone is converted with
                        // AT TIME ZONE 'UTC' and cast to datetime2. A zone other than utc keeps AT
                        // TIME ZONE with a note.
                        Function.Last: "now" or "current_timestamp" or "transaction_timestamp"
                            or "statement_timestamp" or "clock_timestamp"
                    }
                    ? "SYSUTCDATETIME()"
                    : "CAST((" + Value(a.Operand) + ") AT TIME ZONE 'UTC' AS datetime2)")
                : $"({Value(a.Operand)} AT TIME ZONE {Value(a.Zone)})" + Note("AT TIME ZONE: SQL Server takes Windows time zone names, not IANA names"),
            PgCollate c => Value(c.Operand) + Note("COLLATE " + c.Collation + " was dropped"),
            PgArray a => Unsupported("arrays have no SQL Server counterpart", Show(a), "NULL"),
            PgSubscript s => Unsupported("array subscripts have no SQL Server counterpart", Show(s.Operand) + "[...]", "NULL"),
            PgRow => Unsupported("row values are not translated", "ROW(...)", "NULL"),
            _ => Unsupported("expression not translated", Show(e), "NULL"),
        };
    }

    // A concatenation operand is cast to text when it is not known to be text already: T-SQL's +
    // would otherwise add numbers instead of concatenating.
    private string TextValue(PgExpr e)
    {
        // Example: 'id: ' || 5 becomes the literal + CAST(5 AS nvarchar(max)), while 'a' || 'b'
        // needs no cast because both sides are known text.
        var v = Value(e);
        return IsKnownText(e) ? v : "CAST(" + v + " AS nvarchar(max))";
    }

    /// <summary>
    /// Known-text checks: text literals, nested || chains, listed string functions, casts to
    /// character types, variables whose mapped type contains "char", and columns that ctx reports
    /// as text by their last name part.
    /// </summary>
    private bool IsKnownText(PgExpr e) => e switch
    {
        PgLiteral { Kind: LiteralKind.String or LiteralKind.Null } => true,
        PgBinary { Op: "||" } => true,
        PgCall { Function.Parts: ["("] } c => IsKnownText(c.Args[0]),
        PgCall c => c.Function.Last is
            "concat" or "substr" or "repeat" or "format" or "concat_ws" or "substring"
            or "lower" or "upper" or "btrim" or "ltrim" or "rtrim" or "right" or "trim"
            or "left" or "lpad" or "rpad" or "replace" or "to_char" or "initcap" or "md5"
            or "string_agg" or "coalesce",
        PgCast c => c.Type is "text" or "varchar" or "character varying" or "bpchar" || c.Type.StartsWith("character", System.StringComparison.Ordinal) || c.Type.StartsWith("varchar", System.StringComparison.Ordinal),
        PgName n => n.Parts.Count == 1 && scope.Variables.TryGetValue(n.Last, out var v)
            ? v.Type.Contains("char", System.StringComparison.OrdinalIgnoreCase)
            : ctx.ColumnKindOf(n.Last) == ConversionContext.ColumnKind.Text,
        _ => false,
    };

    /// <summary>
    /// Translates a binary operator. The order of checks matters: interval arithmetic first, then
    /// operators with their own T-SQL form, then date ± integer, then date - date, and finally the
    /// operator unchanged.
    /// </summary>
    private string Binary(PgBinary b)
    {
        // date/timestamp +- interval, including when the literal is on the left.
        if (b.Op is "+" or "-" && Interval(b.Right) is { } plus)
        {
            // Example: d - interval '1 day 2 hours' becomes DATEADD(hour, -2, DATEADD(day, -1,
            // d)), each part negated by DateAdd.
            return DateAdd(Value(b.Left), plus, negate: b.Op == "-");
        }

        if (b.Op == "+" && Interval(b.Left) is { } reversed)
        {
            return DateAdd(Value(b.Right), reversed, negate: false);
        }

        switch (b.Op)
        {
            case "||":
                // Both sides go through TextValue, so a number in a concatenation is cast to text
                // instead of being added.
                return TextValue(b.Left) + " + " + TextValue(b.Right);

            case "^":
                // PostgreSQL ^ is exponentiation (POWER in T-SQL), and its # is bitwise XOR, which
                // T-SQL writes as ^.
                return $"POWER({Value(b.Left)}, {Value(b.Right)})";

            case "#":
                return Value(b.Left) + " ^ " + Value(b.Right);

            case "->" or "#>" or "->>" or "#>>":
            {
                // ->> and #>> return text through JSON_VALUE; -> and #> return JSON through
                // JSON_QUERY. The right operand must be a literal that JsonPath can convert.
                var path = JsonPath(b.Right, pathArray: b.Op.StartsWith('#'));
                if (path == null)
                {
                    return Unsupported("JSON operator not translated", Show(b), "NULL");
                }

                return b.Op.EndsWith(">>", System.StringComparison.Ordinal)
                    ? $"JSON_VALUE({Value(b.Left)}, {ctx.Literal(path)})"
                    : $"JSON_QUERY({Value(b.Left)}, {ctx.Literal(path)})"
                        + Note("-> returns JSON_QUERY: scalars come back NULL; use JSON_VALUE for them");
            }

            case "@>" or "@@" or "<@" or "<<" or "?|" or "?&" or "&&" or ">>" or "?":
                // Containment and text-search operators carry their own semantics; mapping them to
                // comparison would silently pick equality instead, so they are refused and kept.
                return Unsupported("operator " + b.Op + " has no SQL Server counterpart", Show(b), "NULL");
        }

        // date ± integer counts days in PostgreSQL; SQL Server cannot add an int to a date.
        if (b.Op is "+" or "-" && IsDateLike(b.Left) && !IsDateLike(b.Right))
        {
            // Example: current_date + 7 becomes DATEADD(day, 7, CAST(SYSDATETIME() AS date)). Only
            // a side that IsDateLike recognizes triggers this rule.
            return DateAdd(Value(b.Left), [("day", Value(b.Right))], negate: b.Op == "-");
        }

        if (b.Op == "+" && IsDateLike(b.Right) && !IsDateLike(b.Left))
        {
            return DateAdd(Value(b.Right), [("day", Value(b.Left))], negate: false);
        }

        // Subtracting two dates gives days in PostgreSQL.
        if (b.Op == "-" && IsDateLike(b.Left) && IsDateLike(b.Right))
        {
            // DATEDIFF takes the start first, so right comes before left to keep the sign of left
            // - right.
            return $"DATEDIFF(day, {Value(b.Right)}, {Value(b.Left)})";
        }

        return $"{Value(b.Left)} {b.Op} {Value(b.Right)}";
    }

    // 'key' -> $."key"; ints -> $[n]; '{a,b}' (the #> path form) -> $.a.b.
    private static string JsonPath(PgExpr key, bool pathArray)
    {
        // Examples: ->> 'name' gives $.name, -> 2 gives $[2], and #> '{a,0,b}' gives $.a[0].b. A
        // non-literal key returns null, and the caller reports it.
        if (key is PgLiteral { Kind: LiteralKind.Number } n)
        {
            return "$[" + n.Value + "]";
        }

        if (key is PgLiteral { Kind: LiteralKind.String } s)
        {
            if (!pathArray)
            {
                return "$." + JsonKey(s.Value);
            }

            var parts = s.Value.Trim('{', '}').Split(',', System.StringSplitOptions.TrimEntries);
            return "$" + string.Concat(parts.Select(p => int.TryParse(p, out _) ? "[" + p + "]" : "." + JsonKey(p)));
        }

        return null;
    }

    /// <summary>
    /// Keys that are not plain identifiers are double-quoted with inner quotes backslash-escaped:
    /// "first name" gives $."first name".
    /// </summary>
    private static string JsonKey(string key)
    {
        if (!Regex.IsMatch(key, @"^[A-Za-z_][A-Za-z0-9_]*$"))
        {
            return "\"" + key.Replace("\"", "\\\"", System.StringComparison.Ordinal) + "\"";
        }

        return key;
    }

    /// <summary>
    /// Only explicit date casts, date literals and current_date count as dates; a date column or
    /// variable is not recognized.
    /// </summary>
    private static bool IsDateLike(PgExpr e) => e switch
    {
        PgCast { Type: "date" } => true,
        PgTypedLiteral { Type: "date" } => true,
        PgCall c => c.Function.Last == "current_date",
        _ => false,
    };

    // Recognizes an interval value (the interval literals of typed strings and INTERVAL '...',
    // possibly multiplied by a number or column: '1 day'::interval * n) as DATEADD parts.
    private List<(string Part, string Count)> Interval(PgExpr e)
    {
        // Recognizes an interval written as a typed literal or a string cast, through parentheses,
        // or multiplied by a value on either side. Example: '1 day'::interval * n gives one part
        // (day, n). A multiplied interval must have exactly one part, otherwise null is returned.
        switch (e)
        {
            case PgTypedLiteral { Type: "interval" } t:
                return ParseInterval(t.Value);
            case PgCast { Type: "interval", Operand: PgLiteral { Kind: LiteralKind.String } l }:
                return ParseInterval(l.Value);
            case PgCall { Function.Parts: [var p] } c when p == "(":
                return Interval(c.Args[0]);
            case PgBinary { Op: "*" } b:
            {
                var interval = Interval(b.Right);
                PgExpr multiplier;
                if (interval is { Count: 1 })
                {
                    multiplier = b.Left;
                }
                else
                {
                    var leftInterval = Interval(b.Left);
                    if (leftInterval is not { Count: 1 })
                    {
                        return null;
                    }

                    interval = leftInterval;
                    multiplier = b.Right;
                }

                // ('1 hour'::interval * 2): DATEADD takes the count per unit, so the part is kept
                // and the number scaled.
                var times = interval[0].Count == "1" ? Value(multiplier) : "(" + Value(multiplier) + ") * " + interval[0].Count;
                return new List<(string, string)> { (interval[0].Part, times) };
            }
            default:
                return null;
        }
    }

    private static List<(string Part, string Count)> ParseInterval(string text)
    {
        // A trailing hh:mm[:ss] clock part and "<number> <unit>" pieces each become one DATEADD
        // part; fractions of a second are dropped.
        var parts = new List<(string, string)>();
        // Example: '1 day 02:30' gives hour 02 and minute 30 from the clock, then day 1 from the
        // remaining text; the clock parts come first in the list. A leading minus on the clock
        // applies to each clock part: '-01:15' gives hour -01 and minute -15.
        var lower = text.Trim().ToLowerInvariant();

        var clock = Regex.Match(lower, @"(?<sign>-?)(?<h>\d+):(?<m>\d{2})(?::(?<s>\d{2}(?:\.\d+)?))?$");
        if (clock.Success)
        {
            var sign = clock.Groups["sign"].Value;
            parts.Add(("hour", sign + clock.Groups["h"].Value));
            parts.Add(("minute", sign + clock.Groups["m"].Value));
            if (clock.Groups["s"].Success)
            {
                parts.Add(("second", sign + clock.Groups["s"].Value.Split('.')[0]));
            }

            // The clock is cut off so only the "<number> <unit>" pieces remain to check.
            lower = lower[..clock.Index];
        }

        // Other text than the pieces, such as "ago", rejects the interval; spaces, commas, '@'
        // and the clock's '+' are noise.
        if (Regex.Replace(lower, @"(?<n>[-+]?\d+(?:\.\d+)?)\s*(?<u>[a-z]+)|[\s,@+]", string.Empty).Length > 0)
        {
            // A leftover word, such as "ago", rejects the whole interval, and the caller then
            // falls back to its other rules.
            return null;
        }

        foreach (System.Text.RegularExpressions.Match m in Regex.Matches(lower, @"(?<n>[-+]?\d+(?:\.\d+)?)\s*(?<u>[a-z]+)"))
        {
            var part = m.Groups["u"].Value switch
            {
                "yr" or "yrs" or "year" or "years" or "y" => "year",
                "mon" or "mons" or "month" or "months" => "month",
                "week" or "weeks" or "w" => "week",
                "day" or "days" or "d" => "day",
                "hr" or "hrs" or "hour" or "hours" or "h" => "hour",
                "min" or "mins" or "minute" or "minutes" or "m" => "minute",
                "sec" or "secs" or "second" or "seconds" or "s" => "second",
                "ms" or "millisecond" or "milliseconds" => "millisecond",
                _ => null,
            };
            // A unit missing from the table, such as decade, rejects the whole interval.
            if (part == null)
            {
                return null;
            }

            parts.Add((part, m.Groups["n"].Value));
        }

        // Text without any piece, such as an empty string, is not an interval.
        return parts.Count == 0 ? null : parts;
    }

    /// <summary>
    /// Wraps value in one DATEADD per part, the first part innermost. Negation flips a leading
    /// minus ("-5" to "5") or adds one, parenthesizing counts that contain spaces: "(n) * 2"
    /// becomes "-((n) * 2)".
    /// </summary>
    private static string DateAdd(string value, List<(string Part, string Count)> parts, bool negate)
    {
        foreach (var (part, count) in parts)
        {
            var n = negate ? (count.StartsWith('-') ? count[1..] : "-" + (count.Contains(' ') ? "(" + count + ")" : count)) : count;
            value = $"DATEADD({part}, {n}, {value})";
        }

        return value;
    }

    // EXTRACT and date_part share the same date field names.
    private string Extract(string field, string source) => field switch
    {
        "epoch" => "DATEDIFF_BIG(second, '1970-01-01', " + source + ")",
        "dow" => "(DATEPART(weekday, " + source + ") + @@DATEFIRST - 1) % 7",
        "isodow" => "((DATEPART(weekday, " + source + ") + @@DATEFIRST - 2) % 7 + 1)",
        "doy" => "DATEPART(dayofyear, " + source + ")",
        "milliseconds" => "DATEPART(millisecond, " + source + ")",
        "microseconds" => "DATEPART(microsecond, " + source + ")",
        // PostgreSQL's week is the ISO week.
        "week" => $"DATEPART(iso_week, {source})",
        "month" or "day" or "minute" or "second" or "year" or "hour" or "quarter" => $"DATEPART({field}, {source})",
        "isoyear" => $"YEAR(DATEADD(day, 26 - DATEPART(iso_week, {source}), {source}))",
        _ => Unsupported("date field " + field + " not translated", "extract(" + field + " from ...)", "NULL"),
    };

    /// <summary>
    /// Translates a ::type cast. Literal shortcuts are tried before the general CAST to the mapped
    /// type; an interval cast outside date arithmetic is flagged.
    /// </summary>
    private string Cast(PgCast c)
    {
        var t = c.Type.ToLowerInvariant();

        // Object identifier casts of a literal keep the literal: OIDs do not exist in SQL Server.
        if (t is "regclass" or "regproc" or "regprocedure" or "regtype" or "oid" or "name" && c.Operand is PgLiteral)
        {
            return Value(c.Operand);
        }

        // An interval in date arithmetic is handled in Binary before this is reached; an interval
        // cast anywhere else becomes NULL with a marker.
        if (t == "interval")
        {
            return Unsupported("an interval value has no SQL Server counterpart (only date arithmetic is translated)", Show(c), "NULL");
        }

        // A string literal cast to a text type is just the literal.
        if (c.Operand is PgLiteral { Kind: LiteralKind.String } s
            && (t is "text" or "character varying" or "varchar" or "bpchar" || t.StartsWith("character", System.StringComparison.Ordinal)))
        {
            return ctx.Literal(s.Value);
        }

        if (c.Operand is PgLiteral { Kind: LiteralKind.Null })
        {
            return "NULL";
        }

        // A fraction cast to an integer type is rounded, as PostgreSQL does; CAST alone truncates.
        if (Unparen(c.Operand) is PgLiteral { Kind: LiteralKind.Number } fraction && !fraction.Value.All(char.IsDigit)
            && t is "integer" or "int" or "int4" or "int8" or "bigint" or "smallint")
        {
            return $"CAST(ROUND({fraction.Value}, 0) AS {TypeMapper.PgToTSql(c.Type, ctx).Type})";
        }

        // A cast on a numeric literal (::bigint) is dropped: the literal keeps its own type.
        if (Unparen(c.Operand) is PgLiteral { Kind: LiteralKind.Number } num
            && t is "numeric" or "decimal" or "integer" or "int" or "int4" or "int8" or "real" or "bigint" or "smallint" or "double precision")
        {
            return num.Value;
        }

        var mapped = TypeMapper.PgToTSql(c.Type, ctx);
        // A constant string, including one in parentheses, cast to any type that maps to a text
        // type stays a plain literal.
        if (mapped.IsText && StringArg(c.Operand) is { } sv)
        {
            // A constant operand cast to a text type is just the literal.
            return ctx.Literal(sv);
        }

        // Only the exact type names numeric and decimal take this path; numeric(10,2) goes through
        // TypeMapper.
        if (t is "numeric" or "decimal")
        {
            // Unconstrained numeric becomes a decimal wide enough for most values.
            return "CAST(" + Value(c.Operand) + " AS decimal(38,10))";
        }

        // TypeMapper's note about the mapping, if any, becomes an issue prefixed with the source
        // type.
        if (mapped.Note != null)
        {
            scope.Issues.Add(c.Type + ": " + mapped.Note);
        }

        return $"CAST({Value(c.Operand)} AS {mapped.Type})";
    }

    /// <summary>
    /// Typed literals such as date '...' become CAST(literal AS mapped type); a type that maps to
    /// nvarchar keeps the bare literal, and interval is flagged.
    /// </summary>
    private string TypedLiteral(PgTypedLiteral t)
    {
        if (t.Type == "interval")
        {
            return Unsupported("an interval value has no SQL Server counterpart (only date arithmetic is translated)", "interval '" + t.Value + "'", "NULL");
        }

        var mapped = TypeMapper.PgToTSql(t.Type, ctx);
        return mapped.Type.StartsWith("nvarchar", System.StringComparison.Ordinal)
            ? ctx.Literal(t.Value)
            : $"CAST({ctx.Literal(t.Value)} AS {mapped.Type})";
    }

    /// <summary>
    /// Renders an expression where SQL Server needs a condition (WHERE, HAVING, ON, CASE WHEN).
    /// </summary>
    private string Pred(PgExpr e)
    {
        // Renders a condition. Pred and Value call each other: operands of comparisons go through
        // Value, and Value sends boolean expressions back here inside a CASE.
        switch (e)
        {
            case PgCall { Function.Parts: ["("], Args: [var inner] }:
                return "(" + Pred(inner) + ")";

            case PgBinary b when b.Op is "and" or "or":
                return $"{Pred(b.Left)} {b.Op.ToUpperInvariant()} {Pred(b.Right)}";

            case PgBinary b when ComparisonOps.Contains(b.Op):
                return $"{Value(b.Left)} {b.Op} {Value(b.Right)}";

            // NOT over a bare boolean column or function call gets the = 0 it lacks; anything
            // else stays a NOT predicate.
            case PgUnary u when u.Op == "not"
                && u.Operand is PgName or (PgCall { Function: not null } and not PgCall { Function.Parts: ["("] })
                && !IsPredicate(u.Operand):
                return Value(u.Operand) + " = 0";

            case PgUnary u when u.Op == "not":
                return "NOT (" + Pred(u.Operand) + ")";

            case PgIs i:
                // IS TRUE becomes = 1 and IS FALSE becomes = 0. The NOT forms also accept NULL,
                // because IS NOT TRUE is true for NULL: x IS NOT TRUE becomes (x = 0 OR x IS
                // NULL). Any other word, such as unknown, becomes a NULL test.
                return i.What switch
                {
                    "null" => Value(i.Operand) + (i.Not ? " IS NOT" : " IS") + " NULL",
                    "true" => i.Not ? $"({Value(i.Operand)} = 0 OR {Value(i.Operand)} IS NULL)" : Value(i.Operand) + " = 1",
                    "false" => i.Not ? $"({Value(i.Operand)} = 1 OR {Value(i.Operand)} IS NULL)" : Value(i.Operand) + " = 0",
                    _ => Value(i.Operand) + " IS " + (i.Not ? "NOT " : string.Empty) + "NULL",
                };

            case PgIsDistinct d:
                return $"{Value(d.Left)} IS {(d.Not ? "NOT " : string.Empty)}DISTINCT FROM {Value(d.Right)}";

            case PgBetween b:
                return $"{Value(b.Operand)} {(b.Not ? "NOT " : string.Empty)}BETWEEN {Value(b.Low)} AND {Value(b.High)}";

            case PgInList i:
                return $"{Value(i.Operand)} {(i.Not ? "NOT " : string.Empty)}IN ({string.Join(", ", i.Values.Select(Value))})";

            case PgInQuery i:
                return $"{Value(i.Operand)} {(i.Not ? "NOT " : string.Empty)}IN ({Query(i.Query, QueryContext.Subquery)})";

            case PgExists ex:
                return "EXISTS (" + Query(ex.Query, QueryContext.Subquery) + ")";

            case PgLike l:
                return Like(l);

            case PgQuantified q when q.Query != null:
                return $"{Value(q.Left)} {q.Op} {q.Quantifier.ToUpperInvariant()} ({Query(q.Query, QueryContext.Subquery)})";

            // x = ANY(ARRAY[1, 2]) becomes x IN (1, 2), and x <> ALL(ARRAY[1, 2]) becomes x NOT IN
            // (1, 2). Other operator and quantifier pairs over an array are flagged.
            case PgQuantified { Array: PgArray a } q when q.Op == "=" && q.Quantifier == "any" || q.Op == "<>" && q.Quantifier == "all":
                return $"{Value(q.Left)} {(q.Op == "=" ? string.Empty : "NOT ")}IN ({string.Join(", ", a.Elements.Select(Value))})";

            case PgQuantified q:
                return Unsupported("comparison with an array has no SQL Server counterpart", Show(q.Left) + $" {q.Op} {q.Quantifier}(...)", "1 = 1");

            // Boolean constants in condition position become always-true and always-false
            // comparisons.
            case PgLiteral { Kind: LiteralKind.True }:
                return "1 = 1";

            case PgLiteral { Kind: LiteralKind.False }:
                return "1 = 0";

            default:
                // A bare boolean value such as a column named active becomes active = 1.
                return Value(e) + " = 1";
        }
    }

    // ILIKE is rewritten with LOWER on both sides; the ESCAPE character and the NOT forms carry
    // over unchanged.
    private string Like(PgLike l)
    {
        // Translates LIKE and ILIKE. ILIKE applies LOWER to both the subject and the pattern.
        // Regular-expression operators are replaced by 1 = 1 with a marker.
        var negation = l.Not ? "NOT " : string.Empty;
        switch (l.Op)
        {
            case "like" or "ilike":
            {
                // A constant pattern has its brackets escaped and becomes a single literal; anything
                // else is an expression, which SQL Server's LIKE accepts.
                string pattern;
                if (StringArg(l.Pattern) is { } literal)
                {
                    // T-SQL LIKE reads [ as the start of a character class, so a literal bracket
                    // is escaped: 'a[1]%' becomes 'a[[]1]%'.
                    pattern = ctx.Literal(literal.Replace("[", "[[]", System.StringComparison.Ordinal));
                }
                else
                {
                    // A computed pattern keeps its wildcards and has no literal to escape.
                    pattern = Value(l.Pattern);
                }

                var escape = l.Escape == null ? string.Empty : " ESCAPE " + Value(l.Escape);
                var subject = l.Op == "ilike" ? "LOWER(" + Value(l.Operand) + ")" : Value(l.Operand);
                var target = l.Op == "ilike" ? "LOWER(" + pattern + ")" : pattern;
                return $"{subject} {negation}LIKE {target}{escape}";
            }

            default:
                // Regular expressions have no T-SQL equivalent, so the predicate is replaced.
                return Unsupported("regular-expression match (~, SIMILAR TO) has no T-SQL counterpart",
                    Show(l.Operand) + $" {l.Op} " + Show(l.Pattern), "1 = 1");
        }
    }

    /// <summary>
    /// Translates a function call. The order is parentheses, then user routines, then FILTER
    /// aggregates, then the table of built-ins; any OVER clause is appended to the result.
    /// </summary>
    private string Call(PgCall c)
    {
        var name = c.Function.Last.ToLowerInvariant();
        var args = c.Args.ToList();

        string Arg(int i) => Value(args[i]);
        string All() => string.Join(", ", args.Select(Value));

        if (c.Function.Parts.Count == 1 && name == "(")
        {
            return "(" + Value(args[0]) + ")";
        }

        // A user-defined routine called from an expression is called by its schema-qualified name.
        if (c.Function.Parts.Count > 1 || UserFunctions.Contains(name) && !BuiltIns.Contains(name))
        {
            if (UserProcedures.Contains(c.Function.Last))
            {
                scope.Issues.Add(c.Function.Last + " became a procedure, so it cannot be called in an expression; call it with EXEC first");
            }

            var functionSchema = c.Function.Parts.Count > 1 ? c.Function.Parts[^2] : ctx.Schema.DefaultSchema;
            return $"{Q(ctx.Names.Schema(functionSchema))}.{Q(ctx.Names.Name(c.Function.Last))}({All()})";
        }

        // Example: count(*) FILTER (WHERE x > 0) becomes COUNT(CASE WHEN x > 0 THEN 1 END), and
        // sum(a) FILTER (WHERE b) becomes SUM(CASE WHEN b = 1 THEN a END). The aggregate name is
        // only upper-cased here, without the table mapping below.
        if (c.Filter != null)
        {
            // CASE argument end yields NULL outside the filter, which is what the aggregate
            // ignores anyway; but ignoring the condition then is silently wrong for count(*),
            // which counts rows: count(CASE WHEN cond THEN 1 END) matches Postgres exactly.
            var condition = Pred(c.Filter);
            var inner = c.StarArg || args.Count == 0 ? "1" : Arg(0);
            return (name == "count" ? "COUNT" : name.ToUpperInvariant())
                + $"({(c.Distinct ? "DISTINCT " : string.Empty)}CASE WHEN {condition} THEN {inner} END)" + Over(c);
        }

        var distinct = c.Distinct ? "DISTINCT " : string.Empty;

        // Examples: substring(s, 2) becomes SUBSTRING(s, 2, 2147483647) to read to the end.
        // lpad(s, 3, '0') becomes RIGHT(REPLICATE('0', 3) + s, 3), so '7' becomes '007'. trunc
        // uses ROUND's third argument 1 to truncate. log(b, x) swaps to LOG(x, b). strpos(s, t)
        // swaps to CHARINDEX(t, s). bool_and and bool_or become MIN and MAX over 1/0 values.
        var result = name switch
        {
            // Wall clock now is SYSDATETIMEOFFSET; the utc-at-time-zone idiom is caught at the
            // PgAtTimeZone node so it does not come out as a nested conversion.
            "now" or "current_timestamp" or "transaction_timestamp" or "statement_timestamp" or "clock_timestamp" => "SYSDATETIMEOFFSET()",
            "localtimestamp" => "SYSDATETIME()",
            "current_date" => "CAST(SYSDATETIME() AS date)",
            "current_time" or "localtime" => "CAST(SYSDATETIME() AS time)",
            "current_user" or "current_role" or "session_user" or "user" => "SUSER_SNAME()",
            "current_catalog" or "current_database" => "DB_NAME()",
            "current_schema" => "SCHEMA_NAME()",

            "abs" or "cos" or "exp" or "sin" or "tan" or "min" or "sum" or "avg" or "lag" or "max"
                or "percent_rank" or "concat_ws" or "cume_dist" or "asin" or "left" or "lead" or "sign" or "sqrt"
                or "acos" or "atan" or "rank" or "coalesce" or "greatest" or "nullif" or "concat" or "least"
                or "lower" or "upper" or "right" or "ascii" or "floor" or "power" or "ntile" or "replace"
                or "reverse" or "degrees" or "radians" or "pi" or "row_number" or "dense_rank" or "last_value" or "first_value"
                => $"{name.ToUpperInvariant()}({distinct}{All()})",
            "count" => c.StarArg ? "COUNT(*)" : "COUNT(" + distinct + All() + ")",

            "length" or "char_length" or "character_length" => "LEN(" + Arg(0) + ")",
            "octet_length" => "DATALENGTH(" + Arg(0) + ")",
            "btrim" => args.Count == 1 ? "TRIM(" + Arg(0) + ")" : $"TRIM({Arg(1)} FROM {Arg(0)})",
            "trim" => "TRIM(" + Arg(0) + ")",
            "ltrim" or "rtrim" => args.Count == 1 ? name.ToUpperInvariant() + "(" + Arg(0) + ")" : $"{name.ToUpperInvariant()}({Arg(0)}, {Arg(1)})",
            "chr" => "NCHAR(" + Arg(0) + ")",
            "substring" or "substr" => $"SUBSTRING({Arg(0)}, {Arg(1)}, {(args.Count > 2 ? Arg(2) : "2147483647")})",
            "strpos" => $"CHARINDEX({Arg(1)}, {Arg(0)})",
            "repeat" => $"REPLICATE({Arg(0)}, {Arg(1)})",
            "lpad" => $"RIGHT(REPLICATE({(args.Count > 2 ? Arg(2) : "N' '")}, {Arg(1)}) + {Arg(0)}, {Arg(1)})",
            "rpad" => $"LEFT({Arg(0)} + REPLICATE({(args.Count > 2 ? Arg(2) : "N' '")}, {Arg(1)}), {Arg(1)})",
            "md5" => "LOWER(CONVERT(varchar(32), HASHBYTES('MD5', " + Arg(0) + "), 2))",
            "format" => Format(args),
            "to_char" => ToChar(args),
            "date_trunc" when StringArg(args[0]) is { } unit => $"DATETRUNC({DatePartName(unit)}, {Arg(1)})",
            "date_part" when StringArg(args[0]) is { } field => Extract(field.ToLowerInvariant(), Arg(1)),
            "to_timestamp" when args.Count == 1 => "DATEADD(second, " + Arg(0) + ", CAST('1970-01-01' AS datetime2))",
            "make_date" => "DATEFROMPARTS(" + All() + ")",

            "ceil" or "ceiling" => "CEILING(" + Arg(0) + ")",
            "round" => args.Count == 1 ? "ROUND(" + Arg(0) + ", 0)" : $"ROUND({Arg(0)}, {Arg(1)})",
            "trunc" => args.Count == 1 ? "ROUND(" + Arg(0) + ", 0, 1)" : $"ROUND({Arg(0)}, {Arg(1)}, 1)",
            "ln" => "LOG(" + Arg(0) + ")",
            "log" => args.Count == 1 ? "LOG10(" + Arg(0) + ")" : $"LOG({Arg(1)}, {Arg(0)})",
            "log10" => "LOG10(" + Arg(0) + ")",
            "mod" => $"({Arg(0)} % {Arg(1)})",
            "div" => $"({Arg(0)} / {Arg(1)})",
            "atan2" => $"ATN2({Arg(0)}, {Arg(1)})",
            "random" => "RAND()",
            "gen_random_uuid" or "uuid_generate_v4" => "NEWID()",
            "nextval" => NextVal(args),
            "string_agg" => $"STRING_AGG({Arg(0)}, {Arg(1)})" + (c.OrderBy.Count > 0 ? " WITHIN GROUP (" + OrderBy(c.OrderBy) + ")" : string.Empty)
                + (c.Distinct ? Note("STRING_AGG has no DISTINCT: repeated values are joined again") : string.Empty),

            "bool_and" or "every" => "MIN(CASE WHEN " + Pred(args[0]) + " THEN 1 ELSE 0 END)",
            "bool_or" => "MAX(CASE WHEN " + Pred(args[0]) + " THEN 1 ELSE 0 END)",

            "stddev" or "stddev_samp" => "STDEV(" + distinct + Arg(0) + ")",
            "stddev_pop" => "STDEVP(" + distinct + Arg(0) + ")",
            "variance" or "var_samp" => "VAR(" + distinct + Arg(0) + ")",
            "var_pop" => "VARP(" + distinct + Arg(0) + ")",
            "isfinite" => "1",

            _ => Unsupported(c.Function.Last + "() has no SQL Server counterpart", Show(c), "NULL"),
        };

        // OVER is appended to any result, so window uses of rank, lag, sum and the like keep their
        // window clause.
        return result + Over(c);
    }

    /// <summary>
    /// Maps date_trunc units to DATETRUNC part names; decade, century and millennium all become
    /// year, and other units pass through lower-cased.
    /// </summary>
    private static string DatePartName(string unit) => unit.ToLowerInvariant() switch
    {
        "microseconds" => "microsecond",
        "milliseconds" => "millisecond",
        "decade" or "century" or "millennium" => "year",
        var u => u,
    };

    /// <summary>
    /// The sequence name must be a constant. 'public.order_seq' becomes NEXT VALUE FOR
    /// public.order_seq (quoted, mapped names), and an unqualified name uses the default schema.
    /// </summary>
    private string NextVal(List<PgExpr> args)
    {
        if (StringArg(args[0]) is not { } name)
        {
            return Unsupported("nextval with a computed sequence name", Show(args[0]), "NULL");
        }

        var parts = name.Split('.').Select(p => p.Trim('"')).ToList();
        var schema = parts.Count > 1 ? parts[^2] : ctx.Schema.DefaultSchema;
        return "NEXT VALUE FOR " + Q(ctx.Names.Schema(schema)) + "." + Q(ctx.Names.Name(parts[^1]));
    }

    /// <summary>
    /// format() becomes FORMATMESSAGE. Each %I, %L and %s in the constant template becomes %s, and
    /// each argument is cast to nvarchar(4000). Example: format('%s has %s', a, b) passes the
    /// template and two casts.
    /// </summary>
    private string Format(List<PgExpr> args)
    {
        if (StringArg(args[0]) is not { } template)
        {
            return Unsupported("format() with a computed format string", "format(...)", "NULL");
        }

        // FORMATMESSAGE takes printf-style %s markers; %I and %L lose their quoting.
        var quoting = template.Contains("%I", System.StringComparison.Ordinal) || template.Contains("%L", System.StringComparison.Ordinal)
            ? Note("format() %I/%L became %s: identifiers and literals are no longer quoted") : string.Empty;

        var source = Regex.Replace(template, "%[ILs]", "%s");
        var converted = args.Skip(1).Select(a => "CAST(" + Value(a) + " AS nvarchar(4000))");
        return "FORMATMESSAGE(" + string.Join(", ", new[] { ctx.Literal(source) }.Concat(converted)) + ")" + quoting;
    }

    /// <summary>
    /// to_char goes down one of three paths: an exact template found in the CONVERT table, a
    /// numeric template mapped to a .NET pattern, or a date template rewritten token by token for
    /// FORMAT.
    /// </summary>
    private string ToChar(List<PgExpr> args)
    {
        if (args.Count < 2 || StringArg(args[1]) is not { } format)
        {
            return Unsupported("to_char with a computed format", "to_char(...)", "NULL");
        }

        // Pattern-exact shortcuts, with CONVERT, are cheap; the general case is a FORMAT()
        // with a .NET format string.
        var convert = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["YYYY-MM-DD"] = "CONVERT(varchar(10), {0}, 23)",
            ["YYYYMMDD"] = "CONVERT(varchar(8), {0}, 112)",
            ["YYYY-MM-DD HH24:MI:SS"] = "CONVERT(varchar(19), {0}, 120)",
            ["HH24:MI:SS"] = "CONVERT(varchar(8), {0}, 108)",
        };
        if (convert.TryGetValue(format, out var pattern))
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, pattern, Value(args[0]));
        }

        // A template counts as numeric when it has 9, D, 0 or G and no date tokens. 9 becomes #, D
        // becomes . and G becomes , so '9G999D99' gives '#,###.##'.
        if (Regex.IsMatch(format, @"[9D0G]") && !Regex.IsMatch(format, @"YY|MM|DD|HH|MI|SS|Day|Dy"))
        {
            // to_char(n, '999,999.99') formats to its own pattern; .NET formats the value.
            return $"FORMAT({Value(args[0])}, {ctx.Literal(format.Replace('9', '#').Replace('D', '.').Replace('G', ','))})"
                + Note("to_char number format translated to a .NET format; check it");
        }

        // Date templates: longest token first, and everything else taken literally.
        var net = new System.Text.StringBuilder();
        // The first entry in DateTokens that matches at the position wins. Example: 'HH24hMI'
        // gives 'HH\hmm', where the unmatched h is escaped because .NET would read it as an hour
        // specifier.
        for (var i = 0; i < format.Length;)
        {
            var token = DateTokens.FirstOrDefault(t => string.CompareOrdinal(format, i, t.Pg, 0, t.Pg.Length) == 0);
            if (token.Pg != null)
            {
                net.Append(token.Net);
                i += token.Pg.Length;
            }
            else if (char.IsLetter(format[i]))
            {
                // .NET treats letters as format specifiers: a literal letter in the template
                // has to be escaped.
                net.Append('\\').Append(format[i]);
                i++;
            }
            else
            {
                net.Append(format[i]);
                i++;
            }
        }

        return $"FORMAT({Value(args[0])}, {ctx.Literal(net.ToString())})";
    }

    /// <summary>
    /// Builds the OVER clause from PARTITION BY, ORDER BY and the frame text copied as written,
    /// joined by spaces; a call without OVER adds nothing.
    /// </summary>
    private string Over(PgCall c)
    {
        if (c.Over == null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        if (c.Over.PartitionBy.Count > 0)
        {
            parts.Add("PARTITION BY " + string.Join(", ", c.Over.PartitionBy.Select(Value)));
        }

        if (c.Over.OrderBy.Count > 0)
        {
            parts.Add(OrderBy(c.Over.OrderBy));
        }

        if (c.Over.Frame != null)
        {
            // ROWS/RANGE clauses carry the same syntax in both languages.
            parts.Add(c.Over.Frame);
        }

        return " OVER (" + string.Join(' ', parts) + ")";
    }

    /// <summary>
    /// Example: ORDER BY x NULLS LAST becomes ORDER BY CASE WHEN x IS NULL THEN 1 ELSE 0 END, x.
    /// NULLS FIRST ascending and NULLS LAST descending already match SQL Server's order and add
    /// nothing.
    /// </summary>
    private string OrderBy(IReadOnlyList<PgOrder> order) => "ORDER BY " + string.Join(", ", order.Select(o =>
    {
        var v = Value(o.Expr);
        // SQL Server sorts NULLs first ascending and last descending; NULLS LAST ascending and
        // NULLS FIRST descending get a CASE key in front.
        var nulls = (o.Nulls, o.Descending) switch
        {
            ("last", false) => "CASE WHEN " + v + " IS NULL THEN 1 ELSE 0 END, ",
            ("first", true) => "CASE WHEN " + v + " IS NULL THEN 0 ELSE 1 END, ",
            _ => string.Empty,
        };

        return nulls + v + (o.Descending ? " DESC" : string.Empty);
    }));

    // --- query level ------------------------------------------------------------------------

    private string Query(PgQuery q, QueryContext context, IReadOnlyList<string> intoVariables = null)
    {
        // Assembles WITH, the body, then either OFFSET/FETCH or ORDER BY, then any locking note.
        // intoVariables is passed down so SELECT INTO can write its assignments.
        var sb = new System.Text.StringBuilder();
        if (q.With.Count > 0)
        {
            if (context == QueryContext.Subquery)
            {
                scope.Issues.Add("a WITH clause inside a subquery is not allowed in T-SQL; move it to the start of the statement");
            }

            // A CTE is rendered as name(columns) AS (query). A data-modifying CTE body is replaced
            // by a marker comment inside the parentheses.
            sb.Append("WITH ").Append(string.Join(", ", q.With.Select(c =>
                Q(ctx.Names.Name(c.Name)) + (c.Columns.Count == 0
                    ? string.Empty
                    : "(" + string.Join(", ", c.Columns.Select(n => Q(ctx.Names.Name(n)))) + ")")
                + " AS (" + (c.Body is PgSelectStatement s ? Query(s.Query, QueryContext.Subquery) : Unsupported("data-modifying WITH is not translated", c.Body.Source, string.Empty)) + ")")))
                .Append(' ');
        }

        var hasOrderBy = q.OrderBy.Count > 0;
        // A query that only LIMITs a plain SELECT becomes SELECT TOP: the ORDER BY stays where
        // T-SQL allows sorting (anywhere there is no OFFSET).
        var top = q.Limit != null && q.Offset == null && q.Body is PgSelectCore ? Value(q.Limit) : null;

        sb.Append(Body(q.Body, top, intoVariables));

        if (q.Offset != null || (q.Limit != null && top == null))
        {
            // ORDER BY is mandatory for OFFSET/FETCH; omitting it when Postgres had none at
            // least matches the row contents except for ties, which were unordered already.
            sb.Append(' ').Append(hasOrderBy ? OrderBy(q.OrderBy) : "ORDER BY (SELECT NULL)");
            // Example: LIMIT 10 OFFSET 20 becomes OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY; OFFSET
            // alone fetches everything after the skipped rows.
            sb.Append($" OFFSET {(q.Offset == null ? "0" : Value(q.Offset))} ROWS");
            if (q.Limit != null)
            {
                sb.Append($" FETCH NEXT {Value(q.Limit)} ROWS ONLY");
            }
        }
        else if (hasOrderBy)
        {
            // A statement or a TOP query keeps its sort; a view or subquery cannot have one.
            if (context != QueryContext.Subquery || top != null)
            {
                sb.Append(' ').Append(OrderBy(q.OrderBy));
            }
            else
            {
                sb.Append(Note("ORDER BY dropped: T-SQL views and subqueries cannot be ordered; order the outer query"));
            }
        }

        // FOR UPDATE / FOR SHARE produce only a note; the query itself is unchanged.
        if (q.LockingClause)
        {
            sb.Append(Note("FOR UPDATE / FOR SHARE dropped; use WITH (UPDLOCK) table hints"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Renders a query body: a select core, a set operation, a parenthesized query, or VALUES. INTO
    /// variables go only to the left operand of a set operation. UNION ALL stays, while INTERSECT
    /// ALL and EXCEPT ALL lose ALL with a note. A bare VALUES body selects from a derived table
    /// with columns column1..columnN.
    /// </summary>
    private string Body(PgQueryBody body, string top, IReadOnlyList<string> into)
    {
        return body switch
        {
            PgSelectCore core => Select(core, top, into),

            PgSetOp op => $"{Body(op.Left, null, into)} {op.Op.ToUpperInvariant()}"
                + (op.All ? op.Op == "union" ? " ALL" : Note(op.Op.ToUpperInvariant() + " ALL is not supported; duplicates are removed") : string.Empty)
                + " " + Body(op.Right, null, null),

            PgNestedQuery n => "(" + Query(n.Query, QueryContext.Subquery) + ")",

            PgValuesBody v => $"SELECT * FROM (VALUES {string.Join(", ", v.Rows.Select(r => "(" + string.Join(", ", r.Select(Value)) + ")"))}) AS trek_values({string.Join(", ", Enumerable.Range(1, v.Rows[0].Count).Select(i => "column" + i))})",

            _ => Unsupported("query not translated", body.GetType().Name, "SELECT NULL"),
        };
    }

    private string Select(PgSelectCore s, string top, IReadOnlyList<string> into)
    {
        var sb = new System.Text.StringBuilder("SELECT ");
        if (s.Distinct)
        {
            sb.Append("DISTINCT ");
            if (s.DistinctOn != null)
            {
                sb.Append(Note("DISTINCT ON is not supported: rewrite with ROW_NUMBER() OVER (PARTITION BY ...)").Trim()).Append(' ');
            }
        }

        if (top != null)
        {
            sb.Append($"TOP ({top}) ");
        }

        var targets = s.Targets.Select((t, i) =>
        {
            string e;
            if (t.Expr is PgStar star)
            {
                e = star.Qualifier == null ? "*" : Name(star.Qualifier) + ".*";
            }
            else
            {
                e = Value(t.Expr);
            }

            var aliasText = t.Alias == null ? string.Empty : " AS " + Q(ctx.Names.Name(t.Alias));
            return into != null && i < into.Count ? into[i] + " = " + e : e + aliasText;
        }).ToList();
        sb.Append(targets.Count == 0 ? "NULL AS trek_empty" : string.Join(", ", targets));

        if (s.From.Count > 0)
        {
            sb.Append(" FROM ").Append(string.Join(", ", s.From.Select(From)));
        }

        if (s.Where != null)
        {
            sb.Append(" WHERE ").Append(Pred(s.Where));
        }

        if (s.GroupBy.Count > 0)
        {
            // GROUP BY 2 is replaced by the second target's expression, since T-SQL has no
            // positional GROUP BY; numbers outside 1..target count are kept as values.
            sb.Append(" GROUP BY ").Append(string.Join(", ", s.GroupBy.Select(g =>
                g is PgLiteral { Kind: LiteralKind.Number } n && int.TryParse(n.Value, out var p) && p >= 1 && p <= s.Targets.Count
                    ? Value(s.Targets[p - 1].Expr)
                    : Value(g))));
        }

        if (s.Having != null)
        {
            sb.Append(" HAVING ").Append(Pred(s.Having));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds " AS alias(col1, col2)" for derived tables and function sources; either part is left
    /// out when absent.
    /// </summary>
    private string AliasText(string alias, IReadOnlyList<string> columns)
        => (alias == null ? string.Empty : " AS " + Q(ctx.Names.Name(alias)))
            + (columns.Count == 0 ? string.Empty : "(" + string.Join(", ", columns.Select(c => Q(ctx.Names.Name(c)))) + ")");

    /// <summary>
    /// Renders one FROM item. Column aliases on a plain table are dropped with an issue. A subquery
    /// or VALUES source without an alias gets trek_sub or trek_values, since T-SQL requires a
    /// derived table to be named. VALUES without column aliases gets column1..columnN.
    /// </summary>
    private string From(PgFrom f)
    {
        switch (f)
        {
            case PgTableRef t:
                if (t.ColumnAliases.Count > 0)
                {
                    scope.Issues.Add("column aliases on table " + string.Join('.', t.Name.Parts) + " are not supported; they were dropped");
                }

                return Table(t.Name) + (t.Alias == null ? string.Empty : " AS " + Q(ctx.Names.Name(t.Alias)));

            case PgSubqueryRef s:
                return "(" + Query(s.Query, QueryContext.Subquery) + ")" + AliasText(s.Alias ?? "trek_sub", s.ColumnAliases);

            case PgValuesRef v:
            {
                var values = "(VALUES " + string.Join(", ", v.Rows.Select(r => "(" + string.Join(", ", r.Select(Value)) + ")")) + ")";
                return values + AliasText(v.Alias ?? "trek_values", v.ColumnAliases.Count > 0 ? v.ColumnAliases : Enumerable.Range(1, v.Rows[0].Count).Select(i => "column" + i).ToList());
            }

            case PgFunctionRef r:
                return FunctionSource(r);

            case PgJoin j:
                return Join(j);

            default:
                return Unsupported("FROM item not translated", f.GetType().Name, string.Empty);
        }
    }

    /// <summary>
    /// Translates a set-returning function in FROM. Example: generate_series(1, 5) AS g(n) becomes
    /// (SELECT value AS n FROM GENERATE_SERIES(1, 5)) AS g, where the column defaults to the alias.
    /// unnest(string_to_array(s, ',')) becomes STRING_SPLIT the same way. User functions are called
    /// directly as table functions, and anything else becomes a placeholder subquery.
    /// </summary>
    private string FunctionSource(PgFunctionRef fn)
    {
        var name = fn.Call.Function.Last.ToLowerInvariant();
        var alias = fn.Alias ?? name;
        var column = fn.ColumnAliases.Count > 0 ? fn.ColumnAliases[0] : alias;

        if (name == "generate_series" && fn.Call.Function.Parts.Count == 1)
        {
            // T-SQL's GENERATE_SERIES returns a single column "value".
            var args = fn.Call.Args.Select(Value).ToList();
            return $"(SELECT value AS {Q(ctx.Names.Name(column))} FROM GENERATE_SERIES({string.Join(", ", args)})) AS {Q(ctx.Names.Name(alias))}";
        }

        if (name == "unnest" && fn.Call.Args is { Count: 1 } && fn.Call.Args[0] is PgCall
            {
                Function.Last: "string_to_array"
            } sta)
        {
            // A separator-string input is the only unnest shape SQL Server can represent at all.
            return $"(SELECT value AS {Q(ctx.Names.Name(column))} FROM STRING_SPLIT({Value(sta.Args[0])}, {Value(sta.Args[1])})) AS {Q(ctx.Names.Name(alias))}";
        }

        if (fn.Call.Function.Parts.Count > 1 || UserFunctions.Contains(name))
        {
            // A user-defined set-returning function: called as the converted table-valued
            // function with the same alias and column names.
            return Call(fn.Call) + AliasText(alias, fn.ColumnAliases);
        }

        return Unsupported("set-returning function " + name + "() is not translated", Show(fn.Call), "(SELECT NULL AS trek_unsupported)")
            + " AS " + Q(ctx.Names.Name(alias));
    }

    /// <summary>
    /// Translates a join. LATERAL turns into APPLY and USING turns into ON equalities. A join
    /// without ON or USING becomes ON 1 = 1, and NATURAL is only reported.
    /// </summary>
    private string Join(PgJoin j)
    {
        if (j.Natural)
        {
            scope.Issues.Add("NATURAL JOIN: write the join condition out");
        }

        // LATERAL becomes T-SQL's APPLY operators; a subquery reference carries its alias and
        // column aliases directly, and a set-returning function carries its own AS column list.
        var lateral = j.Right is PgSubqueryRef { Lateral: true } or PgFunctionRef { Lateral: true };
        if (lateral)
        {
            // A left lateral join becomes OUTER APPLY, keeping left rows with no match; other
            // kinds become CROSS APPLY. Any ON condition other than TRUE is not written, only
            // reported.
            var apply = j.Kind == "left" ? "OUTER APPLY" : "CROSS APPLY";
            if (j.On != null && j.On is not PgLiteral { Kind: LiteralKind.True })
            {
                // APPLY has no ON: the condition is dropped and reported.
                scope.Issues.Add("LATERAL join condition moved into APPLY: check it");
            }

            return $"{From(j.Left)} {apply} {From(j.Right)}";
        }

        var kind = j.Kind switch
        {
            "left" => "LEFT JOIN",
            "right" => "RIGHT JOIN",
            "full" => "FULL JOIN",
            "cross" => "CROSS JOIN",
            _ => "JOIN",
        };

        if (j.Kind == "cross")
        {
            return From(j.Left) + " CROSS JOIN " + From(j.Right);
        }

        string on;
        if (j.On != null)
        {
            on = Pred(j.On);
        }
        else if (j.Using.Count > 0)
        {
            // Example: a JOIN b USING (id) gives a.id = b.id with quoted mapped names. When either
            // side has no usable name, the condition is replaced by 1 = 1 with a marker.
            var left = RefName(j.Left);
            var right = RefName(j.Right);
            on = left == null || right == null
                // A side without a usable name cannot qualify the USING columns; the conditions
                // have to be written out instead.
                ? Unsupported("JOIN ... USING with a complex left side: write the ON condition out", "USING (" + string.Join(", ", j.Using) + ")", "1 = 1")
                : string.Join(" AND ", j.Using.Select(c => $"{left}.{Q(ctx.Names.Name(c))} = {right}.{Q(ctx.Names.Name(c))}"));
        }
        else
        {
            on = "1 = 1";
        }

        return $"{From(j.Left)} {kind} {From(j.Right)} ON {on}";
    }

    /// <summary>
    /// Picks the name that qualifies USING columns: an alias, else the table name. For a join on
    /// the left side it takes that join's right-hand name, and only if that join itself used USING;
    /// anything else gives null.
    /// </summary>
    private string RefName(PgFrom f) => f switch
    {
        PgTableRef t => t.Alias == null ? Table(t.Name) : Q(ctx.Names.Name(t.Alias)),
        PgSubqueryRef s when s.Alias != null => Q(ctx.Names.Name(s.Alias)),
        PgJoin j => RefName(j.Right) is { } r && j.Using.Count > 0 ? r : null,
        _ => null,
    };

    // Collects output lines at the current indentation; the row-count marker line becomes a
    // capture of @@ROWCOUNT only when the routine reads it.
    private sealed class Writer
    {
        /// <summary>
        /// Lines are stored already indented; Render only decides what to do with marker lines.
        /// </summary>
        private readonly List<string> lines = new();
        /// <summary>
        /// Depth starts at 1 so the body sits one level (four spaces) inside the routine's BEGIN.
        /// </summary>
        private int depth = 1;

        public int Count => lines.Count;

        /// <summary>
        /// Multi-line text, such as a note or commented source, is split so every physical line
        /// gets the current indentation.
        /// </summary>
        public void Line(string text)
        {
            foreach (var line in text.Split('\n'))
            {
                lines.Add(new string(' ', depth * 4) + line);
            }
        }

        public void Indent() => depth++;

        public void Outdent() => depth--;

        public string Render(bool rowCount)
        {
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                if (line.Contains(RowCountMarker, System.StringComparison.Ordinal))
                {
                    if (rowCount)
                    {
                        sb.Append(line.Replace(RowCountMarker, "SET @trek_rowcount = @@ROWCOUNT;", System.StringComparison.Ordinal)).Append('\n');
                    }
                }
                else
                {
                    sb.Append(line).Append('\n');
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Label is the PostgreSQL loop label or null. ContinuePrelude is written before CONTINUE (the
    /// increment or FETCH), and ExitLabel is the GOTO target placed after the loop.
    /// </summary>
    private sealed record LoopFrame(string Label, string ContinuePrelude, string ExitLabel);

    // Per-routine translation state.
    private sealed class Scope
    {
        /// <summary>
        /// One Scope exists per translated object or expression; its owner names it in reported
        /// issues.
        /// </summary>
        public Scope(string owner)
        {
            Owner = owner;
        }

        public string Owner { get; }

        /// <summary>
        /// Issues in the order raised, repeats allowed; Code and Flush remove duplicates when
        /// reporting.
        /// </summary>
        public List<string> Issues { get; } = new();

        /// <summary>
        /// Maps PostgreSQL variable and parameter names, case-insensitively, to their T-SQL name
        /// and mapped type.
        /// </summary>
        public Dictionary<string, (string Name, string Type)> Variables { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parameter names in declaration order; $n reads entry n - 1.
        /// </summary>
        public List<string> Positional { get; } = new();

        /// <summary>
        /// Maps record names (new, old, declared records, FOR loop records) to field name, variable
        /// name and type; fields can be added while translating.
        /// </summary>
        public Dictionary<string, Dictionary<string, (string Name, string Type)>> Records { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// DECLARE lines hoisted to the top of the routine body by Declarations(); repeats are
        /// removed there.
        /// </summary>
        public List<string> Declarations { get; } = new();

        public bool UsesRowCount { get; set; }

        /// <summary>
        /// In statement triggers, maps REFERENCING aliases to inserted or deleted.
        /// </summary>
        public Dictionary<string, string> TransitionTables { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replacement text for TG_OP, TG_TABLE_NAME and the other TG_* names, filled only by
        /// Trigger.
        /// </summary>
        public Dictionary<string, string> TriggerValues { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// NEW fields assigned in a row trigger's body; each one appears in the write-back UPDATE.
        /// </summary>
        public HashSet<string> AssignedNew { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One of expression, view, procedure, inline, tvf, scalar, trigger_statement or
        /// trigger_row. Return, Raise, Name and several statement cases branch on these exact
        /// strings.
        /// </summary>
        public string Kind { get; set; } = "expression";

        /// <summary>
        /// One counter is shared by loop exit labels, cursors and OUTPUT table variables, so their
        /// generated names never repeat within one object.
        /// </summary>
        public int Counter { get; set; }
    }
}
