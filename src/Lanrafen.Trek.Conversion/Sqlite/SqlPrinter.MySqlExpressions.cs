namespace Lanrafen.Trek.Conversion.Sqlite;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

using Lanrafen.Trek.Conversion.PgToTSql;
using Lanrafen.Trek.Core.Conversion;

/* The MySQL/MariaDB half of the SQL printer. Anything with no counterpart at all is emitted
   as a placeholder value with a warning. Where MySQL does have a function with the right
   meaning (a JSON path, a date field, a regular expression), the expression is translated. */

internal sealed partial class SqlPrinter
{
	private string LikeToMySql(PgLike l)
	{
		var not = l.Not ? "NOT " : string.Empty;
		var escape = l.Escape is null ? string.Empty : $" ESCAPE {Expr(l.Escape)}";
		switch (l.Op)
		{
			/* Under a case-insensitive collation (the MySQL default) ILIKE degrades to LIKE. */
			case "like":
				// LIKE is kept as written. When the source schema is case-sensitive, a note warns
				// that the target may ignore case.
				return $"{Expr(l.Operand)} {not}LIKE {Expr(l.Pattern)}{escape}"
					+ (ctx.Schema.CaseInsensitive ? string.Empty : Note(TargetDisplay + "'s LIKE ignores case under its default collations"));
			case "ilike":
				return $"{Expr(l.Operand)} {not}LIKE {Expr(l.Pattern)}{escape}";
			// Under MySQL, REGEXP_LIKE takes a match type, and 'c' or 'i' makes ~ case-sensitive
			// and ~* case-insensitive.
			case "~" or "~*" when !toMariaDb:
				return $"{not}REGEXP_LIKE({Expr(l.Operand)}, {Expr(l.Pattern)}, '{(l.Op == "~" ? "c" : "i")}')";
			case "~" or "~*":
				return $"{Expr(l.Operand)} {not}REGEXP {PcrePattern(l.Pattern, l.Op == "~*")}";
			case "regexp":
				return $"{Expr(l.Operand)} {not}REGEXP {Expr(l.Pattern)}";
			default:
				return Unsupported(l.Op.ToUpperInvariant() + " has no " + TargetDisplay + " counterpart",
					$"{Show(l.Operand)} {l.Op} {Show(l.Pattern)}", "TRUE");
		}
	}

	/* MariaDB's REGEXP has no flags argument, so the case sensitivity of ~ and ~* is set
	   inline at the front of the pattern. */
	private string PcrePattern(PgExpr pattern, bool insensitive)
	{
		var open = insensitive ? "(?i)" : "(?-i)";
		if (StringArg(pattern) is string re)
			return Lit(open + re);
		return $"CONCAT('{open}', {Expr(pattern)})";
	}

	private string BinaryToMySql(PgBinary b)
	{
		/* ts ± interval is written ts + INTERVAL n UNIT in MySQL, which has no interval type.
		   Only literal intervals (and n * interval) are translated. */
		if (b.Op is "+" or "-" && MySqlIntervalParts(b.Right) is List<(string Count, string Unit)> rhs)
			return Expr(b.Left) + IntervalText(rhs, b.Op == "-");
		if (b.Op == "+" && MySqlIntervalParts(b.Left) is List<(string Count, string Unit)> lhs)
			return Expr(b.Right) + IntervalText(lhs, false);
		// Intervals that could not be split into parts end here, so they are never printed with a
		// bare + or -.
		if (b.Op is "+" or "-" && (IsIntervalValue(b.Left) || IsIntervalValue(b.Right)))
			return Unsupported("interval arithmetic not translated (only literal intervals and n * interval are)", Show(b), "NULL");
		if (b.Op == "-" && IsDate(b.Left) && IsDate(b.Right))
			return $"DATEDIFF({Expr(b.Left)}, {Expr(b.Right)})";
		// date ± integer counts days in PostgreSQL; MySQL needs an INTERVAL to keep a date.
		if (b.Op is "+" or "-" && IsDate(b.Left) && IsInteger(b.Right))
			return $"{Expr(b.Left)} {b.Op} INTERVAL ({Expr(b.Right)}) DAY";
		if (b.Op == "+" && IsInteger(b.Left) && IsDate(b.Right))
			return $"{Expr(b.Right)} + INTERVAL ({Expr(b.Left)}) DAY";
		if (b.Op == "-" && IsTimestamp(b.Left) && IsTimestamp(b.Right))
			return Unsupported("subtracting timestamps gives an interval in PostgreSQL; in " + TargetDisplay
				+ " use TIMESTAMPDIFF()", Show(b), "NULL");
		if (b.Op is "->" or "->>" or "#>" or "#>>")
			return JsonToMySql(b);
		if (b.Op == "||")
			return "CONCAT(" + string.Join(", ", ConcatParts(b).Select(Expr)) + ")";
		if (b.Op is "and" or "or")
			return $"{Expr(b.Left)} {b.Op.ToUpperInvariant()} {Expr(b.Right)}";
		// Integer / integer truncates in PostgreSQL but not in MySQL, so DIV keeps the
		// whole-number result.
		if (b.Op == "/" && IsInteger(b.Left) && IsInteger(b.Right))
			return Expr(b.Left) + " DIV " + Expr(b.Right);
		if (b.Op == "^")
			return $"POW({Expr(b.Left)}, {Expr(b.Right)})";
		/* Bitwise exclusive or is # in PostgreSQL and ^ in MySQL, where PostgreSQL's ^ means
		   exponentiation, so the translation cannot just keep the operator. */
		if (b.Op == "#")
			return Expr(b.Left) + " ^ " + Expr(b.Right);
		// These operators are for ranges, containment, full-text search and jsonb keys. Passing
		// them through would print valid-looking but wrong SQL, so they are marked unsupported.
		return b.Op is "-|-" or "@>" or "@@" or "<@" or "?" or "?|" or "?&" or "&&"
			? Unsupported($"operator {b.Op} has no {TargetDisplay} counterpart", Show(b), "NULL")
			: $"{Expr(b.Left)} {b.Op} {Expr(b.Right)}";
	}

	/* The parts of nested string concatenations, for CONCAT(). */
	private static IEnumerable<PgExpr> ConcatParts(PgExpr e) => Unparen(e) is PgBinary { Op: "||" } b
		? ConcatParts(b.Left).Concat(ConcatParts(b.Right)) : [e];

	/* An interval written as a typed literal or a cast. */
	private static bool IsIntervalValue(PgExpr e)
	{
		var u = Unparen(e);
		return u is PgTypedLiteral { Type: "interval" } or PgCast { Type: "interval" };
	}

	/* PostgreSQL's JSON operators, as a JSON path written $."key"[0]. The left operand is
	   walked back through any chain of -> and #> operators, so that the whole chain becomes
	   one path. */
	private string JsonToMySql(PgBinary b)
	{
		var steps = new List<string>();
		PgExpr node = b;
		// Each pass moves one operator to the left, so the path steps are inserted at the front.
		// For a->'x'->'y' the outer operator adds "y" first and the inner one then puts "x" ahead
		// of it.
		while (Unparen(node) is PgBinary arrow && arrow.Op is "->" or "->>" or "#>" or "#>>")
		{
			// Only the outermost operator may unquote. An inner ->> or #>> yields text, not JSON,
			// so the walk stops there and that operator is printed as the start of the path.
			if (!ReferenceEquals(arrow, b) && arrow.Op is not ("->" or "#>"))
				break;
			// A segment that is not a literal ends the walk, and everything to its left stays an
			// ordinary operand.
			if (JsonSegments(arrow) is not List<string> segments)
				break;
			steps.InsertRange(0, segments);
			node = arrow.Left;
		}
		var unquote = b.Op is "->>" or "#>>";
		// The walk consumed nothing, so the outermost operator's key is an expression. The path is
		// then built at run time from the quoted key.
		if (ReferenceEquals(node, b))
		{
			if (b.Op is "#>" or "#>>")
				return Unsupported("JSON path operator with a path that is not a literal", Show(b), "NULL");
			var literal = $"JSON_EXTRACT({Expr(b.Left)}, CONCAT('$.\"', {Expr(b.Right)}, '\"'))";
			return unquote ? "JSON_UNQUOTE(" + literal + ")" : literal;
		}
		var path = Lit("$" + string.Concat(steps));
		/* A plain column in MySQL keeps the -> and ->> shorthands. */
		if (Unparen(node) is PgName && !toMariaDb)
			return $"{Expr(node)} {(unquote ? "->>" : "->")} {path}";
		return unquote
			? $"JSON_UNQUOTE(JSON_EXTRACT({Expr(node)}, {path}))"
			: $"JSON_EXTRACT({Expr(node)}, {path})";
	}

	/* The parts of a MySQL interval expression. INTERVAL may only follow + - in MySQL, and an
	   interval multiplied by an integer is handled by multiplying the count, so the pieces come
	   back as count and unit pairs, where the count is an expression. */
	private List<(string Count, string Unit)>? MySqlIntervalParts(PgExpr e)
	{
		var u = Unparen(e);
		switch (u)
		{
			case PgTypedLiteral { Type: "interval" } t:
				return ParseIntervalText(t.Value);
			case PgCast { Type: "interval", Operand: PgLiteral { Kind: LiteralKind.String } s }:
				return ParseIntervalText(s.Value);
			case PgBinary { Op: "*" } m:
				var right = MySqlIntervalParts(m.Right);
				// Either side of * may hold the interval, but only when it has a single unit. For
				// 3 * interval '2 days' the count becomes (3) * 2 with unit DAY; a mixed interval
				// such as '1 day 2 hours' returns null.
				var (parts, n) = right?.Count == 1 ? (right, m.Left)
					: MySqlIntervalParts(m.Left) is { Count: 1 } left ? (left, m.Right) : (null, null);
				if (parts is null)
					return null;
				// A count of 1 is dropped, so n * interval '1 hour' prints INTERVAL (n) HOUR.
				var c = parts[0].Count == "1" ? "(" + Expr(n!) + ")" : "(" + Expr(n!) + ") * " + parts[0].Count;
				return [(c, parts[0].Unit)];
			default:
				return null;
		}
	}

	private static string IntervalText(List<(string Count, string Unit)> parts, bool negate)
		=> string.Concat(parts.Select(p => $" {(negate ? "-" : "+")} INTERVAL {p.Count} {p.Unit}"));

	private static List<(string Count, string Unit)>? ParseIntervalText(string text)
	{
		var units = new List<(string, string)>();
		var t = text.Trim().ToLowerInvariant();
		var pos = 0;
		while (pos < t.Length)
		{
			/* hh:mm[:ss] */
			var clock = Regex.Match(t[pos..], @"\A(?<sign>[-+]?)(?<h>\d+):(?<m>\d+)(?::(?<s>\d+(?:\.\d+)?))?\s*");
			if (clock.Success)
			{
				// The sign belongs to the whole clock and is copied to each part, so '-1:30'
				// becomes -1 HOUR and -30 MINUTE.
				var sign = clock.Groups["sign"].Value == "-" ? "-" : string.Empty;
				units.Add((sign + int.Parse(clock.Groups["h"].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), "HOUR"));
				units.Add((sign + int.Parse(clock.Groups["m"].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), "MINUTE"));
				if (clock.Groups["s"].Success)
					units.Add((sign + decimal.Parse(clock.Groups["s"].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), "SECOND"));
				pos += clock.Length;
				continue;
			}
			/* n unit [n unit ...] */
			var run = Regex.Match(t[pos..], @"\A(?<n>[-+]?\d+(?:\.\d+)?)\s*(?<u>[a-z]+)\s*");
			if (!run.Success)
				return null;
			var n = run.Groups["n"].Value.TrimStart('+');
			var unit = run.Groups["u"].Value switch
			{
				"year" or "years" or "yr" or "yrs" or "y" => "YEAR",
				"month" or "months" or "mon" or "mons" => "MONTH",
				"week" or "weeks" or "w" => "WEEK",
				"day" or "days" or "d" => "DAY",
				"hour" or "hours" or "hr" or "hrs" or "h" => "HOUR",
				"minute" or "minutes" or "min" or "mins" or "m" => "MINUTE",
				"second" or "seconds" or "sec" or "secs" or "s" => "SECOND",
				"millisecond" or "milliseconds" or "msec" or "msecs" or "ms"
					=> "MILLISECOND",
				"microsecond" or "microseconds" or "usec" or "usecs" or "us"
					=> "MICROSECOND",
				_ => null
			};
			// A fraction is accepted only for seconds. For example, '1.5 days' returns null, and
			// the caller then either marks it unsupported or leaves the operator as written.
			if (unit is null || n.Contains('.', StringComparison.Ordinal) && unit != "SECOND")
				return null;
			/* MariaDB has no millisecond unit, so one is carried in microseconds. */
			units.Add(unit == "MILLISECOND"
				? ((decimal.Parse(n, CultureInfo.InvariantCulture) * 1000m).ToString(CultureInfo.InvariantCulture), "MICROSECOND")
				: (n, unit));
			pos += run.Length;
		}
		/* '0 days' adds nothing, so leaving it out avoids a literal = created_at + 0 DAY. */
		var significant = units.Where(p => decimal.Parse(p.Item1, CultureInfo.InvariantCulture) != decimal.Zero).ToList();
		// An interval whose every part is zero keeps its first part, so some INTERVAL is still
		// printed. Empty or blank text gives null.
		return units.Count == 0 ? null : significant.Count > 0 ? significant : [units[0]];
	}

	/* Only the current time AT TIME ZONE 'utc' has a direct counterpart, UTC_TIMESTAMP(6).
	   CONVERT_TZ() needs the server's time zone tables loaded, so it is noted rather than
	   assumed. */
	private string AtTimeZoneToMySql(PgAtTimeZone z)
	{
		// The zone must be a literal 'utc', in any case, and the operand a call to one of the
		// current-time functions.
		var utc = StringArg(z.Zone) is { } zone && zone.Equals("utc", StringComparison.OrdinalIgnoreCase)
			&& Unparen(z.Operand) is PgCall { Function.Last: "now" or "current_timestamp" or "transaction_timestamp" or "statement_timestamp" };
		return utc
			? "UTC_TIMESTAMP(6)"
			: Unsupported("AT TIME ZONE not translated: use CONVERT_TZ() (it needs " + TargetDisplay + "'s time zone tables loaded)",
				Show(z.Operand) + " AT TIME ZONE " + Show(z.Zone), "NULL");
	}

	/* EXTRACT and its PostgreSQL fields in MySQL. */
	private string MySqlExtract(string field, string source) => field switch
	{
		"year" or "hour" or "month" or "day" or "minute" or "quarter"
			=> $"EXTRACT({field.ToUpperInvariant()} FROM {source})",
		/* PostgreSQL's second includes the microseconds, as a fraction. */
		"second" => $"(EXTRACT(SECOND FROM {source}) + EXTRACT(MICROSECOND FROM {source}) / 1000000)",
		"milliseconds" => $"(EXTRACT(SECOND FROM {source}) * 1000 + EXTRACT(MICROSECOND FROM {source}) / 1000)",
		"microseconds" => $"(EXTRACT(SECOND FROM {source}) * 1000000 + EXTRACT(MICROSECOND FROM {source}))",
		/* PostgreSQL counts Sunday as 0 and Monday as 1; MariaDB's DAYOFWEEK() counts Sunday
		   as 1 and WEEKDAY() counts Monday as 0. */
		"dow" => "(DAYOFWEEK(" + source + ") - 1)",
		"isodow" => "(WEEKDAY(" + source + ") + 1)",
		"doy" => "DAYOFYEAR(" + source + ")",
		/* WEEK(d, 3) numbers weeks as ISO 8601 does, like PostgreSQL's "week" field. */
		"week" => "WEEK(" + source + ", 3)",
		"isoyear" => "(YEARWEEK(" + source + ", 3) DIV 100)",
		"epoch" => "UNIX_TIMESTAMP(" + source + ")",
		_ => Unsupported("date field " + field + " not translated", "extract(" + field + " ...)", "NULL")
	};

	/* The MySQL CAST target for a PostgreSQL type, or null where there is none. Enums, citext
	   and character types become CHAR (text is set), domains are followed to their base type,
	   and lengths and fractional precisions are kept. */
	private string? MySqlCastType(string pgType, out bool text, int depth = 0)
	{
		text = false;
		var t = pgType.Trim().ToLowerInvariant();
		// The depth limit stops a chain of domains that refer back to one another. Six levels are
		// followed at most.
		if (t.EndsWith("[]", StringComparison.Ordinal) || depth > 5)
			return null; /* an array cast, or a domain of a domain that will not end */
		var paren = t.IndexOf('(', StringComparison.Ordinal);
		// The text between the parentheses is kept as written without spaces, such as numeric(10,
		// 2) giving 10,2.
		var length = paren < 0 ? string.Empty : t[(paren + 1)..t.IndexOf(')', paren)].Replace(" ", string.Empty);
		// Removing the time zone words makes timestamptz and timestamp with time zone map alike.
		// Any time zone offset is lost in the DATETIME.
		var name = (paren < 0 ? t : t[..paren])
			.Replace(" without time zone", string.Empty, StringComparison.Ordinal)
			.Replace(" with time zone", string.Empty, StringComparison.Ordinal).Trim();
		var dot = name.LastIndexOf('.');
		// An unqualified name is looked up in the schema's default schema, and quotes around
		// either part are removed.
		var schema = dot < 0 ? ctx.Schema.DefaultSchema : name[..dot].Trim('"');
		var local = (dot < 0 ? name : name[(dot + 1)..]).Trim('"');
		if (ctx.Enum(schema, local) is not null || local == "citext")
		{
			text = true;
			return "CHAR";
		}
		if (ctx.Domain(schema, local) is PortableDomain d)
			return MySqlCastType(d.BaseType, out text, depth + 1);
		switch (local)
		{
			case "smallint" or "integer" or "int" or "bigint" or "int2" or "int4" or "int8":
				return "SIGNED";
			case "numeric" or "decimal":
				// DECIMAL(65,30) is the widest MySQL allows, standing in for PostgreSQL's
				// unbounded numeric.
				return length.Length == 0 ? "DECIMAL(65,30)" : "DECIMAL(" + length + ")";
			case "float4" or "real":
				return "FLOAT";
			case "float8" or "double precision" or "float":
				return "DOUBLE";
			case "varchar" or "bpchar" or "text" or "char" or "name" or "character varying" or "character":
				text = true;
				// text has no length, so any parenthesis after it is ignored.
				return length.Length == 0 || local == "text" ? "CHAR" : "CHAR(" + length + ")";
			case "uuid":
				text = true;
				return "CHAR(36)";
			case "date":
				return "DATE";
			case "timestamp" or "timestamptz":
				// The default fraction of 6 matches PostgreSQL's microsecond precision; MySQL
				// would otherwise keep whole seconds.
				return "DATETIME(" + (length.Length > 0 ? length : "6") + ")";
			case "time" or "timetz":
				return "TIME(" + (length.Length > 0 ? length : "6") + ")";
			case "json" or "jsonb":
				return "JSON";
			case "bytea":
				return "BINARY";
			default:
				return null;
		}
	}
}
