using Lanrafen.Trek.Conversion.PgToTSql;
using System.Text;
using System.Text.RegularExpressions;
using static System.String;

namespace Lanrafen.Trek.Conversion.Sqlite;

internal sealed partial class SqlPrinter
{
    /// <summary>An aggregate call with its DISTINCT, ORDER BY and FILTER clauses. On MySQL, MariaDB and SQLite, FILTER becomes a CASE around the first argument. An ORDER BY the target cannot take is dropped, and a note is written in its place.</summary>
    private string Aggregate(string name, PgToTSql.PgCall c, IReadOnlyList<PgToTSql.PgExpr> args, string? extraArg = null)
    {
        var distinct = c.Distinct ? "DISTINCT " : Empty;
        var arg = c.StarArg ? new List<string> { "*" } : [.. args.Select(Expr)];
        // The extra argument always goes last, after any star or printed arguments.
        if (extraArg is not null) arg.Add(extraArg);

        var oby = c.OrderBy.Count > 0 ? " " + OrderBy(c.OrderBy) : Empty;
        var filter = c.Filter is null ? Empty : " FILTER (WHERE " + Expr(c.Filter) + ")";
        var note = Empty;

        if (toMySql)
        {
            // No aggregate options at all, so FILTER becomes the conditional-aggregation idiom and ORDER BY is dropped except in MariaDB's JSON_ARRAYAGG.
            if (c.Filter is not null)
            {
                var pred = Expr(c.Filter);
                // Only the first argument is wrapped. A CASE with no ELSE yields NULL for rows
                // that fail the predicate, and aggregates skip NULLs. With a star argument the
                // THEN 1 form makes count() count only the matching rows. Extra arguments, such as
                // a group_concat separator, stay outside the CASE.
                arg[0] = c.StarArg ? "CASE WHEN " + pred + " THEN 1 END" : "CASE WHEN " + pred + " THEN " + arg[0] + " END";
                filter = Empty;
            }
            // MariaDB's JSON_ARRAYAGG is the one MySQL-side aggregate that keeps its ORDER BY.
            if (oby.Length > 0 && !(toMariaDb && name == "JSON_ARRAYAGG"))
            {
                oby = Empty;
                note = Note(TargetDisplay + " has no ORDER BY inside " + name + "(); it was left out: the values are in no particular order");
            }
        }
        else if (toSqlite)
        {
            // FILTER becomes the conditional-aggregation idiom as well, and ORDER BY inside an aggregate is dropped.
            if (c.Filter is not null)
            {
                var pred = Expr(c.Filter);
                arg[0] = c.StarArg ? "CASE WHEN " + pred + " THEN 1 END" : "CASE WHEN " + pred + " THEN " + arg[0] + " END";
                filter = Empty;
            }
            if (oby.Length > 0)
            {
                oby = Empty;
                note = Note("ORDER BY inside " + name + "() needs SQLite 3.44 and was left out: the values are in no particular order");
            }
        }

        return name + "(" + distinct + Join(", ", arg) + oby + ")" + filter + note;
    }

    private string ToSqlite(string name, List<PgToTSql.PgExpr> args, PgToTSql.PgCall c)
    {
        string Arg(int i) => Expr(args[i]);

        switch (name)
        {
            case "now" or "current_timestamp" or "transaction_timestamp"
                or "statement_timestamp" or "clock_timestamp":
                return "CURRENT_TIMESTAMP";
            case "localtimestamp":
                return "datetime('now', 'localtime')";
            case "current_date":
                return "CURRENT_DATE";
            case "current_time" or "localtime":
                return "CURRENT_TIME";

            case "sum" or "avg" or "min" or "max" or "count" or "total":
                return Aggregate(name, c, args);

            case "string_agg":
                // Only the value is passed as an aggregate argument, so a FILTER wraps the value
                // and never the separator. PostgreSQL's separator becomes group_concat's second
                // argument, and a missing one defaults to a comma.
                // Under DISTINCT a comma separator is left to group_concat's default, since SQLite
                // takes only one argument there; another separator joins the distinct values that
                // json_group_array collects.
                if (c.Distinct && args.Count > 1 && StringArg(args[1]) != ",")
                    return "(SELECT group_concat(value, " + Arg(1) + ") FROM json_each(" + Aggregate("json_group_array", c, [.. args.Take(1)]) + "))";
                return Aggregate("group_concat", c, [.. args.Take(1)], c.Distinct && (args.Count < 2 || StringArg(args[1]) == ",") ? null : args.Count > 1 ? Arg(1) : "','");
            case "array_agg" or "jsonb_agg" or "json_agg":
                return Aggregate("json_group_array", c, args);

            case "lag" or "sin" or "tan" or "abs" or "cos" or "exp" or "percent_rank" or "cume_dist" or "trunc"
                or "lower" or "ltrim" or "log10" or "upper" or "round" or "rtrim" or "ntile" or "floor" or "row_number" or "dense_rank" or "last_value"
                or "coalesce" or "nullif" or "length" or "substr" or "random" or "replace" or "degrees" or "radians" or "trim"
                or "rank" or "lead" or "sqrt" or "sign" or "first_value" or "ln" or "pi":
                return name + "(" + ArgList() + ")";

            case "char_length" or "character_length":
                return "length(" + Arg(0) + ")";
            case "octet_length":
                return "length(CAST(" + Arg(0) + " AS BLOB))";
            case "substring":
                return "substr(" + ArgList() + ")";
            case "strpos":
                return $"instr({Arg(0)}, {Arg(1)})";
            case "btrim":
                return "trim(" + ArgList() + ")";
            case "left":
                return $"substr({Arg(0)}, 1, {Arg(1)})";
            case "right":
                // A negative start counts from the end: with 'abcdef' and 2 the result is 'ef'.
                // The argument is parenthesized so that an expression like n+1 is negated as a
                // whole.
                return $"substr({Arg(0)}, -({Arg(1)}))";

            case "concat":
                // PostgreSQL's concat() skips NULLs, but || yields NULL if any operand is NULL.
                // Each operand is therefore coalesced to an empty string.
                return "(" + Join(" || ", args.Select(e => "COALESCE(" + Expr(e) + ", '')")) + ")";
            case "concat_ws":
                // Each non-NULL value gets the separator in front of it, and the first separator is cut off.
                return "substr(" + Join(" || ", args.Skip(1).Select(e => "COALESCE((" + Arg(0) + ") || (" + Expr(e) + "), '')")) + ", length(" + Arg(0) + ") + 1)";
            case "repeat":
                // hex(zeroblob(n)) is n pairs of zeros, and each pair is replaced by the text.
                return $"replace(hex(zeroblob({Arg(1)})), '00', {Arg(0)})";
            case "greatest":
                return "max(" + ArgList() + ")"; // SQLite's multi-argument max() is the scalar.
            case "least":
                return "min(" + ArgList() + ")";
            case "ceiling" or "ceil":
                return "ceil(" + Arg(0) + ")";
            case "power":
                return $"pow({Arg(0)}, {Arg(1)})";
            case "log":
                // A one-argument log() in PostgreSQL is base 10.
                return args.Count == 1 ? "log10(" + Arg(0) + ")" : $"log({Arg(0)}, {Arg(1)})";
            case "mod":
                return $"({Arg(0)} % {Arg(1)})";
            case "div":
                // The cast truncates the quotient to an integer, as div() does.
                return $"CAST({Arg(0)} / {Arg(1)} AS INTEGER)";
            case "gen_random_uuid" or "uuid_generate_v4":
                // 32 random hex digits without the dashes; good enough as a source of
                // unique keys, but it is not an RFC 4122 UUID.
                return "lower(hex(randomblob(16)))" + Note("gen_random_uuid() became 32 random hex digits (no dashes, not RFC 4122 formatted)");

            case "date_trunc":
                // The field must be a string literal. Otherwise control breaks out of the switch
                // and the call is reported as untranslated.
                if (StringArg(args[0]) is { } field) return field.ToLowerInvariant() switch
                {
                    "year" => "strftime('%Y-01-01 00:00:00', " + Arg(1) + ")",
                    "month" => "strftime('%Y-%m-01 00:00:00', " + Arg(1) + ")",
                    "day" => "strftime('%Y-%m-%d 00:00:00', " + Arg(1) + ")",
                    "hour" => "strftime('%Y-%m-%d %H:00:00', " + Arg(1) + ")",
                    "minute" => "strftime('%Y-%m-%d %H:%M:00', " + Arg(1) + ")",
                    _ => Unsupported("date_trunc('" + field + "') not translated", Show(c), "NULL"),
                };
                break;
            case "date_part":
                if (StringArg(args[0]) is { } part)
                    return Strftime(part.ToLowerInvariant(), Arg(1));
                break;
            case "to_char":
                // A text format that can be written with strftime tokens; anything else
                // (TM, locale names, ordinals...) is reported and printed as NULL.
                if (args.Count == 2 && StringArg(args[1]) is { } fmt && ToStrftime(fmt) is { } sqliteFmt)
                    return $"strftime({Lit(sqliteFmt)}, {Arg(0)})";
                break;
            case "to_timestamp":
                if (args.Count == 1)
                    return "datetime(" + Arg(0) + ", 'unixepoch')"; // epoch seconds
                break;
            case "make_date":
                // Each part is zero-padded into ISO form: 7, 3, 5 gives '0007-03-05'.
                return "printf('%04d-%02d-%02d', " + ArgList() + ")";

            case "nextval":
                return "NULL" + Note("SQLite has no sequences: nextval() was dropped");
            case "md5":
                return Unsupported("SQLite has no md5()", Show(c), "NULL");
            case "format":
                return "printf(" + ArgList() + ")" + Note("format() became printf(): %I and %L are not supported");

            case "json_build_object" or "jsonb_build_object":
                return "json_object(" + ArgList() + ")";
            case "jsonb_build_array" or "json_build_array":
                return "json_array(" + ArgList() + ")";
            case "to_jsonb" or "to_json":
                // json_quote() turns NULL into 'null', where to_json() gives NULL.
                return "nullif(json_quote(" + Arg(0) + "), 'null')";

            case "current_catalog" or "current_schema" or "current_user" or "current_role"
                or "session_user" or "user" or "current_database":
                return Unsupported(name + " has no SQLite counterpart", Show(c), "''");
            case "raise":
                return "RAISE(" + ArgList() + ")";
        }

        // This is reached by names with no case, and by the breaks where a literal argument or the
        // expected argument count was missing.
        return Unsupported(c.Function.Last + "() has no SQLite counterpart", Show(c), "NULL");

        string ArgList() => Join(", ", args.Select(Expr));
    }

    /// <summary>The to_char() patterns that SQLite's strftime() writes the same, in either case, with its spelling of each.</summary>
    private static readonly (string Token, string Format)[] DateTokens =
    [
        ("YYYY", "%Y"), ("MM", "%m"), ("DDD", "%j"), ("DD", "%d"), ("HH24", "%H"), ("MI", "%M"), ("SS", "%S"),
        ("yyyy", "%Y"), ("mm", "%m"), ("ddd", "%j"), ("dd", "%d"), ("hh24", "%H"), ("mi", "%M"), ("ss", "%S"),
    ];

    /// <summary>A PostgreSQL to_char() format as a SQLite strftime() format; null if a pattern in it has no counterpart.</summary>
    private static string? ToStrftime(string fmt)
    {
        var b = new StringBuilder();
        for (int i = 0; i < fmt.Length;)
        {
            // Longer tokens are tried first, so a token is never cut short by a shorter token that
            // is its prefix. The match is ordinal and case-sensitive, starting at position i.
            var hit = DateTokens.OrderByDescending(t => t.Token.Length).FirstOrDefault(t => string.CompareOrdinal(fmt, i, t.Token, 0, t.Token.Length) == 0);
            if (hit.Token is not null) { b.Append(hit.Format); i += hit.Token.Length; continue; }
            // A letter that starts no known token makes the whole format untranslatable. The
            // caller then falls through to the unsupported path instead of printing a
            // half-converted format.
            if (char.IsLetter(fmt[i])) return null;                                     // unknown to_char pattern
            // A literal percent sign is doubled so that strftime does not read it as a directive.
            b.Append(fmt[i] == '%' ? "%%" : fmt[i].ToString());
            ++i;
        }
        return b.ToString();
    }

    private string FromSqlite(string name, List<PgToTSql.PgExpr> args, PgToTSql.PgCall c)
    {
        // Arguments already printed as PostgreSQL, in order.
        string Arg(int i) => Expr(args[i]);

        switch (name)
        {
            case "ifnull":
                return $"coalesce({ArgList()})";
            case "instr":
                return $"strpos({Arg(0)}, {Arg(1)})";
            case "group_concat":
                // string_agg's separator has no default, and SQLite's default is a comma.
                return $"string_agg({(c.Distinct ? "DISTINCT " : Empty)}CAST({Arg(0)} AS text), {(args.Count > 1 ? Arg(1) : "','")}{(c.OrderBy.Count > 0 ? " " + OrderBy(c.OrderBy) : Empty)}){(c.Filter is null ? Empty : " FILTER (WHERE " + Expr(c.Filter) + ")")}";
            case "total":
                // SQLite's total() returns 0 over no rows or only NULLs, where sum() returns NULL,
                // hence the coalesce.
                return $"coalesce(sum({Arg(0)}), 0)";
            case "iif":
                return $"CASE WHEN {Arg(0)} THEN {Arg(1)} ELSE {Arg(2)} END";
            // These guarded cases must stay above the plain aggregate case below. Otherwise a
            // multi-argument max or min would be printed as an aggregate.
            case "max" when args.Count > 1: // a scalar use of max
                return $"greatest({ArgList()})";
            case "min" when args.Count > 1:
                return $"least({ArgList()})";
            case "count" or "sum" or "avg" or "max" or "min":
                return Aggregate(name, c, args);

            case "current_timestamp":
                return "(now() AT TIME ZONE 'utc')"; // it has no time zone of its own, so naive
            case "current_date" or "current_time":
                return "CAST((now() AT TIME ZONE 'utc') AS " + (name == "current_date" ? "date" : "time") + ")";

            case "datetime" or "date" or "time":
                return SqliteDate(name, args);
            case "julianday":
                // A missing argument or 'now' becomes now(); anything else is cast before julian
                // is extracted.
                return "(extract(julian FROM " + (args.Count is 0 || StringArg(args[0]) == "now" ? "now()" : "CAST(" + Arg(0) + " AS timestamp)") + "))";
            case "unixepoch":
                return "CAST(extract(epoch FROM " + (args.Count is 0 || StringArg(args[0]) == "now" ? "now()" : "CAST(" + Arg(0) + " AS timestamptz)") + ") AS bigint)";
            case "strftime":
                if (StringArg(args[0]) is { } fmt)
                {
                    // '%s' is epoch seconds, which to_char cannot produce, so it becomes an
                    // extract instead.
                    if (fmt == "%s") return "CAST(extract(epoch FROM " + Moment(args.Skip(1).FirstOrDefault()) + ") AS bigint)";
                    return $"to_char({Moment(args.Skip(1).FirstOrDefault())}, {Lit(FromStrftime(fmt))})";
                }
                break;

            case "printf" or "format":
                // C-style conversions become %s; the value list carries across as it is.
                var pattern = StringArg(args[0]);

                // Only C-style conversions are rewritten; '%5.2f' and '%d' both become '%s'. A
                // pattern that is not a string literal is passed through unchanged.
                return $"format({(pattern is null ? Arg(0) : Lit(Regex.Replace(pattern, @"%[-+ 0#]*[0-9]*(?:\.[0-9]+)?[dioxXucfeEgG]", "%s")))}{Join(Empty, args.Skip(1).Select(e => ", " + Expr(e)))})";
            case "random":
                return $"floor(random() * 9223372036854775807)::bigint" + Note("random() in SQLite returns a random 64-bit integer; this is an approximation");
            case "typeof":
                return "pg_typeof(" + Arg(0) + ")::text" + Note("typeof() returns PostgreSQL type names");
            case "hex":
                return "upper(encode(CAST(" + Arg(0) + " AS bytea), 'hex'))";
            case "quote":
                return "quote_nullable(" + Arg(0) + ")";
            case "char":
                return Join(" || ", args.Select(e => "chr(" + Expr(e) + ")"));
            case "unicode":
                return "ascii(" + Arg(0) + ")";
            case "last_insert_rowid":
                return "lastval()" + Note("last_insert_rowid() became lastval(); prefer INSERT ... RETURNING");
            case "changes":
                return Unsupported("changes() has no PostgreSQL counterpart; use GET DIAGNOSTICS", Show(c), "NULL");

            case "json_extract" when args.Count == 2:
                return $"jsonb_path_query_first(CAST({Arg(0)} AS jsonb), CAST({Arg(1)} AS jsonpath)) #>> '{{}}'";
            case "json_group_array":
                return Aggregate("json_agg", c, args);
            case "json_object":
                return "json_build_object(" + ArgList() + ")";
            case "json_array":
                return "json_build_array(" + ArgList() + ")";
            case "json":
                return "CAST(" + Arg(0) + " AS json)";
            case "raise":
                return Unsupported("RAISE() outside a trigger", Show(c), "NULL");

            case "nullif" or "length" or "substr" or "trunc" or "round" or "rtrim" or "lower" or "ltrim" or "log10"
                or "upper" or "ntile" or "floor" or "power" or "percent_rank" or "mod" or "sin" or "abs" or "lag"
                or "log" or "exp" or "cos" or "tan" or "pow" or "coalesce" or "lead" or "trim" or "ceil" or "rank"
                or "sqrt" or "sign" or "substring" or "cume_dist" or "ceiling" or "replace" or "degrees" or "radians"
                or "first_value" or "row_number" or "dense_rank" or "last_value" or "ln" or "pi":
                return (name == "pow" ? "power" : name) + "(" + ArgList() + ")";
        }

        return name + "(" + ArgList() + ")"
            + Note(c.Function.Last + "() was kept as written; check that PostgreSQL has it");

        string ArgList() => Join(", ", args.Select(Expr));
    }

    /// <summary>The timestamp a strftime() time value stands for: now() when it is missing or 'now', otherwise the value cast to timestamp.</summary>
    private string Moment(PgToTSql.PgExpr? e) =>
        e is not null && StringArg(e) != "now" ? "CAST(" + Expr(e) + " AS timestamp)" : "now()";

    /// <summary>
    /// Each directive is read once, so the SS that '%f' produces is not converted again, and an
    /// escaped percent ends up as a single '%'. Other letters are quoted so that to_char copies them.
    /// </summary>
    private static string FromStrftime(string fmt)
    {
        var b = new StringBuilder();
        for (int i = 0; i < fmt.Length; ++i)
        {
            var d = fmt[i] == '%' && i + 1 < fmt.Length ? fmt[i + 1] switch
            {
                'Y' => "YYYY", 'm' => "MM", 'd' => "DD", 'H' => "HH24", 'M' => "MI", 'S' => "SS",
                'f' => "SS.MS", 'j' => "DDD", 'w' => "D", 'W' => "WW", '%' => "%", _ => null,
            } : null;
            if (d is not null) { b.Append(d); ++i; }
            else if (char.IsLetter(fmt[i])) b.Append('"').Append(fmt[i]).Append('"');
            else b.Append(fmt[i] == '"' ? "\\\"" : fmt[i].ToString());
        }
        return b.ToString();
    }

    private string SqliteDate(string function, List<PgToTSql.PgExpr> args)
    {
        // The time value is read as UTC; a modifier with no counterpart is dropped with a note.
        string moment = args.Count is 0 || StringArg(args[0]) == "now" ? "(now() AT TIME ZONE 'utc')" : "CAST(" + Expr(args[0]) + " AS timestamp)";

        foreach (var m in args.Skip(1))
        {
            var mod = StringArg(m)?.Trim().ToLowerInvariant();
            // A modifier that is not a string literal cannot be interpreted, so it is noted and
            // skipped.
            if (mod is null) { moment += Note("a computed date modifier was dropped"); continue; }

            // '+2 days', '-1 hours'...
            var add = Regex.Match(mod, @"^(?<n>[-+]?\d+(?:\.\d+)?)\s+(?<u>years?|months?|days?|hours?|minutes?|seconds?)$");
            if (add.Success) { moment = $"({moment} + interval {Lit(add.Groups["n"].Value + " " + add.Groups["u"].Value)})"; continue; }
            // mod[9..] is the text after "start of ", so 'start of month' becomes
            // date_trunc('month', ...).
            if (mod.StartsWith("start of ", StringComparison.Ordinal)) { moment = $"date_trunc({Lit(mod[9..])}, {moment})"; continue; }
            // The naive value is treated as UTC and shifted into the session's time zone.
            if (mod == "localtime") { moment = "((" + moment + ") AT TIME ZONE 'utc' AT TIME ZONE current_setting('TimeZone'))"; continue; }
            if (mod is "utc" or "unixepoch")
            {
                // 'unixepoch' as a modifier means: treat the argument as epoch seconds.
                if (args.Count == 2 && mod == "unixepoch") { moment = "(to_timestamp(" + Expr(args[0]) + ") AT TIME ZONE 'utc')"; continue; }
            }
            moment += Note("date modifier '" + mod + "' was dropped");
        }

        return function switch
        {
            "date" => "CAST(" + moment + " AS date)",
            "time" => "CAST(" + moment + " AS time)",
            _ => moment,
        };
    }

    public string OrderBy(IReadOnlyList<PgToTSql.PgOrder> order) => "ORDER BY " + Join(", ", order.Select(OrderTerm));

    private string OrderTerm(PgToTSql.PgOrder o)
    {
        // SQLite gets a null test ahead of the term where the requested null placement differs from its default (nulls sort lowest).
        var e = Expr(o.Expr);
        var t = e + (o.Descending ? " DESC" : Empty);
        // MySQL targets and sources handle ordering, including null placement, on their own path,
        // before any NULLS clause is added here.
        if (toMySql || fromMySql) return MySqlOrderTerm(o, t);

        if (o.Nulls is null) return t;
        bool last = o.Nulls.Equals("last", StringComparison.OrdinalIgnoreCase);
        if (!toSqlite) return t + (last ? " NULLS LAST" : " NULLS FIRST");

        // SQLite sorts nulls lowest, so ascending puts them first and descending puts them last. A
        // leading null test is needed only when the requested placement differs from that default.
        // For ASC NULLS LAST the output is "e IS NULL, e": non-null rows give 0 and sort ahead of
        // the nulls, which give 1. For DESC NULLS FIRST it is "e IS NOT NULL, e DESC": nulls give
        // 0 and come first.
        return last != o.Descending
            ? e + " IS " + (last ? Empty : "NOT ") + "NULL, " + t : t;
    }

    // ----- Queries ----------------------------------------------------------

    public string Query(PgToTSql.PgQuery q)
    {
        var b = new StringBuilder();
        if (q.With.Count > 0)
        {
            b.Append("WITH ").Append(q.Recursive ? "RECURSIVE " : Empty)
                .Append(Join(", ", q.With.Select(c => ctx.Ident(c.Name) + (c.Columns.Count == 0 ? Empty : "(" + Join(", ", c.Columns.Select(ctx.Ident)) + ")")
                    + " AS (" + (c.Body is PgToTSql.PgSelectStatement sel ? Query(sel.Query) : Statement(c.Body).TrimEnd(';')) + ")")))
                .Append(' ');
        }
        b.Append(Body(q.Body));
        if (q.OrderBy.Count > 0) b.Append(' ').Append(OrderBy(q.OrderBy));
        if (q.Limit is not null) b.Append(" LIMIT ").Append(Expr(q.Limit));
        // SQLite and MySQL accept OFFSET only after a LIMIT. Without one, SQLite gets LIMIT -1,
        // which means no limit. MySQL gets the largest unsigned 64-bit value as an unbounded
        // limit.
        if (q.Offset is not null) b.Append(q.Limit is null && toSqlite ? " LIMIT -1"
            : q.Limit is null && toMySql ? " LIMIT 18446744073709551615" : Empty).Append(" OFFSET ").Append(Expr(q.Offset));
        if (q.LockingClause) b.Append(Note("FOR UPDATE / FOR SHARE dropped"));
        return b.ToString();
    }

    private string Body(PgToTSql.PgQueryBody body) => body switch
    {
        PgSelectCore s => Select(s),
        PgSetOp op => $"{Body(op.Left)} {op.Op.ToUpperInvariant()}{(op.All ? " ALL" : Empty)} {Body(op.Right)}",
        PgNestedQuery n => toSqlite ? "SELECT * FROM (" + Query(n.Query) + ")" : "(" + Query(n.Query) + ")",
        PgValuesBody v => "VALUES " + ValuesRows(v.Rows),
        _ => Unsupported("query not translated", body.GetType().Name, "SELECT NULL"),
    };

    /// <summary>A VALUES list: MySQL writes each row as ROW(...), MariaDB and the other targets as a plain parenthesized list.</summary>
    private string ValuesRows(IReadOnlyList<IReadOnlyList<PgToTSql.PgExpr>> rows) =>
        Join(", ", rows.Select(r => (toMySql && !toMariaDb ? "ROW(" : "(") + Join(", ", r.Select(Expr)) + ")"));

    private string Select(PgSelectCore s)
    {
        var b = new StringBuilder("SELECT ");
        if (s.Distinct)
        {
            // Outside PostgreSQL, DISTINCT ON is reduced to a plain DISTINCT, with a note in the
            // output.
            if (s.DistinctOn is not null && !toPg) b.Append("DISTINCT ").Append(Note("DISTINCT ON is not supported: rewrite with ROW_NUMBER() OVER (PARTITION BY ...)").Trim()).Append(' ');
            else b.Append(s.DistinctOn is null ? "DISTINCT " : "DISTINCT ON (" + Join(", ", s.DistinctOn.Select(Expr)) + ") ");
        }
        // A select with no targets prints NULL so that the statement stays valid.
        b.Append(s.Targets.Count == 0 ? "NULL" : Join(", ", s.Targets.Select(t => Expr(t.Expr) + (t.Alias is null ? Empty : " AS " + ctx.Ident(t.Alias)))));
        if (s.From.Count > 0) b.Append(" FROM ").Append(Join(", ", s.From.Select(From)));
        if (s.Where is not null) b.Append(" WHERE ").Append(Expr(s.Where));
        if (s.GroupBy.Count > 0) b.Append(" GROUP BY ").Append(Join(", ", s.GroupBy.Select(Expr)));
        if (s.Having is not null) b.Append(" HAVING ").Append(Expr(s.Having));
        return b.ToString();
    }

    /// <summary>A derived table with named columns, written as a common table expression of the same name that is selected from.</summary>
    private string MariaDbColumnAliases(string alias, IReadOnlyList<string> columns, string query) =>
        $"(WITH {ctx.Ident(alias)}({Join(", ", columns.Select(ctx.Ident))}) AS ({query}) SELECT * FROM {ctx.Ident(alias)}) AS {ctx.Ident(alias)}";

    /// <summary>
    /// The column list comes after the alias, and it is printed even when there is no alias.
    /// </summary>
    private string Alias(string? alias, IReadOnlyList<string> columns) =>
        (alias is null ? Empty : " AS " + ctx.Ident(alias))
            + (columns.Count is 0 ? Empty : "(" + Join(", ", columns.Select(ctx.Ident)) + ")");
}
