/*
 * Translates MySQL expressions, predicates and stored objects into PostgreSQL text, and reports
 * anything it cannot carry across as an issue on the shared conversion context. Expressions and
 * views are parsed by PgParser in MySQL mode and printed by SqlPrinter, which adds each
 * unsupported construct to a list. Each method removes duplicates from that list before it reports
 * the entries under the owning object's name. Intermediate yields the objects to create in the
 * target: a view without its check option, or a commented-out view when parsing fails. Code yields
 * the final file, made of a header, the body and the issues.
 */
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Conversion.Sqlite;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.MySql;

/// <summary>
/// Translates MySQL into PostgreSQL. Views are parsed and printed again for PostgreSQL;
/// procedures, functions and triggers are carried over commented out and reported for a rewrite.
///
/// A 0 or 1 default on a boolean or bit column becomes <c>true</c>/<c>false</c>.
/// Anything the parser rejects is carried over as the MySQL expression and reported.
/// </summary>
internal sealed class MySqlToPgTranslator : IIntermediateTranslator
{
    private readonly ConversionContext ctx;

    public MySqlToPgTranslator(ConversionContext ctx)
    {
        this.ctx = ctx;
    }

    public string Expression(string expression, ExpressionSite site) =>
        Translate(expression, site, predicate: false);

    public string Predicate(string predicate, ExpressionSite site) => Translate(predicate, site, predicate: true);

    /// <summary>
    /// A parse failure is not thrown to the caller. The result becomes "true" for a predicate or
    /// "NULL" for an expression, followed by the original text in a review comment.
    /// </summary>
    private string Translate(string text, ExpressionSite site, bool predicate)
    {
        var unsupported = new List<string>();
        string result;
        try
        {
            var expr = new PgParser(text, ParseMode.MySql).ExpressionOnly();
            result = new SqlPrinter(ctx, unsupported).Expr(expr);
            // This applies only to defaults, never to predicates, and only when the target type is
            // boolean or bit. For example, a printed "1" on a boolean column becomes "true". A
            // value such as "2" is left as printed.
            if (!predicate && site.TargetType is { } type &&
                (type.Equals("boolean", StringComparison.OrdinalIgnoreCase) ||
                 type.Equals("bit", StringComparison.OrdinalIgnoreCase)) && result is "0" or "1")
            {
                result = result == "1" ? "true" : "false";
            }
        }
        catch (PgParseException error)
        {
            unsupported.Add("could not parse " + text + ": " + error.Message);
            result = (predicate ? "true " : "NULL ") + Review.Comment("could not translate", text);
        }

        // Removing duplicates means a construct that repeats inside one expression is reported
        // once.
        foreach (var message in unsupported.Distinct())
        {
            ctx.Issue(site.Owner, message);
        }

        return result;
    }

    /// <summary>
    /// Returns at most one object. It returns an empty list for procedures, functions and triggers,
    /// which are only reported.
    /// </summary>
    public IReadOnlyList<PortableCode> Intermediate(
        PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var unsupported = new List<string>();
        var produced = new List<PortableCode>();
        // View returns null when parsing fails, so this pattern match is what separates a parsed
        // view from an unparseable one.
        if (code.Kind == PortableCodeKind.View && View(code, unsupported) is (var name, var columns, var query, var check))
        {
            if (check is not null)
            {
                // The intermediate view is written without its check option, so the review says so.
                unsupported.Add("WITH CHECK OPTION was dropped");
            }

            produced.Add(new PortableCode(PortableCodeKind.View, ctx.TargetName(code.Name),
                $"CREATE VIEW {name}{columns} AS\n{query};") { Language = "sql" });
        }
        else if (code.Kind == PortableCodeKind.View)
        {
            // Carries the untranslated view over under its target name, with the body commented
            // out for a rewrite.
            produced.Add(code with
            {
                Name = ctx.TargetName(code.Name),
                Definition = Review.CommentedOut(code.Definition,
                    Review.Comment("not translated; rewrite it for PostgreSQL")),
            });
        }
        else
        {
            unsupported.Add(NotTranslated(code));
        }

        foreach (var message in unsupported.Distinct())
        {
            ctx.Issue(code.Name.ToString(), message);
        }

        return produced;
    }

    public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var unsupported = new List<string>();
        string body;
        if (code.Kind == PortableCodeKind.View && View(code, unsupported) is (var name, var columns, var query, var check))
        {
            var checkOption = check is null ? string.Empty : "\nWITH " + check + " CHECK OPTION";
            body = $"CREATE OR REPLACE VIEW {name}{columns} AS\n{query}{checkOption};\n";
        }
        else
        {
            if (code.Kind != PortableCodeKind.View)
            {
                unsupported.Add(NotTranslated(code));
            }

            body = Review.CommentedOut(code.Definition,
                Review.Comment("not translated; rewrite it for PostgreSQL"));
        }

        // The list is made distinct once, so the reported issues, the file header and the returned
        // TranslatedCode all see the same entries.
        unsupported = [.. unsupported.Distinct()];
        foreach (var message in unsupported)
        {
            ctx.Issue(code.Name.ToString(), message);
        }

        var target = ctx.TargetName(code.Name);
        // Any kind that is not a view, procedure or trigger goes to "functions".
        var directory = code.Kind switch
        {
            PortableCodeKind.View => "views",
            PortableCodeKind.Procedure => "procedures",
            PortableCodeKind.Trigger => "triggers",
            _ => "functions",
        };
        // The file is named "schema.name.sql" after the target name. The body is trimmed and ends
        // with exactly one newline.
        return new TranslatedCode(code, directory, target.Schema + "." + target.Name + ".sql",
            SqliteToPgTranslator.Header(ctx.SourceDisplay, code, unsupported) + body.TrimEnd() + "\n",
            unsupported);
    }

    private string NotTranslated(PortableCode code) =>
        ctx.SourceDisplay + " " + code.Kind.ToString().ToLowerInvariant() + " not translated; rewrite it for PostgreSQL";

    /// <summary>
    /// Returns the qualified view name, a column list such as " (a, b)" or an empty string, the
    /// printed query, and the raw check option text. It returns null after recording the parse
    /// error in the issues list.
    /// </summary>
    private (string Name, string Columns, string Body, string? CheckOption)? View(
        PortableCode code, List<string> issues)
    {
        try
        {
            var view = new PgParser(code.Definition, ParseMode.MySql).MySqlView();
            var columns = view.Columns.Count == 0 ? string.Empty :
                " (" + string.Join(", ", view.Columns.Select(ctx.Ident)) + ")";
            return (ctx.Qualified(code.Name), columns,
                new SqlPrinter(ctx, issues).Query(view.Query), view.CheckOption);
        }
        catch (PgParseException error)
        {
            issues.Add("could not parse: " + error.Message);
            return null;
        }
    }
}
