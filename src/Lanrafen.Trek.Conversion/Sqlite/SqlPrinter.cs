/*
 * Turns the parsed PostgreSQL expression tree into SQL text for the target dialect named by the
 * conversion context. Expr dispatches on the node type and hands calls, binaries, LIKE-style
 * matches and ANY/ALL comparisons to helpers, which recurse back into Expr for their operands.
 * Names and tables resolve through Name and Table, which check the caller-filled replacement maps
 * first and the temporary alias map second. Constructs the target cannot express go through
 * Unsupported or Note, which append to the shared issues list and attach a review comment to the
 * output. The dialect flags are fixed once, in the constructor.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Conversion.PgToTSql;

namespace Lanrafen.Trek.Conversion.Sqlite;

/// <summary>
/// Prints the language-neutral PostgreSQL expression tree in the shape of the chosen target: PostgreSQL, SQLite, or MySQL.
/// Pieces with no counterpart in the target are dropped, noted in the issues list, and marked with a SQL comment so a reviewer can decide.
/// </summary>
internal sealed partial class SqlPrinter
{
    private ConversionContext ctx;
    private readonly List<string> issues;
    /// <summary>
    /// toMariaDb is only true when toMySql is also true; fromMySql is only true for a MySQL source
    /// printed as PostgreSQL.
    /// </summary>
    private readonly bool toSqlite, toMySql, toMariaDb, fromMySql, toPg;
    /// <summary>
    /// Maps a dropped SQLite table alias to the printed table; an entry lives only while
    /// WithoutTargetAlias runs its print callback.
    /// </summary>
    private readonly Dictionary<string, string> targetAliases = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> inlining = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The context and the issues list are shared with the caller, so every recorded issue stays
    /// visible to it after printing.
    /// </summary>
    public SqlPrinter(ConversionContext ctx, List<string> issues)
    {
        this.ctx = ctx; this.issues = issues;
        toSqlite = ctx.Target == Dialect.Sqlite; toMySql = ctx.Target == Dialect.MySql;
        toMariaDb = ctx.Target == Dialect.MySql && ctx.TargetMariaDb;
        fromMySql = ctx.Source == Dialect.MySql && ctx.Target == Dialect.PostgreSql; toPg = ctx.Target == Dialect.PostgreSql;
    }
    private string TargetDisplay => ctx.TargetDisplay;
    private string SourceDisplay => ctx.SourceDisplay;

    /// <summary>
    /// Keyed by bare, unqualified table names only, because Table checks it only for one-part
    /// names.
    /// </summary>
    public Dictionary<string, string> TableReplacements { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys can be a bare name, a two-part "a.b" name or a parameter written as "$n", matching the
    /// lookups in Name and Expr.
    /// </summary>
    public Dictionary<string, string> NameReplacements { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gives print the alias suffix to append. On SQLite with an alias, the suffix is empty and
    /// alias.column references print as table.column instead.
    /// </summary>
    private string WithoutTargetAlias(string? alias, PgName table, Func<string, string> print)
    {
        if (!(toSqlite && alias != null)) return print(alias == null ? string.Empty : " AS " + ctx.Ident(alias));   // keep the alias when the target accepts it
        // The entry must exist before print runs so that Name can rewrite alias-qualified columns;
        // finally removes it even when print throws.
        targetAliases[alias] = Table(table);
        try { return print(string.Empty); } finally { targetAliases.Remove(alias); }
    }

    /// <summary>
    /// Records the reason and the shortened original, then returns the placeholder followed by the
    /// review comment. An empty placeholder yields only the comment.
    /// </summary>
    private string Unsupported(string why, string original, string placeholder = "NULL")
    {
        issues.Add($"{why}: {Collapse(original)}");
        return (placeholder.Length == 0 ? string.Empty : placeholder + " ") + Review.Comment(why, original);
    }

    private string Note(string message) { issues.Add(message); return " " + Review.Comment(message); }

    /// <summary>
    /// Squeezes whitespace runs to one space and caps the result at 120 characters, e.g. a
    /// 200-character query becomes its first 117 characters plus "...".
    /// </summary>
    private static string Collapse(string text)
    {
        string one = Regex.Replace(text, @"\s+", " ").Trim();
        return one.Length <= 120 ? one : one[..117] + "...";
    }

    /// <summary>
    /// Builds readable text for messages only, not target SQL: string literals are not escaped, and
    /// other nodes show their type name without "Pg", e.g. "Array".
    /// </summary>
    private static string Show(PgNode node) => node switch
    {
        PgName name => string.Join('.', name.Parts),
        PgLiteral literal => literal.Kind == LiteralKind.String ? "'" + literal.Value + "'" : literal.Value,
        PgCall call => string.Join('.', call.Function.Parts) + "(" + string.Join(", ", call.Args.Select(Show)) + ")",
        PgBinary binary => $"{Show(binary.Left)} {binary.Op} {Show(binary.Right)}",
        PgCast cast => $"CAST({Show(cast.Operand)} AS {cast.Type})",
        PgStatement statement => statement.Source,
        _ => node.GetType().Name.Replace("Pg", string.Empty, StringComparison.Ordinal)
    };

    /// <summary>
    /// Outside MySQL, single quotes are doubled, so O'Brien prints as 'O''Brien'.
    /// </summary>
    private string Lit(string text)
        => toMySql ? ConversionContext.MySqlLiteral(text) : "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Reads the text of a string literal, also through a cast or a "(" call, which stands for
    /// parentheses; anything else gives null.
    /// </summary>
    internal static string? StringArg(PgExpr e) => e switch
    {
        PgLiteral { Kind: LiteralKind.String } l => l.Value,
        (PgCast { Operand: PgLiteral { Kind: LiteralKind.String } l }) => l.Value,
        (PgCall { Function.Parts: [{ } fn] } c) when fn == "(" => StringArg(c.Args[0]),
        _ => null
    };

    private static PgExpr Unparen(PgExpr e) => e is PgCall { Function.Parts: [var fn] } c && fn == "(" ? Unparen(c.Args[0]) : e;

    /// <summary>
    /// A one-part name is looked up in TableReplacements first. Qualified names keep only their
    /// last two parts as schema and table.
    /// </summary>
    public string Table(PgName name)
    {
        if (name.Parts.Count == 1 && TableReplacements.TryGetValue(name.Last, out string? replacement))
            return replacement;

        // An unqualified name is fully qualified with the default schema when coming from MySQL;
        // otherwise only the quoted target table name is printed.
        if (name.Parts.Count < 2) return fromMySql ? ctx.Qualified(new(ctx.Schema.DefaultSchema, name.Last)) : ctx.Quote(ctx.TargetName(ctx.Schema.DefaultSchema, name.Last).Name);
        return ctx.Qualified(new(name.Parts[^2], name.Last));
    }

    /// <summary>
    /// Resolution order is bare replacement, two-part replacement, SQLite alias rewrite, NEW/OLD
    /// trigger row, three-or-more-part column, and plain quoting; the first match wins.
    /// </summary>
    private string Name(PgName n)
    {
        if (n.Parts.Count == 1 && NameReplacements.TryGetValue(n.Last, out string? replacement))
            return replacement;

        if (n.Parts.Count == 2 && NameReplacements.TryGetValue(n.Parts[0] + "." + n.Parts[1], out string? qualified))
            return qualified;

        // Used only while WithoutTargetAlias holds the alias, e.g. t.id becomes the printed table
        // name followed by .id.
        if (n.Parts.Count == 2 && targetAliases.TryGetValue(n.Parts[0], out string? table)) return table + "." + ctx.Ident(n.Parts[1]);
        if (n.Parts.Count == 2 && (n.Parts[0].Equals("new", StringComparison.OrdinalIgnoreCase) || n.Parts[0].Equals("old", StringComparison.OrdinalIgnoreCase)))
        {
            // Only the column is quoted; NEW or OLD stays a bare keyword.
            return n.Parts[0].ToUpperInvariant() + "." + ctx.Ident(n.Parts[1]);
        }

        // For a.b.c.d, parts b and c become the qualified table and d the column, so anything
        // before those three parts is dropped.
        if (n.Parts.Count >= 3)
            return ctx.Qualified(new(n.Parts[^3], n.Parts[^2])) + "." + ctx.Ident(n.Last);

        // A part that is a TableReplacements key stays unquoted.
        return string.Join('.', n.Parts.Select(p => TableReplacements.ContainsKey(p) ? p : ctx.Ident(p)));
    }

    /// <summary>
    /// Guarded arms must stay before their fallbacks, since the first match wins. Parameters print
    /// as ?n on SQLite and as $n elsewhere. On MySQL, IS NOT DISTINCT FROM becomes &lt;=&gt; and IS
    /// DISTINCT FROM becomes NOT (&lt;=&gt;). On SQLite they become IS NOT and IS. On SQLite, AT
    /// TIME ZONE 'utc' turns now-like calls into CURRENT_TIMESTAMP and wraps anything else in
    /// datetime(). Other zones, and subscripts outside PostgreSQL, reach the Unsupported default.
    /// </summary>
    public string Expr(PgExpr e) => e switch
    {
        PgName name => Name(name),
        PgStar { Qualifier: not null } star => Name(star.Qualifier) + ".*",
        PgStar => "*",
        PgParam param => NameReplacements.TryGetValue($"${param.Index}", out var value) ? value : (toSqlite ? $"?{param.Index}" : $"${param.Index}"),

        PgCall call => Call(call),
        PgBinary binary => Binary(binary),
        PgUnary unary => unary.Op == "not" ? "NOT " + Expr(unary.Operand) : unary.Op + Expr(unary.Operand),
        PgCast cast => Cast(cast),
        PgTypedLiteral typed => TypedLiteral(typed),

        PgCase kase =>
            "CASE " + (kase.Input == null ? string.Empty : Expr(kase.Input) + " ")
            + string.Concat(kase.Whens.Select(w => $"WHEN {Expr(w.Cond)} THEN {Expr(w.Result)} "))
            + (kase.Else == null ? string.Empty : "ELSE " + Expr(kase.Else) + " ")
            + "END",

        PgIs predicate =>
            Expr(predicate.Operand) + " IS " + (predicate.Not ? "NOT " : string.Empty) + predicate.What.ToUpperInvariant(),
        PgIsDistinct distinct when toMySql =>
            distinct.Not ? Expr(distinct.Left) + " <=> " + Expr(distinct.Right) : $"NOT ({Expr(distinct.Left)} <=> {Expr(distinct.Right)})",
        PgIsDistinct distinct => toSqlite
            ? Expr(distinct.Left) + " IS " + (distinct.Not ? string.Empty : "NOT ") + Expr(distinct.Right)
            : $"{Expr(distinct.Left)} IS {(distinct.Not ? "NOT " : string.Empty)}DISTINCT FROM {Expr(distinct.Right)}",
        PgBetween between => $"{Expr(between.Operand)} {(between.Not ? "NOT " : string.Empty)}BETWEEN {Expr(between.Low)} AND {Expr(between.High)}",
        PgInList inList => $"{Expr(inList.Operand)} {(inList.Not ? "NOT " : string.Empty)}IN ({string.Join(", ", inList.Values.Select(Expr))})",
        PgInQuery inQuery => $"{Expr(inQuery.Operand)} {(inQuery.Not ? "NOT " : string.Empty)}IN ({Query(inQuery.Query)})",
        PgLike like => Like(like),
        PgExists exists => "EXISTS (" + Query(exists.Query) + ")",
        PgSubquery subquery => "(" + Query(subquery.Query) + ")",
        PgQuantified q => Quantified(q),

        PgArray array when toPg => "ARRAY[" + string.Join(", ", array.Elements.Select(Expr)) + "]",
        PgArray array when toMySql => "JSON_ARRAY(" + string.Join(", ", array.Elements.Select(Expr)) + ")" + Note($"an array became a JSON array (JSON_ARRAY)"),
        PgArray array => "json_array(" + string.Join(", ", array.Elements.Select(Expr)) + ")" + Note($"an array became a JSON array (json_array)"),
        PgSubscript subscript when toPg => Expr(subscript.Operand) + "[" + Expr(subscript.Index) + "]",
        PgRow row when toPg => "ROW(" + string.Join(", ", row.Fields.Select(Expr)) + ")",
        PgRow row => "(" + string.Join(", ", row.Fields.Select(Expr)) + ")",
        PgExtract extract when toSqlite => Strftime(extract.Field, Expr(extract.Source)),
        PgExtract extract when toMySql => MySqlExtract(extract.Field, Expr(extract.Source)),
        PgExtract extract when !fromMySql => $"EXTRACT({extract.Field} FROM {Expr(extract.Source)})",
        PgExtract extract => ExtractFromMySql(extract.Field, extract.Source),
        PgAtTimeZone atZone when toPg => $"({Expr(atZone.Operand)} AT TIME ZONE {Expr(atZone.Zone)})",
        PgAtTimeZone atZone when toMySql => AtTimeZoneToMySql(atZone),
        PgAtTimeZone atZone when StringArg(atZone.Zone)?.Equals("utc", StringComparison.OrdinalIgnoreCase) == true
            => Unparen(atZone.Operand) is PgCall { Function.Last: "now" or "current_timestamp" or "transaction_timestamp" or "statement_timestamp" or "clock_timestamp" }
                ? "CURRENT_TIMESTAMP"
                : "datetime(" + Expr(atZone.Operand) + ")",
        PgCollate collate when toSqlite && collate.Collation.Trim('"').ToUpperInvariant() is "NOCASE" or "BINARY" or "RTRIM"
            => Expr(collate.Operand) + " COLLATE " + collate.Collation.Trim('"').ToUpperInvariant(),
        PgCollate collate when toMySql => Expr(collate.Operand) + Note($"COLLATE {collate.Collation} was dropped (PostgreSQL collations have no {TargetDisplay} counterpart)"),
        PgCollate collate when toPg && collate.Collation.Trim('"').Equals("NOCASE", StringComparison.OrdinalIgnoreCase)
            => "lower(" + Expr(collate.Operand) + ")" + Note("COLLATE NOCASE became lower(): compare lower-cased text"),
        PgCollate collate => Expr(collate.Operand),
        PgLiteral literal => literal.Kind switch
        {
            LiteralKind.String => Lit(literal.Value),
            LiteralKind.Null => "NULL",
            LiteralKind.True => toMySql ? "TRUE" : "true",
            LiteralKind.False => toMySql ? "FALSE" : "false",
            LiteralKind.Default => "DEFAULT",
            _ => literal.Value
        },
        _ => Unsupported("expression not translated", Show(e))
    };

    /// <summary>
    /// Only = ANY and &lt;&gt; ALL are rewritten to IN or NOT IN, e.g. x = ANY(ARRAY[1,2]) becomes
    /// x IN (1, 2). Anything else becomes the placeholder true.
    /// </summary>
    private string Quantified(PgQuantified q)
    {
        // && binds tighter, so MySQL keeps ANY/ALL only with a subquery, while PostgreSQL keeps
        // the array form too.
        if (toPg || toMySql && q.Query != null)
            return $"{Expr(q.Left)} {q.Op} {q.Quantifier.ToUpperInvariant()} ({(q.Query != null ? Query(q.Query) : Expr(q.Array!))})";

        if (((q.Op == "=" && q.Quantifier == "any") || (q.Op == "<>" && q.Quantifier == "all"))
            && ((q.Query != null) || (q.Array is PgArray)))
        {
            // <> ALL holds when the value differs from every element, which is NOT IN.
            string negate = q.Op == "<>" ? "NOT " : string.Empty;
            return q.Query != null
                ? $"{Expr(q.Left)} {negate}IN ({Query(q.Query)})"
                : $"{Expr(q.Left)} {negate}IN ({string.Join(", ", ((PgArray)q.Array!).Elements.Select(Expr))})";
        }

        return Unsupported($"ANY/ALL comparison has no {(toMySql ? TargetDisplay : "SQLite")} counterpart",
            Show(q.Left) + $" {q.Op} {q.Quantifier}(...)", "true");
    }

    /// <summary>
    /// MySQL has its own path. For PostgreSQL, plain LIKE becomes ILIKE when the source compared
    /// case-insensitively.
    /// </summary>
    private string Like(PgLike like)
    {
        if (toMySql) return LikeToMySql(like);
        string not = like.Not ? "NOT " : string.Empty, escape = like.Escape == null ? string.Empty : " ESCAPE " + Expr(like.Escape);
        switch (like.Op)
        {
            case "like" when toSqlite: return $"{Expr(like.Operand)} {not}LIKE {Expr(like.Pattern)}{escape}"
                + (ctx.Schema.CaseInsensitive ? string.Empty : Note("SQLite's LIKE ignores the case of ASCII letters"));
            // The existing note on the plain LIKE case says SQLite's LIKE already ignores ASCII
            // case, so ILIKE needs no note.
            case "ilike" when toSqlite: return $"{Expr(like.Operand)} {not}LIKE {Expr(like.Pattern)}{escape}";
            case "like": return $"{Expr(like.Operand)} {not}{((ctx.Source == Dialect.Sqlite || fromMySql && MySqlCaseInsensitive) ? "ILIKE" : "LIKE")} {Expr(like.Pattern)}{escape}";
            case "ilike": return $"{Expr(like.Operand)} {not}ILIKE {Expr(like.Pattern)}{escape}";
            // Only a literal pattern without bracket classes is rewritten. % and _ are escaped
            // before * and ? become % and _, so the new wildcards are left unescaped: a_* becomes
            // 'a\_%' ESCAPE '\'.
            case "glob" when (StringArg(like.Pattern) is { } glob) && !glob.Contains('[', StringComparison.Ordinal):
                string pattern = glob.Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal)
                    .Replace('*', '%').Replace('?', '_');
                return $"{Expr(like.Operand)} {not}LIKE {Lit(pattern)}" + (pattern.Contains('\\', StringComparison.Ordinal) ? " ESCAPE '\\'" : string.Empty);
            // REGEXP becomes PostgreSQL's POSIX match operators.
            case "regexp" when !toSqlite: return $"{Expr(like.Operand)} {(like.Not ? "!" : string.Empty)}{(fromMySql && MySqlCaseInsensitive ? "~*" : "~")} {Expr(like.Pattern)}";
            // Negated regex operators get a ! prefix, giving !~ or !~*; SQLite reaches the
            // Unsupported return instead.
            case "similar" or "~" or "~*" when !toSqlite: return $"{Expr(like.Operand)} {((like.Op == "similar" ? not + "SIMILAR TO" : (like.Not ? "!" : string.Empty) + like.Op))} {Expr(like.Pattern)}";
        }
        // Returns true in place of the predicate so the surrounding condition still parses; the
        // issue records the original.
        return Unsupported($"{like.Op.ToUpperInvariant()} has no counterpart", Show(like.Operand) + $" {like.Op} " + Show(like.Pattern), "true");
    }

    /// <summary>
    /// MySQL targets have their own path. From MySQL, BinaryFromMySql is tried first, and null
    /// means the general rules below apply.
    /// </summary>
    private string Binary(PgBinary b)
    {
        if (toMySql) return BinaryToMySql(b);
        if (fromMySql)
        {
            string? translated = BinaryFromMySql(b);
            if (translated != null) return translated;
        }

        // Date arithmetic with intervals uses SQLite's date functions.
        if (toSqlite && b.Op is "+" or "-" && Interval(b.Right) is { } forward)
            return $"datetime({Expr(b.Left)}, {Modifiers(forward, b.Op == "-")})";
        // interval + date is handled in reverse order; interval - date has no rewrite.
        if (toSqlite && b.Op == "+" && Interval(b.Left) is { } backward)
            return $"datetime({Expr(b.Right)}, {Modifiers(backward, false)})";
        // julianday gives fractional days, and the cast drops the fraction, so a difference of 1.5
        // days becomes 1.
        if (toSqlite && b.Op == "-" && IsDateLike(b.Left) && IsDateLike(b.Right))
            return $"CAST(julianday({Expr(b.Left)}) - julianday({Expr(b.Right)}) AS INTEGER)";
        // date ± integer counts days in PostgreSQL; SQLite would read the date text as a number.
        if (toSqlite && b.Op is "+" or "-" && IsDate(b.Left) && IsInteger(b.Right))
            return $"date({Expr(b.Left)}, {(b.Op == "-" ? "-" : string.Empty)}({Expr(b.Right)}) || ' days')";
        // integer + date mirrors date + integer; integer - date is not rewritten.
        if (toSqlite && b.Op == "+" && IsInteger(b.Left) && IsDate(b.Right))
            return $"date({Expr(b.Right)}, ({Expr(b.Left)}) || ' days')";
        // JSON path operators are rewritten by Json after the date rules, so a date operand is
        // never treated as JSON.
        if (toSqlite && b.Op is "->" or "->>" or "#>" or "#>>") return Json(b);

        // and and or are uppercased; any other operator prints unchanged between its translated
        // operands.
        return b.Op switch
        {
            "and" or "or" => $"{Expr(b.Left)} {b.Op.ToUpperInvariant()} {Expr(b.Right)}",
            "^" when toSqlite => $"pow({Expr(b.Left)}, {Expr(b.Right)})",   // + - * / % work unchanged, ^ is exponentiation in PostgreSQL
            "@>" or "@@" or "<@" or "?" or "?|" or "?&" or "&&" or "#" when toSqlite => Unsupported("operator " + b.Op + " has no SQLite counterpart", Show(b)),
            _ => $"{Expr(b.Left)} {b.Op} {Expr(b.Right)}"
        };
    }
}
