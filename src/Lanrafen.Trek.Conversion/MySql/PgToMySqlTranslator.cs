/*
 * Translates PostgreSQL expressions, predicates and views into MySQL text. Procedure, function and
 * trigger bodies are carried over commented out and reported. Each translation parses the text
 * with PgParser in non-MySQL mode and prints it through SqlPrinter, which collects the unsupported
 * constructs. Those constructs are made distinct and reported on the conversion context under the
 * owner's name. A parse failure becomes a placeholder value followed by the original text in a
 * review comment.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Conversion.Sqlite;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.MySql;

/// <summary>
/// Translates PostgreSQL code for MySQL. Expressions and views go through the shared
/// PostgreSQL parser and the printer in <see cref="SqlPrinter"/>. Procedure, function and
/// trigger bodies stay commented out for the rewrite, and every unsupported construct is counted
/// so the review knows exactly where the human's hands are needed.
/// </summary>
internal sealed class PgToMySqlTranslator : ITranslator
{
    private readonly ConversionContext ctx;

    public PgToMySqlTranslator(ConversionContext ctx)
    {
        this.ctx = ctx;
    }

    public string Expression(string expression, ExpressionSite site)
    {
        var result = Translate(expression, site.Owner, "NULL");
        // A CURRENT_TIMESTAMP default on a datetime(n) or timestamp(n) column takes the same
        // fractional-second precision n in MySQL.
        if (result == "CURRENT_TIMESTAMP" && site.TargetType is { } type)
        {
            // Only precisions 1 to 6 match. For example, "timestamp(3)" gives
            // CURRENT_TIMESTAMP(3), while "datetime(0)" or a plain "datetime" leaves the default
            // unchanged.
            var precision = Regex.Match(type,
                @"^\s*(?:datetime|timestamp)\s*\(\s*(?<p>[1-6])\s*\)", RegexOptions.IgnoreCase);
            if (precision is not null && precision.Success)
            {
                result = "CURRENT_TIMESTAMP(" + precision.Groups["p"].Value + ")";
            }
        }

        return result;
    }

    public string Predicate(string predicate, ExpressionSite site) => Translate(predicate, site.Owner, "TRUE");

    /// <summary>
    /// placeholder is "NULL" for defaults and "TRUE" for predicates. It comes before the review
    /// comment when the text cannot be parsed.
    /// </summary>
    private string Translate(string text, string owner, string placeholder)
    {
        var unsupported = new List<string>();
        string result;
        try
        {
            result = new SqlPrinter(ctx, unsupported).Expr(new PgParser(text, false).ExpressionOnly());
        }
        catch (PgParseException error)
        {
            unsupported.Add("could not parse " + text + ": " + error.Message);
            result = placeholder + " " + Review.Comment("could not translate", text);
        }

        foreach (var message in unsupported.Distinct())
        {
            ctx.Issue(owner, message);
        }

        return result;
    }

    public TranslatedCode Code(PortableCode code, IReadOnlyList<PortableCode> all)
    {
        var unsupported = new List<string>();
        string body;
        if (code.Kind == PortableCodeKind.View)
        {
            try
            {
                // A parse error in the view query is caught here, and the view falls back to its
                // commented-out definition.
                body = View(code, unsupported);
            }
            catch (PgParseException error)
            {
                unsupported.Add("could not parse: " + error.Message);
                body = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for " + ctx.TargetDisplay));
            }
        }
        else
        {
            unsupported.Add(code.Kind.ToString().ToLowerInvariant() + " not translated; rewrite it for " + ctx.TargetDisplay);
            body = Review.CommentedOut(code.Definition, Review.Comment("not translated; rewrite it for " + ctx.TargetDisplay));
        }

        // The list is made distinct once, so the reported issues, the header and the returned
        // record all match.
        unsupported = [.. unsupported.Distinct()];
        foreach (var message in unsupported)
        {
            ctx.Issue(code.Name.ToString(), message);
        }

        var name = ctx.TargetName(code.Name);
        var directory = code.Kind switch
        {
            PortableCodeKind.View => "views",
            PortableCodeKind.Procedure => "procedures",
            PortableCodeKind.Trigger => "triggers",
            _ => "functions",
        };
        // Unlike the schema-qualified object name in the body, the file name uses only the target
        // name part, as in "name.sql".
        return new TranslatedCode(code, directory, name.Name + ".sql",
            SqliteToPgTranslator.Header("PostgreSQL", code, unsupported) + body.TrimEnd() + "\n", unsupported);
    }

    /// <summary>
    /// Splits off the CREATE [OR REPLACE] [MATERIALIZED] VIEW name (columns) AS header with a
    /// regex, so only the query goes to the parser. If the header does not match, the whole
    /// definition is parsed as a query.
    /// </summary>
    private string View(PortableCode code, List<string> issues)
    {
        var createMatch = Regex.Match(code.Definition,
            @"\ACREATE\s+(?:OR\s+REPLACE\s+)?(?<mat>MATERIALIZED\s+)?VIEW\s+(?<name>(?:""[^""]*""|[^\s(])+)\s*" +
            @"(?:\((?<cols>[^)]*)\))?\s+AS\s*\n?",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var query = new PgParser(createMatch.Success
            ? code.Definition[(createMatch.Index + createMatch.Length)..]
            : code.Definition, false).QueryOnly();
        var materialized = createMatch.Success && createMatch.Groups["mat"].Success;
        if (materialized)
        {
            issues.Add("materialized view became a plain view (" + ctx.TargetDisplay + " has no materialized views)");
        }

        var name = ctx.Qualified(code.Name);
        // Each column in the header's list is trimmed, stripped of double quotes and rendered
        // again through ctx.Ident. For example, a list of "a" and b comes out as " (" plus the two
        // rendered names plus ")".
        var columns = createMatch.Success && createMatch.Groups["cols"].Success
            ? " (" + string.Join(", ", createMatch.Groups["cols"].Value.Split(',').Select(c => ctx.Ident(c.Trim().Trim('"')))) + ")"
            : string.Empty;
        // Always emits CREATE OR REPLACE VIEW with the qualified name, whether or not the source
        // used OR REPLACE.
        return $"CREATE OR REPLACE VIEW {name}{columns} AS\n{new SqlPrinter(ctx, issues).Query(query)};\n";
    }
}
