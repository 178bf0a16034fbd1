using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion.Sqlite;

internal sealed partial class SqlPrinter
{
    private string CastToMySql(PgCast c)
    {
        // A cast to a regclass/regtype/oid keeps the name it is handed: MySQL
        // has no equivalent type, so casting to SIGNED would be wrong.
        var named = c.Type.Trim().ToLowerInvariant();
        // Only a literal operand is passed through unchanged; a computed operand falls through to
        // the general cast handling below.
        if ((named is "regclass" or "regproc" or "regtype" or "oid" or "name") && c.Operand is PgLiteral)
            return Expr(c.Operand);
        if (named == "interval")
            return Unsupported($"an interval value has no {TargetDisplay} counterpart (only date arithmetic is translated)",
                               Show(c), "NULL");
        // A cast to boolean: a numeric literal is true when nonzero, a string
        // literal by PostgreSQL's spellings of true; a column whose name marks
        // it boolean is already TINYINT(1), anything else is tested against zero.
        if (named is "boolean" or "bool")
        {
            var operand = Unparen(c.Operand);
            if (operand is PgLiteral flag && flag.Kind == LiteralKind.Number)
                return flag.Value.Trim('0', '.', '-').Length == 0 ? "FALSE" : "TRUE";
            var text = StringArg(operand);
            if (text != null)
            {
                var token = text.Trim().ToLowerInvariant();
                // Any string that is not one of PostgreSQL's true spellings becomes FALSE,
                // including spellings PostgreSQL would reject.
                return token is "t" or "true" or "y" or "yes" or "on" or "1" ? "TRUE" : "FALSE";
            }
            // A column that is not known to be boolean is compared against zero, because MySQL
            // treats any nonzero number as true.
            return IsBooleanColumn(operand) ? Expr(c.Operand) : $"({Expr(c.Operand)} <> 0)";
        }
        // The out flag reports a character target type, so a string literal can be printed as
        // itself without a CAST.
        var t = MySqlCastType(c.Type, out var isText, 0);
        if (isText)
        {
            var literal = StringArg(c.Operand);
            if (literal != null)
                return Lit(literal);
        }
        // A bare JSON value is already valid JSON text, which is what CAST AS
        // JSON produces: only a string needs converting.
        if (toMariaDb && t == "JSON")
            return Expr(c.Operand);
        // A literal that can be written back as a number is the literal itself; so is one cast
        // to an unbounded numeric, which rounds nothing.
        if (Unparen(c.Operand) is PgLiteral lit && lit.Kind == LiteralKind.Number
            && (t == "FLOAT" || t == "DOUBLE" || t == "DECIMAL(65,30)" || (t == "SIGNED" && lit.Value.TrimStart('-').All(char.IsDigit))))
            return lit.Value;
        if (t != null)
            return $"CAST({Expr(c.Operand)} AS {t})";
        return Unsupported($"a cast to {c.Type} has no {TargetDisplay} counterpart", Show(c), "NULL");
    }

    private string TypedLiteralToMySql(PgTypedLiteral t)
    {
        var name = t.Type.ToLowerInvariant();
        if (name == "interval")
            return Unsupported($"an interval value has no {TargetDisplay} counterpart (only date arithmetic is translated)",
                               $"interval '{t.Value}'", "NULL");
        if (name == "date") return $"DATE {Lit(t.Value)}";
        if (name.StartsWith("timestamp", StringComparison.Ordinal)) return $"TIMESTAMP {Lit(t.Value)}";
        if (name.StartsWith("time", StringComparison.Ordinal)) return $"TIME {Lit(t.Value)}";
        // The hex bytea format: the textual form written as-is is a character
        // string, not the bytes it names.
        if (name == "bytea" && t.Value.StartsWith("\\x", StringComparison.OrdinalIgnoreCase))
            return "x'" + t.Value[2..] + "'";
        // Every other typed literal is handled as a cast of its text, so both forms share one set
        // of rules.
        return CastToMySql(new PgCast(new PgLiteral(LiteralKind.String, t.Value), t.Type));
    }

    private string ToMySql(string name, List<PgExpr> args, PgCall c)
    {
        switch (name)
        {
            case "now": case "current_timestamp": case "transaction_timestamp":
            case "statement_timestamp": case "localtimestamp":
                // The time fixed when the statement started.
                return "CURRENT_TIMESTAMP";
            case "clock_timestamp":
                // The wall clock, read anew at each call rather than fixed for
                // the statement.
                return "SYSDATE(6)";
            case "current_date":
                return "CURRENT_DATE";
            case "current_time": case "localtime":
                return "CURRENT_TIME";
            case "sum": case "avg": case "min": case "max": case "count":
                return Aggregate(name.ToUpperInvariant(), c, args);
            // Once the column is known TINYINT(1) the operand is already 0/1,
            // and MIN / MAX answer NULL over an empty set exactly as
            // PostgreSQL's bool_* aggregates do.
            case "every": case "bool_and":
                // MIN over 0/1 values is 1 only when every row is 1, which is what bool_and
                // answers.
                return Aggregate("MIN", c, args);
            case "bool_or":
                return Aggregate("MAX", c, args);
            case "string_agg":
                return GroupConcat(c, args);
            case "array_agg":
            // jsonb_agg and json_agg both speak JSON, which is what
            // JSON_ARRAYAGG answers; the json/jsonb distinction has no MySQL
            // counterpart.
            case "jsonb_agg":
            case "json_agg":
                // The note is added only for array_agg. The json and jsonb aggregates already
                // produced JSON, so nothing changes for them.
                return Aggregate("JSON_ARRAYAGG", c, args) + (name == "array_agg"
                    ? Note("array_agg() became JSON_ARRAYAGG(): a JSON array") : "");
            case "json_object_agg":
            case "jsonb_object_agg":
                return Aggregate("JSON_OBJECTAGG", c, args);
            case "lag": case "sin": case "tan": case "abs": case "cos": case "exp": case "mod": case "md5":
            case "percent_rank": case "nth_value": case "cume_dist": case "lower": case "log10":
            case "upper": case "round": case "right": case "floor": case "atan2": case "ascii": case "ntile":
            case "coalesce": case "replace": case "degrees": case "radians": case "reverse":
            case "row_number": case "dense_rank": case "last_value": case "nullif": case "repeat":
            case "sign": case "sqrt": case "asin": case "acos": case "atan": case "lead": case "left": case "rank":
            case "ln": case "pi": case "first_value":
                return name.ToUpperInvariant() + "(" + Args() + ")";
            case "least": case "greatest":
                return name.ToUpperInvariant() + "(" + Args() + ")" + Note(
                    $"{TargetDisplay}'s {name.ToUpperInvariant()}() is NULL when any argument is NULL; PostgreSQL's {name}() skips NULLs");
            case "lpad": case "rpad":
                // MySQL's LPAD and RPAD need a pad string, so the two-argument form gets
                // PostgreSQL's default single space.
                return name.ToUpperInvariant() + "(" + Args() + (args.Count == 2 ? ", ' '" : "") + ")";
            case "ceiling": case "ceil":
                return "CEIL(" + Text(0) + ")";
            case "pow": case "power":
                return "POW(" + Text(0) + ", " + Text(1) + ")";
            // PostgreSQL log() is base 10; MySQL LOG() takes the base first.
            case "log":
                // With two arguments the base is already first in both dialects, so the order is
                // kept.
                return args.Count == 1 ? "LOG10(" + Text(0) + ")" : "LOG(" + Text(0) + ", " + Text(1) + ")";
            // MySQL names it TRUNCATE() and needs the number of digits.
            case "trunc":
                // When no digit count is given, 0 digits reproduces trunc(x).
                return "TRUNCATE(" + Text(0) + ", " + (args.Count > 1 ? Text(1) : "0") + ")";
            case "random":
                return "RAND()";
            case "character_length": case "length": case "char_length":
                return "CHAR_LENGTH(" + Text(0) + ")";
            case "octet_length":
                return "LENGTH(" + Text(0) + ")";
            case "substring": case "substr":
                return "SUBSTRING(" + Args() + ")";
            case "strpos":
                // PostgreSQL's strpos takes the string first and MySQL's LOCATE takes the
                // substring first. So strpos('abc', 'b') becomes LOCATE('b', 'abc'), and both
                // answer 2.
                return "LOCATE(" + Text(1) + ", " + Text(0) + ")";
            case "ltrim": case "rtrim": case "btrim":
                return TrimToMySql(name, args, c);
            case "concat":
                // Every argument is wrapped in COALESCE because PostgreSQL's concat() skips NULLs,
                // while a single NULL makes MySQL's CONCAT() NULL.
                return "CONCAT(" + string.Join(", ", args.Select(s => $"COALESCE({Expr(s)}, '')")) + ")";
            // CONCAT_WS takes its separator first, as PostgreSQL's does.
            case "concat_ws":
                return "CONCAT_WS(" + Args() + ")";
            case "chr":
                return "CHAR(" + Text(0) + " USING utf8mb4)";
            // MariaDB's REGEXP_REPLACE is always global; MySQL's takes an
            // occurrence and a match type.
            case "regexp_replace" when toMariaDb:
                return RegexpReplaceToMariaDb(args, c);
            case "regexp_replace" when RegexpReplaceToMySql(args) is { } rr:
                return rr;
            case "gen_random_uuid": case "uuid_generate_v4": return "UUID()";
            // If the unit is not a string literal, the when clause fails and the call falls to the
            // default branch, which keeps it as written.
            case "date_trunc" when StringArg(args[0]) is { } unit:
                return DateTruncToMySql(unit.ToLowerInvariant(), Text(1), c);
            case "date_part" when StringArg(args[0]) is { } field:
                return MySqlExtract(field.ToLowerInvariant(), Text(1));
            // If the format has no MySQL counterpart, ToMySqlDateFormat returns null. The call
            // then falls to the default branch instead of being half-translated.
            case "to_char" when args.Count == 2 && StringArg(args[1]) is { } fmt && ToMySqlDateFormat(fmt) is { } mysqlFmt:
                return "DATE_FORMAT(" + Text(0) + ", " + Lit(mysqlFmt) + ")";
            case "to_date" when args.Count == 2 && StringArg(args[1]) is { } fmt && ToMySqlDateFormat(fmt) is { } mysqlFmt:
                return "STR_TO_DATE(" + Text(0) + ", " + Lit(mysqlFmt) + ")";
            case "to_timestamp" when args.Count == 2 && StringArg(args[1]) is { } fmt && ToMySqlDateFormat(fmt) is { } mysqlFmt:
                return "STR_TO_DATE(" + Text(0) + ", " + Lit(mysqlFmt) + ")";
            case "to_timestamp" when args.Count == 1:
                return "FROM_UNIXTIME(" + Text(0) + ")";
            case "make_date":
                // The parts are joined as numbers without zero padding, so make_date(y, 3, 5)
                // becomes 'y-3-5'. %c and %e accept one-digit months and days.
                return "STR_TO_DATE(CONCAT_WS('-', " + Args() + "), '%Y-%c-%e')";
            // MariaDB has sequences; MySQL has none, where an AUTO_INCREMENT
            // column or application logic takes their place.
            case "nextval": case "currval": case "setval":
                if (toMariaDb && args.Count > 0 && StringArg(args[0]) is { } seq)
                    return SequenceCallToMariaDb(name, seq, args, c);
                return Unsupported($"{TargetDisplay} has no sequences: {name}() must become AUTO_INCREMENT or application logic",
                                   Show(c), "NULL");
            // MySQL's CURRENT_USER() is the account that owns the running code,
            // 'user@host'; PostgreSQL's is a role name.
            case "current_user": case "current_role": case "session_user": case "user":
                return "CURRENT_USER()" + Note($"{TargetDisplay}'s CURRENT_USER() is 'user@host', not a role name");
            case "current_schema": case "current_catalog": case "current_database":
                return "DATABASE()";
            // JSON_OBJECT takes keys and values alternating, as
            // jsonb_build_object() does.
            case "json_build_object": case "jsonb_build_object":
                return "JSON_OBJECT(" + Args() + ")";
            case "jsonb_build_array": case "json_build_array":
                return "JSON_ARRAY(" + Args() + ")";
            default:
                return c.Function.Last + "(" + Args() + ")" + Note(c.Function.Last + "() was kept as written; check that " + TargetDisplay + " has it");
        }
        string Args() => string.Join(", ", args.Select(Expr));
        string Text(int i) => Expr(args[i]);
    }

    // The sequence's name is the first argument, as a string literal: look the
    // moved declaration up so a qualification printed on one side and not the
    // other still finds it.
    private string SequenceCallToMariaDb(string name, string sequence, List<PgExpr> args, PgCall c)
    {
        // The name is split on dots outside double quotes. A quoted part keeps its case and ""
        // becomes ". An unquoted part is lowercased, as PostgreSQL folds it. So public."MySeq"
        // gives [public, MySeq].
        var parts = Regex.Matches(sequence, "\"((?:[^\"]|\"\")*)\"|([^.\"]+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : m.Groups[2].Value.Trim().ToLowerInvariant())
            .ToList();
        // A name with no parts, or with more than schema and name, is rejected.
        if (parts.Count is 0 or > 2)
            return Unsupported("sequence name " + sequence + " not understood", Show(c), "NULL");
        // An unqualified name is placed in the default schema, so the lookup below has a schema to
        // compare.
        var named = new PortableName(parts.Count == 2 ? parts[0] : ctx.Schema.DefaultSchema, parts[^1]);
        // The lookup ignores case. When no moved sequence matches, the name as parsed is used.
        named = ctx.Schema.Sequences.Select(s => s.Name)
            .FirstOrDefault(s => string.Equals(s.Schema, named.Schema, StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(s.Name, named.Name, StringComparison.OrdinalIgnoreCase)) ?? named;
        var q = ctx.Qualified(named);
        return name switch
        {
            "nextval" => "NEXTVAL(" + q + ")",
            "currval" => "LASTVAL(" + q + ")",
            _ when args.Count == 2 => "SETVAL(" + q + ", " + Expr(args[1]) + ")",
            _ when args.Count == 3 && Unparen(args[2]) is PgLiteral flag
                   && flag.Kind is LiteralKind.True or LiteralKind.False
                => "SETVAL(" + q + ", " + Expr(args[1])
                   + (flag.Kind == LiteralKind.False ? ", 0" : "") + ")",
            _ => Unsupported("setval() with a computed is_called flag not translated", Show(c), "NULL"),
        };
    }

    private string RegexpReplaceToMariaDb(List<PgExpr> args, PgCall c)
    {
        // With three arguments there are no flags. With four, flags that are not a literal come
        // back null and are reported below.
        var flags = args.Count == 4 ? StringArg(args[3]) : (args.Count == 3 ? "" : null);
        // A backslash in the replacement may be a group reference, whose spelling differs between
        // the dialects, so such a replacement is not translated.
        if (args.Count < 3 || StringArg(args[2]) is not { } repl
            || repl.Contains('\\', StringComparison.Ordinal) || flags is null)
            return Unsupported("regexp_replace() with a computed or back-referencing replacement not translated",
                               Show(c), "NULL");
        return flags switch
        {
            "g" => $"REGEXP_REPLACE({Expr(args[0])}, {PcrePattern(args[1], false)}, {Expr(args[2])})",
            "gi" or "ig" => $"REGEXP_REPLACE({Expr(args[0])}, {PcrePattern(args[1], true)}, {Expr(args[2])})",
            // MariaDB's REGEXP_REPLACE has no non-global variant.
            "" or "i" => Unsupported("MariaDB's REGEXP_REPLACE replaces every match; PostgreSQL's without 'g' only the first",
                                     Show(c), "NULL"),
            _ => Unsupported($"regexp_replace() flags '{flags}' not translated", Show(c), "NULL"),
        };
    }

    // GROUP_CONCAT() is MySQL's string_agg(): a DISTINCT inside runs against
    // the argument, the ORDER BY forms just before the final paren, and the
    // separator follows SEPARATOR. MySQL cuts the result off at
    // group_concat_max_len rather than erroring, so the translation says so once.
    private string GroupConcat(PgCall c, List<PgExpr> args)
    {
        if (!(args.Count >= 2 && StringArg(args[1]) is { } separator))
            return Unsupported($"string_agg() with a computed separator: {TargetDisplay}'s GROUP_CONCAT needs a literal one", Show(c), "NULL");
        var value = Expr(args[0]);
        if (c.Filter != null)
            value = $"CASE WHEN {Expr(c.Filter)} THEN {value} END";
        var ordered = c.OrderBy.Count > 0 ? " " + OrderBy(c.OrderBy) : "";
        return $"GROUP_CONCAT({(c.Distinct ? "DISTINCT " : "")}{value}{ordered} SEPARATOR {Lit(separator)})"
             + Note($"GROUP_CONCAT() is cut off at group_concat_max_len ({(toMariaDb ? "1 MB" : "1024 bytes")} unless raised)");
    }

    // MySQL's TRIM/LTRIM/RTRIM remove a whole string, where the PostgreSQL
    // functions take a set of characters: only a single-character set has an
    // equivalent, and with a literal one it is the TRIM(BOTH ... FROM ...)
    // spelling. Any other set is reported as unsupported.
    private string TrimToMySql(string name, List<PgExpr> args, PgCall c)
    {
        if (args.Count == 1)
            return (name == "btrim" ? "TRIM" : name.ToUpperInvariant()) + "(" + Expr(args[0]) + ")";
        var set = StringArg(args[1]);
        if (set is { Length: 1 })
        {
            var side = name switch { "ltrim" => "LEADING", "rtrim" => "TRAILING", _ => "BOTH" };
            return $"TRIM({side} {Lit(set)} FROM {Expr(args[0])})";
        }
        return Unsupported($"trimming a set of characters has no {TargetDisplay} counterpart ({TargetDisplay}'s TRIM removes a whole string)", Show(c), "NULL");
    }

    // A replacement holding a backslash may refer to a group, which MySQL
    // spells differently; it and a computed replacement are left as written.
    private string RegexpReplaceToMySql(List<PgExpr> args)
    {
        // Returning null makes the when clause in ToMySql fail, so the call reaches the default
        // branch and is kept as written.
        if (args.Count is < 3 or > 4 || StringArg(args[2]) is not { } repl || repl.Contains('\\', StringComparison.Ordinal))
            return null;
        // Flags that are not a literal come back null, hit the discard arm and also yield null.
        var flags = args.Count == 4 ? StringArg(args[3]) : "";
        return flags switch
        {
            // Position, occurrence (0 replaces every match) and match type.
            "" => $"REGEXP_REPLACE({Expr(args[0])}, {Expr(args[1])}, {Expr(args[2])}, 1, 1, 'c')",
            "g" => $"REGEXP_REPLACE({Expr(args[0])}, {Expr(args[1])}, {Expr(args[2])}, 1, 0, 'c')",
            "i" => $"REGEXP_REPLACE({Expr(args[0])}, {Expr(args[1])}, {Expr(args[2])}, 1, 1, 'i')",
            "gi" or "ig" => $"REGEXP_REPLACE({Expr(args[0])}, {Expr(args[1])}, {Expr(args[2])}, 1, 0, 'i')",
            _ => null,
        };
    }

    // Truncating a temporal value to a unit, which MySQL has no function for.
    private string DateTruncToMySql(string unit, string source, PgCall c) => unit switch
    {
        "year" => "CAST(DATE_FORMAT(" + source + ", '%Y-01-01') AS DATETIME)",
        "quarter" => $"CAST(MAKEDATE(YEAR({source}), 1) + INTERVAL (QUARTER({source}) - 1) QUARTER AS DATETIME)",
        "month" => "CAST(DATE_FORMAT(" + source + ", '%Y-%m-01') AS DATETIME)",
        // PostgreSQL weeks run Monday to Sunday and yield a midnight timestamp.
        "week" => $"CAST(DATE({source}) - INTERVAL WEEKDAY({source}) DAY AS DATETIME)",
        "day" => "CAST(DATE(" + source + ") AS DATETIME)",
        "hour" => "CAST(DATE_FORMAT(" + source + ", '%Y-%m-%d %H:00:00') AS DATETIME)",
        "minute" => "CAST(DATE_FORMAT(" + source + ", '%Y-%m-%d %H:%i:00') AS DATETIME)",
        "second" => "CAST(DATE_FORMAT(" + source + ", '%Y-%m-%d %H:%i:%s') AS DATETIME)",
        _ => Unsupported($"date_trunc('{unit}') not translated", Show(c), "NULL"),
    };

    // PostgreSQL's to_char() patterns with MySQL's DATE_FORMAT() spelling of each; a pattern comes
    // before any shorter one it starts with.
    private static readonly (string, string)[] DateFormatTokens =
    [
        ("FMMonth", "%M"), ("FMDay", "%W"), ("FMDD", "%e"), ("FMMM", "%c"), ("FMHH24", "%k"), ("FMHH12", "%l"), ("FMHH", "%l"),
        ("YYYY", "%Y"), ("YY", "%y"), ("Month", "%M"), ("Mon", "%b"), ("MM", "%m"), ("MI", "%i"),
        ("DDD", "%j"), ("DD", "%d"), ("Day", "%W"), ("Dy", "%a"),
        ("HH24", "%H"), ("HH12", "%h"), ("HH", "%h"), ("SS", "%s"), ("US", "%f"), ("AM", "%p"), ("PM", "%p"),
        ("yyyy", "%Y"), ("yy", "%y"), ("mm", "%m"), ("mi", "%i"), ("ddd", "%j"), ("dd", "%d"),
        ("hh24", "%H"), ("hh12", "%h"), ("hh", "%h"), ("ss", "%s"), ("us", "%f"),
    ];

    // A DATE_FORMAT() format as a to_char() one, through DateFormatTokens read backwards: letters
    // written as they are go in double quotes; null when a specifier has no pattern.
    private static string? FromMySqlDateFormat(string fmt)
    {
        var result = new StringBuilder();
        for (var i = 0; i < fmt.Length; i++)
        {
            if (fmt[i] == '%' && i + 1 < fmt.Length)
            {
                var spec = "%" + (fmt[++i] switch { 'S' => 's', 'I' => 'h', var x => x });
                if (spec == "%%") { result.Append('%'); continue; }
                var token = DateFormatTokens.FirstOrDefault(t => t.Item2 == spec);
                if (token.Item1 == null) return null;
                result.Append(token.Item1);
            }
            else if (fmt[i] == '"')
                return null;
            else
                result.Append(char.IsLetter(fmt[i]) ? "\"" + fmt[i] + "\"" : fmt[i].ToString());
        }
        return result.ToString();
    }

    // Walks the pattern against DateFormatTokens: a double-quoted run is
    // literal text, any other letter or digit makes the pattern untranslatable.
    private static string ToMySqlDateFormat(string fmt)
    {
        var result = new StringBuilder();
        var i = 0;
        while (i < fmt.Length)
        {
            // The first token in DateFormatTokens that matches at this position wins, so the list
            // order decides between tokens that share a prefix.
            var token = DateFormatTokens.FirstOrDefault(t => string.CompareOrdinal(fmt, i, t.Item1, 0, t.Item1.Length) == 0);
            // A default tuple has a null Item1, which means no token matched here.
            if (token.Item1 != null)
            {
                result.Append(token.Item2);
                i += token.Item1.Length;
            }
            else if (fmt[i] == '"')
            {
                var close = fmt.IndexOf('"', i + 1);
                // An unclosed quote makes the whole format untranslatable.
                if (close < 0) return null;
                // Quoted text may contain %, which is doubled so DATE_FORMAT prints it literally.
                result.Append(fmt[(i + 1)..close].Replace("%", "%%", StringComparison.Ordinal));
                i = close + 1;
            }
            else if (char.IsLetterOrDigit(fmt[i]))
                return null;
            else
            {
                result.Append(fmt[i] == '%' ? "%%" : fmt[i].ToString());
                i++;
            }
        }
        return result.ToString();
    }

    // MySQL operators whose PostgreSQL meaning differs; null leaves the
    // operator as written.
    private string BinaryFromMySql(PgBinary b)
    {
        switch (b.Op)
        {
            // MySQL's DIV is integer division, which PostgreSQL's / is between
            // integers; MySQL's / never truncates, so an integer pair is
            // divided as numeric.
            case "div":
                // Between two integers, PostgreSQL's / already truncates. Otherwise div() gives
                // the integer quotient.
                return IsInteger(b.Left) && IsInteger(b.Right)
                    ? Expr(b.Left) + " / " + Expr(b.Right)
                    : $"div({Expr(b.Left)}, {Expr(b.Right)})";
            case "/" when IsInteger(b.Left) && IsInteger(b.Right):
                // MySQL gives 7 / 2 = 3.5, while PostgreSQL integer division gives 3. Casting the
                // left side to numeric restores 3.5.
                return "CAST(" + Expr(b.Left) + " AS numeric) / " + Expr(b.Right);
            // Where one side is a boolean column, a 0/1 literal becomes a
            // literal of PostgreSQL's boolean type.
            case "=" or "<>" when IsBooleanColumn(b.Left) && BoolLiteral(b.Right) is { } flag:
                return $"{Expr(b.Left)} {b.Op} {flag}";
            // The same with the column on the right.
            case "=" or "<>" when IsBooleanColumn(b.Right) && BoolLiteral(b.Left) is { } flag:
                return $"{flag} {b.Op} {Expr(b.Right)}";
            case "->" or "->>"
                when StringArg(b.Right) is { } path:
                return JsonPathToPg(b.Left, path, b.Op == "->>", $"{Show(b.Left)} {b.Op} '{path}'");
            default:
                return null; // not translated, printed as-is
        }
    }

    // A numeric literal 1 or 0 as PostgreSQL's true or false; anything else
    // is null.
    private static string BoolLiteral(PgExpr e)
    {
        // Only the exact spellings "1" and "0" qualify; "1.0" or "01" yields null, and the
        // comparison is left as written.
        if (Unparen(e) is PgLiteral { Kind: LiteralKind.Number } n) return n.Value switch { "1" => "true", "0" => "false", _ => null };
        return null;
    }

    private string JsonPathToPg(PgExpr doc, string path, bool text, string original)
    {
        var steps = MySqlJsonPath(path);
        if (steps == null)
            return Unsupported("JSON path not translated (wildcards and ranges have no PostgreSQL operator)", original, "NULL");
        var d = Expr(doc);
        if (steps.Count == 0)
            return text ? $"({d} #>> '{{}}')" : d;
        if (steps.Count == 1)
            return $"({d} {(text ? "->>" : "->")} {(steps[0].Index ? steps[0].Name : Lit(steps[0].Name))})";
        var components = string.Join(',', steps.Select(s =>
            s.Index || !Regex.IsMatch(s.Name, @"[,{}""\\\s]|^$")
                ? s.Name
                : "\"" + s.Name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\""));
        return $"({d} {(text ? "#>>" : "#>")} {Lit("{" + components + "}")})";
    }

    // MySQL paths are dollar sign, then .key, ."quoted key" or [index] segments.
    private static List<(string Name, bool Index)> MySqlJsonPath(string path)
    {
        var p = path.Trim();
        if (!p.StartsWith('$')) return null;
        var steps = new List<(string, bool)>();
        int i = 1;
        while (i < p.Length)
        {
            // \A anchors the match at the current position. Only a plain key, a quoted key or a
            // non-negative index is accepted, so wildcards and ranges end the parse with null.
            var m = Regex.Match(p[i..], @"\A(?:\.(?<key>[A-Za-z_$][A-Za-z0-9_$]*)|\.""(?<quoted>(?:[^""\\]|\\.)*)""|\[(?<index>\d+)\])");
            if (!m.Success) return null;
            steps.Add(m.Groups["index"].Success ? (m.Groups["index"].Value, true)
                    : m.Groups["quoted"].Success ? (Regex.Unescape(m.Groups["quoted"].Value), false)
                                  : (m.Groups["key"].Value, false));
            i += m.Length;
        }
        return steps;
    }

    // MySQL's EXTRACT fields in PostgreSQL's spelling. WEEK styles differ, so
    // the mode-0 week (Sunday start) is noted as approximated.
    private string ExtractFromMySql(string field, PgExpr source)
    {
        var text = Expr(source);
        return field switch
        {
            "second" => "floor(EXTRACT(second FROM " + text + "))",
            "microsecond" => $"(CAST(EXTRACT(microseconds FROM {text}) AS bigint) % 1000000)",
            "week" => "EXTRACT(week FROM " + text + ")" + Note($"{SourceDisplay}'s EXTRACT(WEEK) counts weeks from Sunday (mode 0); PostgreSQL's are ISO weeks"),
            "year" or "hour" or "month" or "day" or "minute" or "quarter" => $"EXTRACT({field} FROM {text})",
            _ => Unsupported("EXTRACT(" + field.ToUpperInvariant() + ") not translated", $"EXTRACT({field} FROM {Show(source)})", "NULL"),
        };
    }

    // A MySQL cast type in PostgreSQL's spelling; text reports a character type.
    private static string PgCastType(string mysqlType, out bool text)
    {
        text = false;
        var t = mysqlType.Trim().ToLowerInvariant();
        var paren = t.IndexOf('(', StringComparison.Ordinal);
        var name = (paren < 0 ? t : t[..paren]).Trim();
        // The text between the parentheses, with spaces removed, gives the length or precision.
        var args = paren < 0 ? "" : t[(paren + 1)..t.IndexOf(')', paren)].Replace(" ", "", StringComparison.Ordinal);
        return name switch
        {
            "signed" or "unsigned" => "bigint",
            "integer" or "int" => "integer",
            "varchar" or "char" or "nchar" => (text = true) && args.Length == 0 ? "text" : $"varchar({args})",
            "binary" => "bytea",
            "decimal" or "numeric" or "dec" => args.Length == 0 ? "numeric(10,0)" : args.Contains(',', StringComparison.Ordinal) ? $"numeric({args})" : $"numeric({args},0)",
            "date" => "date",
            "datetime" => args.Length == 0 ? "timestamp(0)" : $"timestamp({args})",
            "time" => args.Length == 0 ? "time(0)" : $"time({args})",
            "year" => "integer",
            "json" => "jsonb",
            "double" or "real" => "double precision",
            "float" => "real",
            _ => null,
        };
    }

    // A character cast of a string literal is the literal itself; a type with
    // no known counterpart is kept as written and noted.
    private string CastFromMySql(PgCast c)
    {
        var type = PgCastType(c.Type, out var text);
        if (text && StringArg(c.Operand) is { } literal)
            return Lit(literal);
        return type != null
            ? $"CAST({Expr(c.Operand)} AS {type})"
            : $"CAST({Expr(c.Operand)} AS {c.Type})" + Note($"a cast to {c.Type} was kept as written; check the PostgreSQL type");
    }

    // A MySQL condition may be numeric, where PostgreSQL needs a boolean: one
    // not known boolean is tested against zero.
    private string Condition(PgExpr e) => IsBoolean(e) ? Expr(e) : "(" + Expr(e) + ") <> 0";

    // A comparison, a test, a boolean literal or a column known as boolean.
    private bool IsBoolean(PgExpr e) => Unparen(e) switch
    {
        PgBinary { Op: "and" or "or" or "=" or "<>" or "<" or ">" or "<=" or ">=" or "~" or "~*" } => true,
        PgUnary { Op: "not" } or PgIs or PgIsDistinct or PgBetween or PgInList or PgInQuery or PgLike or PgExists or PgQuantified => true,
        PgLiteral { Kind: LiteralKind.True or LiteralKind.False } => true,
        var other => IsBooleanColumn(other),
    };

    // A MySQL function call in PostgreSQL: the same name where PostgreSQL has it with the same
    // meaning, its counterpart where the spelling differs, and the call as written with a note
    // otherwise.
    private string FromMySql(string name, List<PgExpr> args, PgCall c)
    {
        switch (name)
        {
            // MySQL's current time is a plain date and time in the session's time zone.
            case "now" or "current_timestamp" or "localtime" or "localtimestamp":
                return "LOCALTIMESTAMP" + (args.Count > 0 ? "(" + Text(0) + ")" : "");
            case "sysdate":
                return "CAST(clock_timestamp() AS timestamp)";
            case "curdate" or "current_date":
                return "CURRENT_DATE";
            case "curtime" or "current_time":
                return "LOCALTIME" + (args.Count > 0 ? "(" + Text(0) + ")" : "");
            case "utc_timestamp":
                return "(now() AT TIME ZONE 'utc')";
            case "utc_date":
                return "CAST(now() AT TIME ZONE 'utc' AS date)";
            case "unix_timestamp":
                return "CAST(extract(epoch FROM " + (args.Count == 0 ? "now()" : Text(0)) + ") AS bigint)";
            case "from_unixtime" when args.Count == 1:
                return "CAST(to_timestamp(" + Text(0) + ") AS timestamp)";
            case "date" or "time":
                return "CAST(" + Text(0) + " AS " + name + ")";
            case "year" or "month" or "day" or "dayofmonth" or "hour" or "minute" or "second" or "microsecond" or "quarter":
                return ExtractFromMySql(name == "dayofmonth" ? "day" : name, args[0]);
            case "week" when args.Count == 1:
                return ExtractFromMySql(name, args[0]);
            case "dayofweek":
                // MySQL counts Sunday as 1, PostgreSQL's dow as 0.
                return "(EXTRACT(dow FROM " + Text(0) + ") + 1)";
            case "weekday":
                // MySQL counts Monday as 0, PostgreSQL's isodow as 1.
                return "(EXTRACT(isodow FROM " + Text(0) + ") - 1)";
            case "dayofyear":
                return "EXTRACT(doy FROM " + Text(0) + ")";
            case "datediff":
                return "(CAST(" + Text(0) + " AS date) - CAST(" + Text(1) + " AS date))";
            // The parser reads INTERVAL n unit as a PostgreSQL interval; a bare number is days.
            case "date_add" or "adddate" or "date_sub" or "subdate":
                var interval = IsIntervalValue(args[1]) || Unparen(args[1]) is PgBinary { Op: "*" } ? Text(1) : "(" + Text(1) + ") * interval '1 day'";
                return "(" + Text(0) + (name is "date_add" or "adddate" ? " + " : " - ") + interval + ")";
            case "date_format" when args.Count == 2 && StringArg(args[1]) is { } fmt && FromMySqlDateFormat(fmt) is { } pgFmt:
                return "to_char(" + Text(0) + ", " + Lit(pgFmt) + ")";
            case "str_to_date" when args.Count == 2 && StringArg(args[1]) is { } fmt && FromMySqlDateFormat(fmt) is { } pgFmt:
                return "CAST(to_timestamp(" + Text(0) + ", " + Lit(pgFmt) + ") AS timestamp)";

            case "if":
                return $"CASE WHEN {Condition(args[0])} THEN {Text(1)} ELSE {Text(2)} END";
            case "ifnull":
                return "coalesce(" + Args() + ")";
            // MySQL's CONCAT() is NULL when any argument is, as || is.
            case "concat":
                return "(" + string.Join(" || ", args.Select(a => "CAST(" + Expr(a) + " AS text)")) + ")";
            case "lcase":
                return "lower(" + Text(0) + ")";
            case "ucase":
                return "upper(" + Text(0) + ")";
            // MySQL's LENGTH() counts bytes.
            case "length" or "octet_length":
                return "octet_length(" + Text(0) + ")";
            case "char_length" or "character_length":
                return "char_length(" + Text(0) + ")";
            case "mid" or "substr" or "substring":
                return "substr(" + Args() + ")";
            case "locate" when args.Count == 2:
                return $"strpos({Text(1)}, {Text(0)})";
            case "instr":
                return $"strpos({Text(0)}, {Text(1)})";
            case "space":
                return "repeat(' ', " + Text(0) + ")";
            case "rand" when args.Count == 0:
                return "random()";
            case "truncate":
                return "trunc(" + Args() + ")";
            // A single-argument LOG() is the natural logarithm in MySQL.
            case "log" when args.Count == 1:
                return "ln(" + Text(0) + ")";
            case "pow" or "power":
                return "power(" + Args() + ")";
            case "uuid":
                return "CAST(gen_random_uuid() AS text)";
            case "last_insert_id":
                return "lastval()" + Note("LAST_INSERT_ID() became lastval(); prefer INSERT ... RETURNING");
            case "database" or "schema":
                return "current_schema()";
            case "user" or "current_user" or "session_user" or "system_user":
                return "current_user" + Note($"{SourceDisplay}'s {name.ToUpperInvariant()}() is 'user@host'; PostgreSQL's current_user is a role name");
            case "least" or "greatest":
                return name + "(" + Args() + ")" + Note($"PostgreSQL's {name}() skips NULLs; {SourceDisplay}'s {name.ToUpperInvariant()}() is NULL when any argument is NULL");

            case "count" or "sum" or "avg" or "min" or "max" or "bit_and" or "bit_or":
                return Aggregate(name, c, args);
            case "std" or "stddev" or "stddev_pop":
                return Aggregate("stddev_pop", c, args);
            case "variance" or "var_pop":
                return Aggregate("var_pop", c, args);
            case "group_concat":
                // SEPARATOR arrives as a last argument of that name; MySQL's default is a comma.
                var separated = c.ArgNames.Count == args.Count && c.ArgNames[^1] == "separator";
                var values = separated ? args.Take(args.Count - 1).ToList() : args;
                var value = string.Join(" || ", values.Select(a => "CAST(" + Expr(a) + " AS text)"));
                return $"string_agg({(c.Distinct ? "DISTINCT " : "")}{value}, {(separated ? Expr(args[^1]) : "','")}{(c.OrderBy.Count > 0 ? " " + OrderBy(c.OrderBy) : "")})";

            case "json_extract" when args.Count == 2 && StringArg(args[1]) is { } path:
                return JsonPathToPg(args[0], path, false, Show(c));
            case "json_unquote" when Unparen(args[0]) is PgCall { Function.Last: var inner, Args: [var doc, var p] } && inner.Equals("json_extract", StringComparison.OrdinalIgnoreCase) && StringArg(p) is { } path:
                return JsonPathToPg(doc, path, true, Show(c));
            case "json_object":
                return "json_build_object(" + Args() + ")";
            case "json_array":
                return "json_build_array(" + Args() + ")";
            case "json_arrayagg":
                return Aggregate("json_agg", c, args);
            case "json_objectagg":
                return Aggregate("json_object_agg", c, args);

            case "abs" or "ceil" or "ceiling" or "floor" or "round" or "sign" or "sqrt" or "exp" or "ln" or "log" or "log10"
                or "pi" or "sin" or "cos" or "tan" or "asin" or "acos" or "atan" or "atan2" or "degrees" or "radians" or "mod"
                or "coalesce" or "nullif" or "lower" or "upper" or "left" or "right" or "lpad" or "rpad" or "repeat" or "replace"
                or "reverse" or "ltrim" or "rtrim" or "btrim" or "trim" or "ascii" or "concat_ws" or "md5"
                or "row_number" or "rank" or "dense_rank" or "percent_rank" or "cume_dist" or "ntile" or "lag" or "lead"
                or "first_value" or "last_value" or "nth_value":
                return name + "(" + Args() + ")";
            default:
                return c.Function.Last + "(" + Args() + ")" + Note(c.Function.Last + "() was kept as written; check that PostgreSQL has it");
        }
        string Args() => string.Join(", ", args.Select(Expr));
        string Text(int i) => Expr(args[i]);
    }
}
