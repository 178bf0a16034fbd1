using System.Globalization;
using System.Text.RegularExpressions;

using Lanrafen.Trek.Conversion.PgToTSql;

using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.Sqlite;

internal sealed partial class SqlPrinter
{
    /// <summary>
    /// Walks a chain of JSON path operators from the outermost step down, building one json_extract
    /// path so a-&gt;'b'-&gt;'c' becomes a single extract. Only the outermost step may be
    /// '-&gt;&gt;' or '#&gt;&gt;'; inner ones must yield json.
    /// </summary>
    string Json(PgBinary b)
    {
        List<string> path = [];
        PgExpr node = b;
        // A text-returning operator below the top ends the chain, because its result is no longer
        // a JSON document to reach into.
        while (Unparen(node) is PgBinary step && step.Op is "->" or "->>" or "#>" or "#>>"
            && (ReferenceEquals(step, b) || step.Op is "->" or "#>"))
        {
            List<string> keys = JsonSegments(step);
            if (keys is null)
            {
                break;
            }
            // Inner steps are met after the outer ones, so their keys go in front: a->'b'->'c'
            // collects ['.c'], then ['.b', '.c'].
            path.InsertRange(0, keys);
            node = step.Left;
        }
        string value;
        // Still at the top node means even the first step had no literal key, so the key has to be
        // joined into the path when the query runs.
        if (ReferenceEquals(node, b))
        {
            if (b.Op is "#>" or "#>>")
            {
                return Unsupported("JSON path operator with a path that is not a literal", Show(b), "NULL");
            }
            // a key that is an expression is quoted inside the path when the query runs.
            value = $"json_extract({Expr(b.Left)}, '$.\"' || {Expr(b.Right)} || '\"')";
        }
        else
        {
            value = $"json_extract({Expr(node)}, {Lit("$" + string.Concat(path))})";
        }
        // '->>' and '#>>' give the value as text, which is what json_extract returns;
        // '->' and '#>' give json, so the value is quoted.
        return b.Op is "->>" or "#>>" ? value : $"json_quote({value})" + Note("-> became json_quote(json_extract(...)): a missing key gives 'null' instead of NULL");
    }

    /// <summary>The path - the keys and positions - a path operator reaches down: one step
    /// of '->' with a key or an index, a whole '#>' with a '{a,0,b}' literal - or null
    /// when it is not one literally (a key that is an expression).</summary>
    static List<string> JsonSegments(PgBinary step)
    {
        if (step.Op is "#>" or "#>>")
        {
            if (StringArg(step.Right) is not string path)
            {
                return null;
            }
            // '{a,0,b}' gives the segments '.a', '[0]' and '.b'; a part that parses as a
            // non-negative integer is read as a position.
            return path.Trim('{', '}').Split(',')
                .Select(s => s.Trim())
                .Select(s => JsonSegment(s, int.TryParse(s, out int i) && i >= 0))
                .ToList();
        }
        if (Unparen(step.Right) is PgLiteral { Kind: LiteralKind.Number } n)
        {
            // A negative index counts from the end in PostgreSQL, which this path form does not
            // express, so the chain stops there.
            return int.TryParse(n.Value, out int i) && i >= 0 ? [$"[{i}]"] : null;
        }
        return StringArg(step.Right) is string key ? [JsonSegment(key, false)] : null;
    }

    /// <summary>A key or - when <paramref name="index"/> - a position, as a path segment.</summary>
    static string JsonSegment(string key, bool index)
    {
        if (index)
        {
            return "[" + key + "]";
        }
        // A plain identifier key is written bare; any other key is double-quoted with inner quotes
        // escaped, so 'a b' becomes '."a b"'.
        return Regex.IsMatch(key, @"^[A-Za-z_][A-Za-z0-9_]*$")
            ? "." + key
            : ".\"" + key.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// True only for expressions that are visibly dates: a cast or literal typed date, or
    /// current_date.
    /// </summary>
    static bool IsDateLike(PgExpr e) =>
        Unparen(e) is PgCast { Type: "date" }
            or PgTypedLiteral { Type: "date" }
            or PgCall { Function.Last: "current_date" };

    /// <summary>The units and counts a PostgreSQL interval means, in the order they are written -
    /// an interval literal ('3 days', '1 year 2 months'), or a one-unit interval times an
    /// expression - or null when this is not one.</summary>
    List<(string Unit, string Count)> Interval(PgExpr e)
    {
        switch (Unparen(e))
        {
            case PgTypedLiteral { Type: "interval" } typed:
                return ParseInterval(typed.Value);
            case PgCast { Type: "interval", Operand: PgLiteral { Kind: LiteralKind.String } text }:
                return ParseInterval(text.Value);
            // A one-unit interval times an expression keeps the unit and multiplies the count: n *
            // interval '2 days' gives (days, "(n) * 2"), and a count of 1 gives just n. Intervals
            // of more than one unit are not multiplied.
            case PgBinary { Op: "*" } product when Interval(product.Right) is { Count: 1 } after:
                return [(after[0].Unit, after[0].Count == "1" ? Expr(product.Left) : $"({Expr(product.Left)}) * {after[0].Count}")];
            case PgBinary { Op: "*" } product when Interval(product.Left) is { Count: 1 } before:
                return [(before[0].Unit, before[0].Count == "1" ? Expr(product.Right) : $"({Expr(product.Right)}) * {before[0].Count}")];
            default:
                return null;
        }
    }

    /// <summary>The units and counts of an interval literal - '3 days' is [(days, 3)],
    /// '1 year 2 months' two of them; null means this is not one.</summary>
    static List<(string Unit, string Count)> ParseInterval(string text)
    {
        List<(string, string)> parts = [];
        // Text outside the number-unit pairs, such as a clock part or 'ago', rejects the whole
        // literal; spaces, commas and '@' are noise to PostgreSQL.
        if (Regex.Replace(text.ToLowerInvariant(), @"(?<n>[-+]?\d+(?:\.\d+)?)\s*(?<u>[a-z]+)|[\s,@]", string.Empty).Length > 0)
        {
            return null;
        }
        // Each number-unit pair is read in order; signs and decimals are kept as written, so '-1.5
        // hours' gives (hours, -1.5).
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"(?<n>[-+]?\d+(?:\.\d+)?)\s*(?<u>[a-z]+)"))
        {
            string unit = m.Groups["u"].Value switch
            {
                "y" or "yr" or "yrs" or "year" or "years" => "years",
                "mon" or "mons" or "month" or "months" => "months",
                "w" or "week" or "weeks" => "week",
                "d" or "day" or "days" => "days",
                "h" or "hr" or "hrs" or "hour" or "hours" => "hours",
                "m" or "min" or "mins" or "minute" or "minutes" => "minutes",
                "s" or "sec" or "secs" or "second" or "seconds" => "seconds",
                _ => null,
            };
            // One unknown unit rejects the whole literal, so a partly understood interval is never
            // translated.
            if (unit is null)
            {
                return null;
            }
            // Weeks are turned into days because the target modifiers have no week unit: '2 weeks'
            // gives (days, 14).
            parts.Add(unit == "week" ? ("days", (decimal.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) * 7).ToString(CultureInfo.InvariantCulture)) : (unit, m.Groups["n"].Value));
        }
        return parts.Count == 0 ? null : parts;
    }

    /// <summary>The interval's terms as strftime's modifier arguments - a number becomes a
    /// signed literal, negated when <paramref name="negate"/>; an expression is joined onto
    /// its unit with '||', its sign put before it.</summary>
    string Modifiers(List<(string Unit, string Count)> parts, bool negate) =>
        string.Join(", ", parts.Select(p =>
        {
            // A literal count is folded into one quoted modifier with an explicit sign, so (days,
            // 3) negated gives '-3 days' and not negated gives '+3 days'.
            if (Regex.IsMatch(p.Count, @"^[-+]?\d+(\.\d+)?$"))
            {
                decimal d = decimal.Parse(p.Count, CultureInfo.InvariantCulture) * (negate ? -1 : 1);
                return Lit((d >= 0 ? "+" : string.Empty) + d.ToString(CultureInfo.InvariantCulture) + " " + p.Unit);
            }
            // An expression count is concatenated when the query runs; negation only puts a '-' in
            // front, so a count that is already negative gives a doubled sign.
            return $"{(negate ? "'-' || " : "'+' || ")}({p.Count}) || ' {p.Unit}'";
        }));

    /// <summary>The SQL that extracts <paramref name="field"/> from a date, timestamp
    /// <paramref name="source"/> (itself SQL text) - strftime for what it can, which is the
    /// date, time of day and zone-free fields; the rest is reported.</summary>
    string Strftime(string field, string source) => field switch
    {
        "year" => "CAST(strftime('%Y', " + source + ") AS INTEGER)",
        "month" => "CAST(strftime('%m', " + source + ") AS INTEGER)",
        "day" => "CAST(strftime('%d', " + source + ") AS INTEGER)",
        "hour" => "CAST(strftime('%H', " + source + ") AS INTEGER)",
        "minute" => "CAST(strftime('%M', " + source + ") AS INTEGER)",
        "second" => "CAST(strftime('%f', " + source + ") AS REAL)",
        "dow" => "CAST(strftime('%w', " + source + ") AS INTEGER)",
        "doy" => "CAST(strftime('%j', " + source + ") AS INTEGER)",
        "week" => "((CAST(strftime('%j', date(" + source + ", '-3 days', 'weekday 4')) AS INTEGER) - 1) / 7 + 1)",
        "epoch" => "CAST(strftime('%s', " + source + ") AS INTEGER)",
        // strftime has no quarter: January through March are quarter 1
        "quarter" => "((CAST(strftime('%m', " + source + ") AS INTEGER) + 2) / 3)",
        _ => Unsupported("date field " + field + " not translated", "extract(" + field + " ...)", "NULL"),
    };

    string Cast(PgCast c)
    {
        if (toMySql)
        {
            return CastToMySql(c);
        }
        if (fromMySql)
        {
            return CastFromMySql(c);
        }
        // Lowercased so the OID-alias and interval checks below match whatever case the source
        // wrote.
        string target = c.Type.ToLowerInvariant();
        // A literal cast to an OID alias or a name is the literal itself.
        if (target is "regclass" or "regproc" or "regtype" or "oid" or "name"
            && c.Operand is PgLiteral)
        {
            return Expr(c.Operand);
        }
        // An interval value has no SQLite counterpart; only date arithmetic is translated.
        if (target == "interval")
        {
            return Unsupported("an interval value has no SQLite counterpart (only date arithmetic is translated)", Show(c), "NULL");
        }
        // The type is mapped before the text and numeric shortcuts because both depend on the
        // target's type.
        TypeMapping mapped = TypeMapper.Map(c.Type, ctx);
        // A string cast to a text type keeps the string it was written as.
        if (mapped.IsText && StringArg(c.Operand) is string text)
        {
            return Lit(text);
        }
        // Into SQLite a numeric literal stays as it is written; the column's affinity
        // converts it on assignment. A fraction cast to an integer is rounded, as PostgreSQL does.
        if (toSqlite && Unparen(c.Operand) is PgLiteral { Kind: LiteralKind.Number } n)
        {
            return Affinity(mapped.Type) == "INTEGER" && !n.Value.All(char.IsDigit) ? $"CAST(round({n.Value}) AS INTEGER)" : n.Value;
        }
        // SQLite only casts to its five affinities, so the mapped type is reduced to one; other
        // targets get the mapped type name.
        return $"CAST({Expr(c.Operand)} AS {(toSqlite ? Affinity(mapped.Type) : mapped.Type)})";
    }

    /// <summary>The SQLite type affinity a declared type casts to.</summary>
    static string Affinity(string declared) =>
        declared.ToUpperInvariant() switch
        {
            "INTEGER" or "BOOLEAN" => "INTEGER",
            "REAL" => "REAL",
            "BLOB" => "BLOB",
            var upper when upper.StartsWith("NUMERIC", StringComparison.Ordinal) => "NUMERIC",
            _ => "TEXT",
        };

    string TypedLiteral(PgTypedLiteral t)
    {
        if (toMySql)
        {
            return TypedLiteralToMySql(t);
        }
        if (toPg)
        {
            return $"{t.Type} {Lit(t.Value)}";
        }
        return t.Type == "interval"
            ? Unsupported("an interval value has no SQLite counterpart", "interval '" + t.Value + "'", "NULL")
            : Lit(t.Value);
    }

    /// <summary>A function call - a parenthesised expression, a routine of the schema, or a
    /// built-in ported to the target - with its OVER clause.</summary>
    string Call(PgCall c)
    {
        // A call named '(' carries a parenthesised expression as its one argument.
        if (c.Function.Parts is [var paren] && paren == "(")
        {
            return "(" + Expr(c.Args[0]) + ")";
        }
        List<PgExpr> args = [.. c.Args];
        string function = c.Function.Last.ToLowerInvariant();

        // A schema-qualified call or one to a routine of the schema: SQLite has no user
        // functions, so there it is written in place; elsewhere the routine is called by its
        // qualified name. raise goes on to the ported built-ins below.
        if (c.Function.Parts.Count > 1 || ctx.Schema.Code.Any(x => x.Kind == PortableCodeKind.Function && x.Name.Name.Equals(c.Function.Last, StringComparison.OrdinalIgnoreCase)))
        {
            // Into SQLite, a routine named raise skips this branch and is handled by the built-in
            // translation.
            if (!toSqlite || function != "raise")
            {
                if (toSqlite)
                {
                    return Inline(c)
                        ?? Unsupported("SQLite has no user functions: " + string.Join('.', c.Function.Parts) + "() must be inlined or computed by the application", Show(c), "NULL");
                }
                // An unqualified routine of the schema is called in the schema's default schema.
                string schema = c.Function.Parts.Count > 1
                    ? c.Function.Parts[c.Function.Parts.Count - 2]
                    : ctx.Schema.DefaultSchema;
                if (toMySql)
                {
                    return ctx.Qualified(new PortableName(schema, c.Function.Last)) + "(" + string.Join(", ", args.Select(Expr)) + ")";
                }
                return $"{ctx.Quote(ctx.Names.Schema(schema))}.{ctx.Ident(c.Function.Last)}({string.Join(", ", args.Select(Expr))})";
            }
        }
        return (toSqlite ? ToSqlite(function, args, c)
            : toMySql ? ToMySql(function, args, c)
            : fromMySql ? FromMySql(function, args, c)
            : FromSqlite(function, args, c)) + Over(c);
    }

    /// <summary>The routine's body with its parameters replaced by this call's arguments, when
    /// the body is a single expression - a RETURN or a SELECT of one target - or null to keep
    /// it a call. A routine already being written in place is not expanded again.</summary>
    string Inline(PgCall c)
    {
        // Routines are looked up by the last part of their name alone.
        PortableCode routine = ctx.Schema.Code.FirstOrDefault(x => x.Kind == PortableCodeKind.Function && x.Name.Name.Equals(c.Function.Last, StringComparison.OrdinalIgnoreCase));
        // The add fails while this routine is already being expanded, so a recursive routine stays
        // a call instead of expanding without end.
        if (routine is null || !inlining.Add(routine.Name.Key))
        {
            return null;
        }
        try
        {
            RoutineHeader header = new PgParser(routine.Definition, false).RoutineHeader();
            // Only a plpgsql body that is a lone RETURN with no declarations or handlers, or a sql
            // body that is a single constant-style SELECT, has one expression to inline.
            PgExpr body = header.Language switch
            {
                "plpgsql" =>
                    new PgParser(header.Body, false).PlpgsqlBody() is { Declarations: { Count: 0 }, Handlers: { Count: 0 }, Body: [PgReturn { Value: PgExpr returned }] } ? returned : null,
                "sql" =>
                    // a SELECT of one expression with no FROM, WHERE or WITH is that expression.
                    new PgParser(header.Body, false).SqlBody() is [PgSelectStatement { Query: { With.Count: 0, Body: PgSelectCore { Targets: [PgTarget target], From.Count: 0, Where: null } } }]
                        ? target.Expr : null,
                _ => null,
            };
            // No single expression to return, a different number of arguments, or a parameter
            // that is not IN: keep the call.
            if (body is null || header.Args.Count != c.Args.Count || header.Args.Any(a => a.Mode != "in"))
            {
                return null;
            }
            // The caller's own mappings are put back once the body is translated.
            Dictionary<string, string> callers = new(NameReplacements, StringComparer.OrdinalIgnoreCase);
            // Each argument is translated in the caller's context and parenthesised, so
            // operator precedence in the body cannot split it.
            List<string> translated = c.Args.Select(x => "(" + Expr(x) + ")").ToList();
            for (int i = 0; i < header.Args.Count; i++)
            {
                string a = translated[i];
                if (header.Args[i].Name is string name)
                {
                    NameReplacements[name] = a;
                }
                // Positional references like $1 are bound too, since a body may use them instead
                // of names.
                NameReplacements["$" + (i + 1)] = a;
            }
            string text = "(" + Expr(body) + ")";
            // Cleared and refilled rather than reassigned, so the same dictionary object is kept.
            NameReplacements.Clear();
            foreach ((string name, string replacement) in callers)
            {
                NameReplacements[name] = replacement;
            }
            issues.Add(string.Join('.', c.Function.Parts) + "() was written in place (SQLite has no user functions); keep it in step with the original");
            return text;
        }
        catch (PgParseException)
        {
            // A definition that cannot be parsed is kept as a call.
            return null;
        }
        finally
        {
            // Runs on every path after the add, so a later call of the same routine can be
            // expanded again.
            inlining.Remove(routine.Name.Key);
        }
    }

    /// <summary>'OVER (...)' after a call - SQLite's own window syntax is this exact shape,
    /// so only the name and the argument text are PostgreSQL's.</summary>
    string Over(PgCall c)
    {
        if (c.Over is not { } window)
        {
            return string.Empty;
        }
        List<string> parts = [];
        if (window.PartitionBy.Count > 0)
        {
            parts.Add("PARTITION BY " + string.Join(", ", window.PartitionBy.Select(Expr)));
        }
        if (window.OrderBy.Count > 0)
        {
            parts.Add(OrderBy(window.OrderBy));
        }
        if (window.Frame is not null)
        {
            // The frame clause is passed through as its source text.
            parts.Add(window.Frame);
        }
        return " OVER (" + string.Join(' ', parts) + ")";
    }
}
