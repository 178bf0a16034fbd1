/*
 * Turns one declared column type into a TypeMapping for another SQL dialect. A mapping holds a
 * target type, an optional check expression with a {0} placeholder, an optional note about what is
 * lost, and a flag marking text storage. Map chooses the translator from the (source, target) pair
 * in a fixed order: a MySQL source wins over any target, and a MySQL target wins over a SQLite
 * source. Pairs left over go to PgToTSql when the source is PostgreSQL and to TSqlToPg otherwise.
 * Each translator trims the input, parses it with an anchored regex into name, arguments and
 * suffix, then switches on the case-folded name. ToMySql, ToSqlite and TSqlToPg resolve domains by
 * mapping the domain's base type again, which makes them recursive.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Conversion;

/// <summary>Translates declared column types and check constraints between SQL dialects.</summary>
public static partial class TypeMapper
{
    /// <summary>Maps a declared column type between dialects.</summary>
    public static TypeMapping Map(string sourceType, ConversionContext ctx) => (ctx.Source, ctx.Target) switch
    {
        (Dialect.MySql, Dialect.MySql) => BetweenMySqlAndMariaDb(sourceType, ctx),
        (Dialect.MySql, _) => FromMySql(sourceType, ctx),
        (_, Dialect.MySql) => ToMySql(sourceType, ctx),
        (_, Dialect.Sqlite) => ToSqlite(sourceType, ctx),
        (Dialect.Sqlite, _) => FromSqlite(sourceType, ctx),
        (Dialect.PostgreSql, _) => PgToTSql(sourceType, ctx),
        _ => TSqlToPg(sourceType, ctx),
    };

    /// <summary>Translates a PostgreSQL column type to SQL Server (PgToTSql).</summary>
    public static TypeMapping PgToTSql(string type, ConversionContext ctx)
    {
        // The text is trimmed once here. The array test, both anchored regexes and every note
        // quoting the declaration work on this trimmed text.
        string raw = type.Trim();

        // An array becomes a JSON array held in nvarchar(max).
        if (raw.EndsWith("[]", StringComparison.Ordinal))
            return new TypeMapping("nvarchar(max)", "ISJSON({0}) = 1", $"array {raw} is stored as a JSON array in nvarchar(max)", Text: true);

        // TypeRegex splits "timestamp(3) with time zone" into name "timestamp", args "3" and
        // suffix " with time zone". When the text does not match, for example with nested
        // parentheses or a trailing word, all groups are empty. The name is then "" and the switch
        // ends in its default text mapping.
        var match = TypeRegex().Match(raw);
        // The name is lower-cased so the case labels below need only one spelling; the regex
        // itself matches case-insensitively.
        string name = match.Groups["name"].Value.ToLowerInvariant();
        // Arguments are split on commas and trimmed but kept as text, so "numeric(10, 2)" gives
        // ["10", "2"]. A type without parentheses gives an empty array, not one empty string.
        string[] args = match.Groups["args"].Success
            ? match.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray()
            : [];
        // Only " with time zone" or " without time zone" can land here. The tests below look for
        // "with time zone", which "without time zone" does not contain, so timestamp without time
        // zone maps like a bare timestamp.
        string suffix = match.Groups["suffix"].Value.ToLowerInvariant();

        // Reads argument i as an invariant-culture integer and returns the fallback when that
        // argument is missing or not a number. So "varchar(max)" yields the fallback for index 0,
        // and a one-argument type yields the fallback for index 1.
        int Arg(int i, int fallback) =>
            args.Length > i && int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

        // A user-defined type: an enum, a domain or an extension type.
        var user = UserTypeRegex().Match(raw);
        // UserTypeRegex matches only a two-part schema.name. An unqualified name such as "mood"
        // never reaches the enum and domain lookups and is handled by the switch below.
        if (user is not null && user.Success)
        {
            // Both parts lose their enclosing quotes or brackets before lookup, and their case is
            // kept, so "public"."Mood" is looked up as schema public, type Mood.
            string schema = Unquote(user.Groups["schema"].Value), typeName = Unquote(user.Groups["name"].Value);
            // An enum becomes bounded text plus a check listing its labels. Each label is rendered
            // through ctx.Literal.
            if (ctx.Enum(schema, typeName) is { } enumeration)
            {
                // The width is the longest label, at least 1: labels "sad" and "happy" give
                // nvarchar(5), and an enum with no labels still gets nvarchar(1).
                int width = Math.Max(1, enumeration.Labels.Count == 0 ? 1 : enumeration.Labels.Max(l => l.Length));
                // The doubled braces survive interpolation as a literal {0}, so the check reads
                // {0} IN (…) with the rendered labels joined by ", ".
                return new TypeMapping($"nvarchar({width})", $"{{0}} IN ({string.Join(", ", enumeration.Labels.Select(l => ctx.Literal(l)))})", null, Text: true);
            }
            // A domain is not expanded here. The column's type becomes the domain's own name,
            // passed through ctx.Names and qualified for the target, rather than the domain's base
            // type.
            if (ctx.Domain(schema, typeName) is not null)
                return new TypeMapping(ctx.QualifiedTarget(ctx.Names.Schema(schema), ctx.Names.Name(typeName)));
            // citext is recognised by the type-name part alone, ignoring case, so it is caught
            // under any schema.
            if (typeName.Equals("citext", StringComparison.OrdinalIgnoreCase))
                return new TypeMapping("nvarchar(max)", null, "citext becomes nvarchar(max); the database's case-insensitive collation keeps comparisons case-insensitive", Text: true);
            // Any other qualified type falls back to unbounded text with a note quoting the
            // original declaration.
            return new TypeMapping("nvarchar(max)", null, $"type {raw} has no SQL Server counterpart; stored as text", Text: true);
        }

        // Cases match on the lower-cased name alone; precision, length and time-zone details come
        // from args and suffix.
        switch (name)
        {
            case "smallint": return new TypeMapping("smallint");
            case "integer": case "int": case "int4": return new TypeMapping("int");
            case "bigint": case "int8": return new TypeMapping("bigint");
            case "boolean": case "bool": return new TypeMapping("bit");

            // Traces: "numeric" gives decimal(38,10) with a note; "numeric(50,4)" gives
            // decimal(38,4) with a note; "numeric(10,2)" gives decimal(10,2).
            case "numeric" or "decimal":
                if (args.Length == 0)
                    return new TypeMapping("decimal(38,10)", null, "numeric without a precision becomes decimal(38,10): values with more than 28 integer digits or 10 decimals do not fit");
                // A precision above 38 is clamped to 38, and the scale is clamped to 38 too. With
                // fallback 38, a non-numeric precision counts as fitting and goes on to the plain
                // branch.
                if (Arg(0, 38) > 38)
                    return new TypeMapping($"decimal(38,{Math.Min(Arg(1, 0), 38)})", null, $"numeric({string.Join(',', args)}) is wider than SQL Server's maximum precision 38");
                // Within range, precision and scale pass through. A non-numeric precision becomes
                // 18 and a missing scale becomes 0.
                return new TypeMapping($"decimal({Arg(0, 18)},{Arg(1, 0)})");

            case "money": return new TypeMapping("money");
            case "real" or "float4": return new TypeMapping("real");
            // "double precision" arrives as one name because the regex lets a name contain spaces.
            // SQL Server float without an argument is the eight-byte type.
            case "double precision" or "float8": return new TypeMapping("float");

            case "date": return new TypeMapping("date");
            // The default precision is 6, as in PostgreSQL, capped at SQL Server's 7. So "time(3)
            // with time zone" becomes time(3) with a note that the offset is dropped.
            case "time":
                return suffix.Contains("with time zone", StringComparison.Ordinal)
                    ? new TypeMapping($"time({Math.Min(Arg(0, 6), 7)})", null, "time with time zone loses its offset (SQL Server's time has none)")
                    : new TypeMapping($"time({Math.Min(Arg(0, 6), 7)})");
            // With a time zone the value keeps an offset as datetimeoffset; without one it becomes
            // datetime2. Precision follows the same read-then-cap rule, so a bare "timestamp"
            // gives datetime2(6).
            case "timestamp":
                return suffix.Contains("with time zone", StringComparison.Ordinal)
                    ? new TypeMapping($"datetimeoffset({Math.Min(Arg(0, 6), 7)})")
                    : new TypeMapping($"datetime2({Math.Min(Arg(0, 6), 7)})");
            case "interval":
                return new TypeMapping("nvarchar(100)", null, "interval is stored as text (e.g. '1 day 02:00:00'); date arithmetic on it must be rewritten", Text: true);

            // No argument or "max" gives nvarchar(max), a number up to 4000 gives nvarchar(n), and
            // anything larger gives nvarchar(max). A non-numeric argument reads as 4001 in the
            // test and also lands on nvarchar(max).
            case "character varying" or "varchar":
                return args.Length == 0 || args[0].Equals("max", StringComparison.OrdinalIgnoreCase)
                    ? new TypeMapping("nvarchar(max)", null, null, Text: true)
                    : Arg(0, 4001) <= 4000
                        ? new TypeMapping($"nvarchar({Arg(0, 1)})", null, null, Text: true)
                        : new TypeMapping("nvarchar(max)", null, null, Text: true);
            // A missing length reads as 1, giving nchar(1). Lengths above 4000 cannot be nchar and
            // become nvarchar(max).
            case "character" or "char" or "bpchar":
                return Arg(0, 1) <= 4000
                    ? new TypeMapping($"nchar({Arg(0, 1)})", null, null, Text: true)
                    : new TypeMapping("nvarchar(max)", null, null, Text: true);
            case "text": return new TypeMapping("nvarchar(max)", null, null, Text: true);
            // PostgreSQL's name type holds identifiers of up to 63 bytes, hence nvarchar(63).
            case "name": return new TypeMapping("nvarchar(63)", null, null, Text: true);
            // The quoted "char" alternative in TypeRegex lets PostgreSQL's one-byte internal type
            // reach this case instead of the ordinary char case.
            case "\"char\"": return new TypeMapping("nchar(1)", null, null, Text: true);

            case "bytea": return new TypeMapping("varbinary(max)");
            case "uuid": return new TypeMapping("uniqueidentifier");
            case "xml": return new TypeMapping("xml");
            // Both JSON types get an ISJSON check. Only jsonb gets a note, since its operators
            // have no direct SQL Server form.
            case "json" or "jsonb":
                return new TypeMapping("nvarchar(max)", "ISJSON({0}) = 1",
                    name == "jsonb" ? "jsonb is stored as JSON text in nvarchar(max); jsonb operators (->, ->>, @>) must be rewritten with JSON_VALUE/OPENJSON" : null, Text: true);
            // bit and bit(1) become SQL Server bit. bit(8) becomes varchar(8), holding a string of
            // eight 0 or 1 characters.
            case "bit":
                return Arg(0, 1) == 1
                    ? new TypeMapping("bit")
                    : new TypeMapping($"varchar({Arg(0, 1)})", null, $"bit({Arg(0, 1)}) is stored as a string of 0s and 1s");
            case "bit varying" or "varbit":
                return new TypeMapping("varchar(max)", null, "bit varying is stored as a string of 0s and 1s");
            case "inet" or "cidr":
                return new TypeMapping("nvarchar(43)", null, $"{name} is stored as text", Text: true);
            case "macaddr" or "macaddr8":
                return new TypeMapping("nvarchar(23)", null, $"{name} is stored as text", Text: true);
            case "tsvector" or "tsquery":
                return new TypeMapping("nvarchar(max)", null, $"{name} is stored as text; use SQL Server full-text search instead", Text: true);
            case "point" or "line" or "lseg" or "box" or "path" or "polygon" or "circle":
                return new TypeMapping("nvarchar(max)", null, $"geometric type {name} is stored as text; consider geometry", Text: true);

            // PostgreSQL's oid is an unsigned 32-bit value, so it is widened to bigint rather than
            // int.
            case "oid":
                return new TypeMapping("bigint");

            // Unknown names, and the empty name from a failed parse, fall back to unbounded text
            // with a note quoting the declaration.
            default:
                return new TypeMapping("nvarchar(max)", null, $"type {raw} has no SQL Server counterpart; stored as text", Text: true);
        }
    }

    /// <summary>Translates a SQL Server column type to PostgreSQL (TSqlToPg).</summary>
    public static TypeMapping TSqlToPg(string type, ConversionContext ctx)
    {
        string raw = type.Trim();

        // A user-defined type is a domain: its base type carries the mapping.
        var user = UserTypeRegex().Match(raw);
        // Only a two-part name reaches this branch. Without a matching domain in ctx, it becomes
        // text with a note.
        if (user is not null && user.Success)
        {
            string schema = Unquote(user.Groups["schema"].Value), typeName = Unquote(user.Groups["name"].Value);
            // A domain is translated from its base type, then the type is replaced by the
            // target-side qualified domain name and the base mapping's check is dropped. The note
            // and text flag are kept. Example: a domain over tinyint first maps to smallint with a
            // 0 to 255 check; the with expression swaps in the domain's name and clears that
            // check.
            return ctx.Domain(schema, typeName) is { } domain
                ? TSqlToPg(domain.BaseType, ctx) with { Type = ctx.QualifiedTarget(ctx.Names.Schema(schema), ctx.Names.Name(typeName)), Check = null }
                : new TypeMapping("text", null, $"type {raw} has no PostgreSQL counterpart; stored as text", Text: true);
        }

        // Unlike PgToTSql, the suffix group is not read here; SQL Server type declarations carry
        // no time-zone clause.
        var match = TypeRegex().Match(raw);
        string name = match.Groups["name"].Value.ToLowerInvariant();
        string[] args = match.Groups["args"].Success
            ? match.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray()
            : [];

        int Arg(int i, int fallback) =>
            args.Length > i && int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;
        // True only for exactly one argument equal to "max": "nvarchar(max)" qualifies, while a
        // bare "nvarchar" does not.
        bool Max() => args.Length == 1 && args[0].Equals("max", StringComparison.OrdinalIgnoreCase);

        switch (name)
        {
            case "bigint": return new TypeMapping("bigint");
            case "int": return new TypeMapping("integer");
            case "smallint": return new TypeMapping("smallint");
            // PostgreSQL has no one-byte integer, so tinyint widens to smallint and the check
            // restores SQL Server's 0 to 255 range.
            case "tinyint": return new TypeMapping("smallint", "{0} BETWEEN 0 AND 255");
            case "bit": return new TypeMapping("boolean");
            // A missing precision reads as 18 and a missing scale as 0, which matches SQL Server's
            // default decimal(18,0).
            case "decimal" or "numeric": return new TypeMapping($"numeric({Arg(0, 18)},{Arg(1, 0)})");
            // money and smallmoney keep their four decimals as fixed numerics instead of using
            // PostgreSQL's money type.
            case "money": return new TypeMapping("numeric(19,4)");
            case "smallmoney": return new TypeMapping("numeric(10,4)");
            // In SQL Server, float(1) to float(24) is single precision and becomes real. A bare
            // float reads as 53 and becomes double precision.
            case "float": return Arg(0, 53) > 24 ? new TypeMapping("double precision") : new TypeMapping("real");
            case "real": return new TypeMapping("real");
            case "date": return new TypeMapping("date");
            // SQL Server's default precision 7 is above PostgreSQL's limit of 6, so a bare "time"
            // becomes time(6) and still gets the note. time(3) becomes time(3) with no note.
            case "time": return new TypeMapping($"time({Math.Min(Arg(0, 7), 6)})", null, Arg(0, 7) > 6 ? "time(7) becomes time(6): PostgreSQL keeps microseconds, not 100 ns ticks" : null);
            // SQL Server datetime keeps about three fractional digits, so timestamp(3) holds all
            // of them.
            case "datetime": return new TypeMapping("timestamp(3)");
            case "smalldatetime": return new TypeMapping("timestamp(0)");
            case "datetime2": return new TypeMapping($"timestamp({Math.Min(Arg(0, 7), 6)})", null, Arg(0, 7) > 6 ? "datetime2(7) becomes timestamp(6): PostgreSQL keeps microseconds, not 100 ns ticks" : null);
            case "datetimeoffset": return new TypeMapping($"timestamptz({Math.Min(Arg(0, 7), 6)})", null, "datetimeoffset becomes timestamptz: values keep their instant, but not the offset they were written with");
            case "char": return new TypeMapping($"char({Arg(0, 1)})", null, null, Text: true);
            case "nchar": return new TypeMapping($"char({Arg(0, 1)})", null, null, Text: true);
            // varchar(max) and nvarchar(max) become text, and varchar(50) stays varchar(50). A
            // bare varchar reads length 1, as SQL Server does for a declaration without a length.
            case "varchar" or "nvarchar":
                return Max()
                    ? new TypeMapping("text", null, null, Text: true)
                    : new TypeMapping($"varchar({Arg(0, 1)})", null, null, Text: true);
            // sysname is SQL Server's nvarchar(128) alias used for object names, so varchar(128)
            // holds any of them.
            case "sysname": return new TypeMapping("varchar(128)", null, null, Text: true);
            case "text" or "ntext": return new TypeMapping("text", null, null, Text: true);
            // All binary kinds, fixed or variable, become bytea, which has no declared length to
            // carry over.
            case "binary" or "varbinary" or "image": return new TypeMapping("bytea");
            case "uniqueidentifier": return new TypeMapping("uuid");
            case "xml": return new TypeMapping("xml");
            case "json": return new TypeMapping("jsonb");
            // In SQL Server, timestamp means rowversion, not a date, so both names share this
            // case.
            case "rowversion" or "timestamp":
                return new TypeMapping("bytea", null, "rowversion becomes bytea: PostgreSQL does not stamp rows on update; use xmin or a trigger for optimistic concurrency");
            case "sql_variant": return new TypeMapping("text", null, "sql_variant is stored as text", Text: true);
            case "hierarchyid": return new TypeMapping("text", null, "hierarchyid is stored as its string form (/1/2/); consider ltree", Text: true);
            case "geometry" or "geography": return new TypeMapping("text", null, $"{name} is stored as WKT text; consider PostGIS", Text: true);
            case "vector": return new TypeMapping("text", null, "vector is stored as text; consider pgvector", Text: true);
            default:
                return new TypeMapping("text", null, $"type {raw} has no PostgreSQL counterpart; stored as text", Text: true);
        }
    }

    /// <summary>
    /// Removes one enclosing pair of double quotes or brackets, then collapses doubled quotes and
    /// doubled closing brackets. So "my""type" becomes my"type and [a]]b] becomes a]b. A name
    /// shorter than two characters, or one not enclosed, comes back unchanged.
    /// </summary>
    static string Unquote(string name) =>
        name.Length >= 2 && ((name[0] == '"' && name[^1] == '"') || (name[0] == '[' && name[^1] == ']'))
            ? name[1..^1].Replace("\"\"", "\"").Replace("]]", "]")
            : name;

    /// <summary>
    /// The name is lazy so that spaces before a parenthesised list, and the list itself, go to
    /// later groups. It may still contain spaces, as in "character varying". The args group stops
    /// at the first ")", so nested parentheses fail the match, and the suffix accepts at most one
    /// time-zone clause.
    /// </summary>
    [GeneratedRegex(@"^(?<name>""char""|[A-Za-z_][A-Za-z0-9_ ]*?)\s*(?:\((?<args>[^)]*)\))?(?<suffix>(?:\s+with(?:out)?\s+time\s+zone)?)$", RegexOptions.IgnoreCase)]
    private static partial Regex TypeRegex();

    /// <summary>
    /// Matches exactly schema.name. Each part is bare (a letter or underscore, then letters,
    /// digits, _ or $), double-quoted with "" escapes, or bracketed with ]] escapes. Three-part
    /// names, unqualified names and names with arguments do not match.
    /// </summary>
    [GeneratedRegex(@"^(?<schema>""(?:[^""]|"""")+""|\[(?:[^\]]|\]\])+\]|[A-Za-z_][A-Za-z0-9_$]*)\.(?<name>""(?:[^""]|"""")+""|\[(?:[^\]]|\]\])+\]|[A-Za-z_][A-Za-z0-9_$]*)$")]
    private static partial Regex UserTypeRegex();

    /// <summary>Translates a SQL Server, PostgreSQL or SQLite column type to MySQL's nearest equivalent (ToMySql).</summary>
    public static TypeMapping ToMySql(string type, ConversionContext ctx)
    {
        // The array test runs before any parsing, so "integer[]" becomes JSON with a note and no
        // check. The PgToTSql and ToSqlite array paths, by contrast, add a JSON-validity check.
        string raw = type.Trim();
        // An array becomes a JSON array.
        if (raw.EndsWith("[]", StringComparison.Ordinal))
            return new TypeMapping("JSON", null, $"array {raw} is stored as a JSON array");

        // Only a PostgreSQL source looks up enums and domains. From SQL Server or SQLite, a
        // qualified name goes straight to the parser below.
        if (ctx.Source == Dialect.PostgreSql)
        {
            // A user-defined type: an enum becomes an ENUM, a domain the type of its base.
            var user = UserTypeRegex().Match(raw);
            if (user is not null && user.Success)
            {
                string schema = Unquote(user.Groups["schema"].Value), typeName = Unquote(user.Groups["name"].Value);
                // Enum labels become a native MySQL ENUM list, rendered with
                // ConversionContext.MySqlLiteral rather than ctx.Literal.
                if (ctx.Enum(schema, typeName) is { } enumeration)
                    return new("ENUM(" + string.Join(", ", enumeration.Labels.Select(ConversionContext.MySqlLiteral)) + ")", null, null, Text: true);
                // The domain's own name is dropped: its base type is mapped again recursively, and
                // whatever that mapping returns is used.
                if (ctx.Domain(schema, typeName) is { } domain)
                    return ToMySql(domain.BaseType, ctx);
                if (typeName.Equals("citext", StringComparison.OrdinalIgnoreCase))
                    return new("LONGTEXT", null, "citext becomes LONGTEXT; MySQL's default collation compares case-insensitively", Text: true);
                return new("LONGTEXT", null, $"type {raw} has no MySQL counterpart; stored as text", Text: true);
            }
        }

        // MySqlTypeRegex also accepts unsigned and zerofill suffixes and takes the arguments up to
        // the last ")". The name is trimmed because that pattern allows spaces and quotes in it.
        var match = MySqlTypeRegex().Match(raw);
        string name = match.Groups["name"].Value.Trim().ToLowerInvariant();
        string[] args = match.Groups["args"].Success
            ? match.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray()
            : [];
        int Arg(int p, int fallback) => args.Length > p && int.TryParse(args[p], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;
        // Unlike the Max in TSqlToPg, any argument list whose first item is "max" counts here.
        bool Max() => args.Length > 0 && args[0].Equals("max", StringComparison.OrdinalIgnoreCase);
        string suffix = match.Groups["suffix"].Value.ToLowerInvariant();
        // The sqlite flag marks a SQLite source, whose declared types are free text. It enables
        // the INTEGER case, the empty-name case and the affinity rules after the switch.
        bool sqlite = ctx.Source == Dialect.Sqlite;

        switch (name)
        {
            // SQL Server's tinyint spans 0 to 255, which needs TINYINT UNSIGNED; from other
            // sources the signed TINYINT is kept.
            case "tinyint" when ctx.Source != Dialect.SqlServer:
                return new("TINYINT");
            case "tinyint":
                return new("TINYINT UNSIGNED");
            // bit always reaches TINYINT(1) from SQL Server, but from other sources only as bit or
            // bit(1). A wider PostgreSQL bit(n) matches no case and drops to the fallbacks after
            // the switch.
            case "bit" when ctx.Source == Dialect.SqlServer || args.Length == 0 || Arg(0, 1) == 1:
            case "boolean" or "bool":
                return new("TINYINT(1)");

            case "smallint" or "int2" or "smallserial" or "serial2":
                return new TypeMapping("SMALLINT");
            // A SQLite INTEGER is a 64-bit integer, so it must not shrink to INT. This guarded
            // case sits before the general integer case so that it is tried first.
            case "integer" when sqlite:
                return new TypeMapping("BIGINT");
            case "integer" or "int" or "int4" or "serial" or "serial4" or "mediumint":
                return new TypeMapping("INT");
            case "bigint" or "int8" or "serial8" or "bigserial":
                return new("BIGINT");

            // MySQL's widest decimal, 65 digits with 30 decimals, stands in for a numeric without
            // precision. The note asks for the precision the values really need.
            case "decimal" or "numeric" when args.Length == 0:
                return new("DECIMAL(65,30)", null, $"{raw} without precision becomes DECIMAL(65,30); set the precision the values need");
            case "decimal" or "numeric":
                // A non-numeric precision reads as 18 and a missing scale as 0. numeric(70,40)
                // exceeds both limits and becomes DECIMAL(65,30) with a note, while numeric(12,2)
                // passes through as DECIMAL(12,2).
                int precision = Arg(0, 18), scale = Arg(1, 0);
                return precision <= 65 && scale <= 30
                    ? new TypeMapping($"DECIMAL({precision},{scale})")
                    : new TypeMapping($"DECIMAL({Math.Min(precision, 65)},{Math.Min(scale, 30)})", null, $"{raw}: MySQL decimals have at most 65 digits and 30 decimals");

            case "money": return new TypeMapping("DECIMAL(19,4)");
            case "smallmoney": return new TypeMapping("DECIMAL(10,4)");
            // SQLite's REAL is an eight-byte float, so it becomes DOUBLE. The four-byte real of
            // the other sources becomes FLOAT.
            case "float4" or "real": return new TypeMapping(ctx.Source == Dialect.Sqlite ? "DOUBLE" : "FLOAT");
            // From SQL Server, float(1) to float(24) is single precision. A bare float, or
            // float(25) and above, falls to DOUBLE in the next case.
            case "float" when ctx.Source == Dialect.SqlServer && args.Length > 0 && Arg(0, 53) <= 24:
                return new("FLOAT");
            case "float" or "float8" or "double" or "double precision": return new("DOUBLE");

            // MySQL CHAR stops at 255 characters, so longer fixed-length columns become
            // VARCHAR(n). A missing length reads as 1.
            case "char" or "bpchar" or "character" or "nchar":
                return Arg(0, 1) <= 255
                    ? new TypeMapping($"CHAR({Arg(0, 1)})", null, null, Text: true)
                    : new TypeMapping($"VARCHAR({Arg(0, 1)})", null, null, Text: true);
            // No length, or "max", means unbounded text. The guard makes this case win over the
            // bounded case that follows.
            case "varchar" or "character varying" or "nvarchar" or "varchar2" when args.Length == 0 || Max():
                return new TypeMapping("LONGTEXT", null, null, Text: true);
            case "varchar" or "character varying" or "nvarchar" or "varchar2":
                // 16383 four-byte utf8mb4 characters take 65,532 bytes, just under MySQL's
                // 65,535-byte row limit. So varchar(20000) becomes LONGTEXT with a note, and a
                // non-numeric length reads as 255.
                return Arg(0, 255) <= 16383
                    ? new TypeMapping($"VARCHAR({Arg(0, 255)})", null, null, Text: true)
                    : new TypeMapping("LONGTEXT", null, $"{raw} is longer than a MySQL VARCHAR holds in utf8mb4; stored as LONGTEXT", Text: true);
            // The unbounded text types of PostgreSQL, SQL Server and SQLite all become LONGTEXT.
            case "text" or "clob" or "name" or "citext" or "sysname" or "ntext" or "\"char\"":
                return new TypeMapping("LONGTEXT", null, null, Text: true);

            case "bytea" or "blob" or "image": return new("LONGBLOB");
            // binary(n) up to 255 keeps its fixed length as BINARY(n). A longer or lengthless
            // binary becomes LONGBLOB in the next case.
            case "binary" when args.Length > 0 && Arg(0, 1) <= 255: return new TypeMapping($"BINARY({Arg(0, 1)})");
            case "binary":
                return new("LONGBLOB");
            // varbinary(n) keeps its length as VARBINARY(n), while a missing or max length becomes
            // LONGBLOB.
            case "varbinary" when args.Length == 0 || Max():
                return new("LONGBLOB");
            case "varbinary":
                return new TypeMapping($"VARBINARY({Arg(0, 1)})");

            // From SQL Server, timestamp is an eight-byte rowversion, so this case must come
            // before the date cases below. The bytes are kept, but MySQL does not update them
            // automatically.
            case "timestamp" when ctx.Source == Dialect.SqlServer:
            case "rowversion":
                return new("BINARY(8)", null, "rowversion becomes BINARY(8): MySQL does not stamp rows on update");
            // PostgreSQL "timestamp with time zone" becomes DATETIME with precision capped at
            // MySQL's 6, plus a note that values are held in UTC.
            case "timestamp" when suffix.Contains("with time zone", StringComparison.Ordinal):
                return new TypeMapping($"DATETIME({Math.Min(Arg(0, 6), 6)})", null, "timestamp with time zone is stored as DATETIME in UTC");
            // timestamp(3) becomes DATETIME(3). A bare timestamp or datetime2 reads as 6, and
            // datetime2(7) is capped to 6.
            case "timestamp" or "datetime2":
                return new TypeMapping($"DATETIME({Math.Min(Arg(0, 6), 6)})");
            case "timestamptz":
                return new TypeMapping($"DATETIME({Math.Min(Arg(0, 6), 6)})", null, "timestamptz is stored as DATETIME in UTC");
            case "datetime":
                // SQL Server datetime keeps about three fractional digits, hence DATETIME(3);
                // other sources get DATETIME(6).
                return ctx.Source == Dialect.SqlServer ? new TypeMapping("DATETIME(3)") : new TypeMapping("DATETIME(6)");
            case "smalldatetime": return new("DATETIME");
            case "datetimeoffset":
                return new TypeMapping($"DATETIME({Math.Min(Arg(0, 6), 6)})", null, "datetimeoffset is stored as DATETIME in UTC; the original offset is not kept");
            case "time" or "timetz":
                // timetz and "time with time zone" both get the offset-loss note, and precision
                // follows the same cap at 6.
                return new TypeMapping($"TIME({Math.Min(Arg(0, 6), 6)})", null, suffix.Contains("with time zone", StringComparison.Ordinal) || name == "timetz" ? "time with time zone loses its offset" : null);
            case "date": return new("DATE");
            case "interval":
                return new TypeMapping("VARCHAR(64)", null, "interval is stored as text; date arithmetic on it must be rewritten", Text: true);

            case "uuid" or "guid" or "uniqueidentifier":
                // MariaDB has a native UUID type. MySQL gets CHAR(36), the length of the
                // hyphenated text form.
                return ctx.TargetMariaDb ? new TypeMapping("UUID") : new TypeMapping("CHAR(36)", null, null, Text: true);
            // Only a MariaDB target has INET6. For a MySQL target, inet matches no case and ends
            // in the fallbacks after the switch.
            case "inet" when ctx.TargetMariaDb:
                return new TypeMapping("INET6", null, "inet became INET6: it holds IPv4 addresses as ::ffff:a.b.c.d and has no netmask (an address written with /24 does not fit)");

            case "json" or "jsonb": return new("JSON");
            case "xml":
                return new TypeMapping("LONGTEXT", null, "xml is stored as text", Text: true);

            // A SQLite column declared with no type parses to an empty name and lands here.
            case "" when sqlite:
                return new TypeMapping("LONGTEXT", null, "the column has no declared type, so it may hold values of any type; they are converted to text", Text: true);
        }

        // Only a SQLite source uses the substring rules. Any other source that matched no case
        // ends as LONGTEXT with a note.
        if (sqlite)
        {
            // SQLite's affinity rules apply to anything it does not recognise by name:
            string upper = raw.ToUpperInvariant();
            // INT is tested first, so "FLOATING POINT" becomes BIGINT before FLOA is ever checked.
            if (upper.Contains("INT", StringComparison.Ordinal))
                return new("BIGINT");
            if (upper.Contains("CHAR", StringComparison.Ordinal) || upper.Contains("CLOB", StringComparison.Ordinal) || upper.Contains("TEXT", StringComparison.Ordinal))
                return new("LONGTEXT", null, null, Text: true);
            if (upper.Contains("BLOB", StringComparison.Ordinal))
                return new("LONGBLOB");
            if (upper.Contains("REAL", StringComparison.Ordinal) || upper.Contains("FLOA", StringComparison.Ordinal) || upper.Contains("DOUB", StringComparison.Ordinal))
                return new("DOUBLE");
            // A name containing none of the substrings, such as "STRING", ends here as
            // DECIMAL(65,30) with a note.
            return new("DECIMAL(65,30)", null, $"declared type {raw} has NUMERIC affinity: values may be integers or reals; check the precision");
        }
        return new TypeMapping("LONGTEXT", null, $"type {raw} has no MySQL counterpart; stored as text", Text: true);
    }

    /// <summary>Translates a MySQL column type (INFORMATION_SCHEMA's COLUMN_TYPE) to SQL Server, PostgreSQL or SQLite: unsigned types widen, ENUM becomes text, MEDIUMTEXT becomes TEXT (FromMySql).</summary>
    public static TypeMapping FromMySql(string columnType, ConversionContext ctx)
    {
        // pg and ss select the target spelling; Pick treats any other target as SQLite.
        bool pg = ctx.Target == Dialect.PostgreSql, ss = ctx.Target == Dialect.SqlServer;
        string raw = columnType.Trim();
        // COLUMN_TYPE text such as "int(10) unsigned zerofill" splits into name "int", args "10"
        // and suffix " unsigned zerofill".
        var match = MySqlTypeRegex().Match(raw);
        string name = match.Groups["name"].Value.Trim().ToLowerInvariant();
        // The argument text is also kept whole, because EnumLabels must read it unsplit: a label
        // may itself contain a comma.
        string argText = match.Groups["args"].Success ? match.Groups["args"].Value : "";
        string[] args = argText.Length > 0
            ? argText.Split(',').Select(a => a.Trim()).ToArray()
            : [];
        int Arg(int i, int fallback) => args.Length > i && int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;
        // Pick takes the three spellings in PostgreSQL, SQL Server, SQLite order and never adds a
        // check. Cases that need a check build their TypeMapping directly.
        TypeMapping Pick(string postgres, string sqlServer, string sqlite, string? note = null, bool text = false) =>
            new(pg ? postgres : ss ? sqlServer : sqlite, null, note, text);

        string suffix = match.Groups["suffix"].Value;
        // The unsigned flag widens integers below so that every value of the unsigned range fits
        // the signed target type.
        bool unsigned = suffix.Contains("unsigned", StringComparison.OrdinalIgnoreCase);
        switch (name)
        {
            // tinyint(1) is MySQL's boolean spelling and shares the boolean case. The argument
            // must be exactly "1".
            case "tinyint" when args.Length == 1 && args[0] == "1":
            case "boolean" or "bool":
                return Pick("boolean", "bit", "BOOLEAN");
            case "tinyint":
                // TINYINT UNSIGNED (0 to 255) fits SQL Server tinyint, but signed TINYINT (-128 to
                // 127) does not and becomes smallint. PostgreSQL has no one-byte integer, so it
                // gets smallint either way.
                return unsigned ? Pick("smallint", "tinyint", "INTEGER") : Pick("smallint", "smallint", "INTEGER");
            case "smallint":
                // SMALLINT UNSIGNED reaches 65,535, beyond a signed smallint, so it moves up to
                // integer.
                return unsigned ? Pick("integer", "int", "INTEGER") : Pick("smallint", "smallint", "INTEGER");
            case "mediumint":
                // MEDIUMINT, signed or unsigned, stays within 24 bits and fits a 32-bit integer.
                return Pick("integer", "int", "INTEGER");
            case "int" or "integer":
                // INT UNSIGNED reaches 4,294,967,295, which needs bigint.
                return unsigned ? Pick("bigint", "bigint", "INTEGER") : Pick("integer", "int", "INTEGER");
            case "bigint":
                // BIGINT UNSIGNED reaches 18,446,744,073,709,551,615, which has twenty digits,
                // hence numeric(20,0). SQLite still gets INTEGER.
                return unsigned
                    ? Pick("numeric(20,0)", "decimal(20,0)", "INTEGER",
                        "bigint unsigned: values above 9223372036854775807 do not fit a signed bigint, so it becomes a 20-digit decimal")
                    : Pick("bigint", "bigint", "INTEGER");

            case "decimal" or "numeric" or "dec" or "fixed":
                // A missing precision reads as MySQL's default of 10, and a missing scale as 0.
                int precision = Arg(0, 10), scale = Arg(1, 0);
                // Only SQL Server clamps: decimal(50,10) becomes decimal(38,10) with a note.
                // PostgreSQL keeps numeric(50,10), and SQLite gets NUMERIC(50,10) with a
                // REAL-storage note because its scale is above 0.
                return precision > 38 && ss
                    ? new TypeMapping("decimal(38," + Math.Min(scale, 38) + ")", null, $"{raw}: SQL Server decimals have at most 38 digits")
                    : Pick($"numeric({precision},{scale})", $"decimal({precision},{scale})", $"NUMERIC({precision},{scale})", scale > 0 && !pg && !ss ? raw + ": SQLite stores values with a fraction as REAL" : null);
            // MySQL FLOAT is four bytes and matches real, while DOUBLE and its REAL synonym are
            // eight bytes.
            case "float":
                return Pick("real", "real", "REAL");
            case "double" or "double precision" or "real":
                return Pick("double precision", "float", "REAL");
            // bit and bit(1) become a boolean. bit(8) stays bit(8) on PostgreSQL and becomes
            // bigint with a note on SQL Server.
            case "bit" when Arg(0, 1) == 1:
                return Pick("boolean", "bit", "BOOLEAN");
            case "bit":
                return Pick($"bit({Arg(0, 1)})", "bigint", "INTEGER", ss ? $"{raw} is stored as a bigint" : null);
            case "char":
                // A missing length reads as 1.
                int length = Arg(0, 1);
                return Pick($"char({length})", $"nchar({length})", $"CHAR({length})", null, true);
            case "varchar":
                // A missing length reads as 255. Widths over 4000 need nvarchar(max) on SQL
                // Server, while PostgreSQL and SQLite keep the declared width.
                int width = Arg(0, 255);
                return Pick($"varchar({width})", width > 4000 ? "nvarchar(max)" : $"nvarchar({width})", $"VARCHAR({width})", null, true);
            case "tinytext" or "text" or "mediumtext" or "longtext":
                return Pick("text", "nvarchar(max)", "TEXT", null, true);
            case "binary":
                return Pick("bytea", $"binary({Arg(0, 1)})", "BLOB");
            case "varbinary":
                // A varbinary longer than 8000 bytes cannot be a bounded SQL Server varbinary, so
                // it becomes varbinary(max).
                return Pick("bytea", Arg(0, 1) > 8000 ? "varbinary(max)" : $"varbinary({Arg(0, 1)})", "BLOB");
            case "tinyblob" or "blob" or "mediumblob" or "longblob":
                return Pick("bytea", "varbinary(max)", "BLOB");

            case "date": return Pick("date", "date", "DATE");
            case "datetime":
                // Fractional-second precision defaults to 0, as in MySQL, so datetime gives
                // timestamp(0) and datetime(6) gives timestamp(6).
                return Pick($"timestamp({Arg(0, 0)})", $"datetime2({Arg(0, 0)})", "DATETIME");
            case "timestamp":
                return Pick($"timestamp({Arg(0, 0)}) with time zone", $"datetimeoffset({Arg(0, 0)})", "DATETIME",
                    "MySQL TIMESTAMP is stored in UTC and shown in the session time zone; it becomes a time-zone-aware type");
            case "time":
                // Precision is carried over. The note covers MySQL TIME values used as durations
                // beyond one day.
                return Pick($"time({Arg(0, 0)})", $"time({Arg(0, 0)})", "TIME", "MySQL TIME also holds durations up to 838 hours; those do not fit a time of day");
            case "year":
                // YEAR holds a four-digit year, which fits a small integer.
                return Pick("smallint", "smallint", "INTEGER");

            // json is mapped per target: jsonb for PostgreSQL, nvarchar(max) with an ISJSON check
            // for SQL Server, and TEXT with a json_valid check for SQLite.
            case "json" when pg: return new("jsonb");
            case "json" when ss: return new("nvarchar(max)", "ISJSON({0}) = 1", null, Text: true);
            case "json":
                return new TypeMapping("TEXT", "json_valid({0})", null, Text: true);
            case "enum" or "set":
                // Labels come from the unsplit argument text, so "'a','b,c'" yields a and b,c.
                var labels = EnumLabels(argText);
                // ENUM width is the longest label. SET width adds one character per label for
                // separators, since one SET value can hold every label: set('a','bc') gives 2 + 3
                // = 5, room for "a,bc". An empty list still gets 1.
                int labelWidth = Math.Max(1, labels.Count == 0 ? 1 : name == "set" ? labels.Sum(l => l.Length + 1) : labels.Max(l => l.Length));
                // Only ENUM gets an IN check. A SET value is a comma-separated combination of
                // labels, which no single IN list matches.
                string? check = name == "enum" ? "{0} IN (" + string.Join(", ", labels.Select(ctx.Literal)) + ")" : null;
                return new(pg ? $"varchar({labelWidth})" : ss ? $"nvarchar({labelWidth})" : "TEXT", check, name == "set" ? $"{raw}: a SET becomes comma-separated text" : null, Text: true);
            case "polygon" or "geometry" or "point" or "linestring" or "multipoint" or "multilinestring" or "multipolygon" or "geometrycollection":
                return Pick("text", "nvarchar(max)", "TEXT", $"{raw} is stored as text (WKT); spatial types are not converted", true);
            case "uuid":
                return pg ? new TypeMapping("uuid") : ss ? new TypeMapping("uniqueidentifier") : new TypeMapping("TEXT", null, null, Text: true);
            case "inet4" or "inet6":
                // On SQL Server, inet4 and inet6 become varchar(15) and varchar(45), the longest
                // text forms of IPv4 and IPv6 addresses.
                return pg ? new TypeMapping("inet") : ss ? new TypeMapping($"varchar({(name == "inet4" ? 15 : 45)})", null, null, Text: true) : new TypeMapping("TEXT", null, null, Text: true);

            default:
                return Pick("text", "nvarchar(max)", "TEXT", $"type {raw} has no counterpart; stored as text", true);
        }
    }

    /// <summary>Splits a MySQL ENUM or SET type's value list ("'a','b','c'") into its values.</summary>
    internal static List<string> EnumLabels(string args)
    {
        // EnumLabelRegex steps over '' and backslash pairs, so neither can end a value early:
        // "'it''s','x'" gives it's and x.
        var labels = new List<string>();
        foreach (Match m in EnumLabelRegex().Matches(args))
            labels.Add(m.Groups[1].Value.Replace("''", "'").Replace("\\\\", "\\"));
        return labels;
    }

    /// <summary>A MySQL column type: name, an optional parenthesised argument list and modifiers.</summary>
    [GeneratedRegex(@"^(?<name>[A-Za-z_""][A-Za-z0-9_ ""]*?)\s*(?:\((?<args>.*)\))?(?<suffix>(?:\s+(?:unsigned|zerofill|with(?:out)?\s+time\s+zone))*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex MySqlTypeRegex();

    /// <summary>One value of an ENUM or SET type: its text, with doubled apostrophes and backslash escapes (EnumLabels).</summary>
    [GeneratedRegex(@"'((?:[^'\\]|''|\\.)*)'")]
    private static partial Regex EnumLabelRegex();

    /// <summary>Translates a SQL Server or PostgreSQL column type to SQLite's nearest equivalent: its storage classes are declared by name (FromSqlite's inverse).</summary>
    public static TypeMapping ToSqlite(string type, ConversionContext ctx)
    {
        string raw = type.Trim();

        // An array becomes a JSON array.
        if (raw.EndsWith("[]", StringComparison.Ordinal))
            return new TypeMapping("TEXT", "json_valid({0})", $"array {raw} is stored as a JSON array in TEXT", Text: true);

        // A user-defined type: an enum becomes CHECK(value IN (labels)), a domain the type of its base.
        var user = UserTypeRegex().Match(raw);
        // Enums become TEXT with an IN check over their labels. Domains map their base type
        // recursively, so the domain name itself is not kept.
        if (user is not null && user.Success)
        {
            string schema = Unquote(user.Groups["schema"].Value), typeName = Unquote(user.Groups["name"].Value);
            if (ctx.Enum(schema, typeName) is { } enumeration)
                return new("TEXT", "{0} IN (" + string.Join(", ", enumeration.Labels.Select(ctx.Literal)) + ")", null, Text: true);
            if (ctx.Domain(schema, typeName) is { } domain)
                return ToSqlite(domain.BaseType, ctx);
            return new("TEXT", null, $"type {raw} has no SQLite counterpart; stored as text", Text: true);
        }

        // Parsing follows PgToTSql: the name is lower-cased and the arguments are comma-split.
        var match = TypeRegex().Match(raw);
        string name = match.Groups["name"].Value.ToLowerInvariant();
        string[] args = match.Groups["args"].Success
            ? match.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray()
            : [];

        // Args re-emits the arguments in parentheses without spaces, so numeric(10, 2) gives
        // NUMERIC(10,2). Without arguments it is empty.
        string Args() => args.Length > 0 ? "(" + string.Join(",", args) + ")" : "";
        // zone is true for "with time zone" and false for "without time zone", which does not
        // contain that phrase.
        bool zone = match.Groups["suffix"].Value.Contains("with time zone", StringComparison.OrdinalIgnoreCase);
        // A shared note for exact-decimal types, whose values with a fraction SQLite may hold as
        // eight-byte floats.
        string realNote = "SQLite stores it as REAL when it has a fraction: exact decimals beyond 15 significant digits are rounded; keep money in integer cents if that matters";

        switch (name)
        {
            // SQL Server tinyint's 0 to 255 range is kept by a check, since SQLite INTEGER itself
            // has no such bound.
            case "tinyint" when ctx.Source == Dialect.SqlServer:
                return new("INTEGER", "{0} BETWEEN 0 AND 255");
            case "tinyint" or "smallint" or "int" or "int4" or "integer" or "bigint" or "int8":
                return new("INTEGER");
            case "serial" or "bigserial" or "oid":
                return new("INTEGER");
            // From SQL Server, bit is always boolean; from PostgreSQL only bit or bit(1) is, and a
            // wider bit(n) falls to the default text mapping. The IN (0, 1) check keeps stored
            // values to 0 and 1.
            case "bit" when ctx.Source == Dialect.SqlServer || args.Length == 0 || args[0] == "1":
            case "boolean" or "bool":
                return new("BOOLEAN", "{0} IN (0, 1)");
            case "numeric" or "decimal":
                // numeric(10,2) becomes NUMERIC(10,2) with the REAL note. numeric(10,0) or a bare
                // numeric gets no note.
                return new($"NUMERIC{Args()}", null, args.Length == 2 && args[1] != "0" ? $"{raw}: {realNote}" : null);
            case "money" or "smallmoney":
                // money types always get the note, since they carry four decimals.
                return new("NUMERIC", null, $"{raw}: {realNote}");
            case "real" or "float4":
                return new("REAL");
            // Both float widths become REAL, SQLite's only floating-point storage.
            case "double precision" or "float" or "float8":
                return new("REAL");

            case "char" or "character" or "nchar" or "bpchar":
                // The length text is copied as written, and a missing length gives CHAR(1).
                return new($"CHAR({(args.Length > 0 ? args[0] : "1")})", null, null, Text: true);
            case "varchar" or "character varying" or "nvarchar":
                // Any length other than max is copied as text into VARCHAR(n). No length, or max,
                // gives TEXT.
                return args.Length > 0 && !args[0].Equals("max", StringComparison.OrdinalIgnoreCase)
                    ? new TypeMapping($"VARCHAR({args[0]})", null, null, Text: true)
                    : new TypeMapping("TEXT", null, null, Text: true);
            case "text" or "name" or "citext" or "sysname" or "ntext" or "\"char\"":
                return new("TEXT", null, null, Text: true);

            case "bytea" or "binary" or "varbinary" or "image":
                return new("BLOB");
            // This case must come before the date cases: from SQL Server, timestamp is rowversion
            // and becomes a BLOB.
            case "timestamp" when ctx.Source == Dialect.SqlServer:
            case "rowversion":
                return new("BLOB", null, "rowversion becomes BLOB: SQLite does not stamp rows on update");

            case "uuid" or "uniqueidentifier":
                return new("TEXT", null, null, Text: true);
            case "date":
                return new("DATE");
            case "time":
            case "timetz":
                return new("TIME", null, zone ? "time with time zone loses its offset" : null);
            case "datetime" or "datetime2" or "smalldatetime" or "timestamptz" or "timestamp":
                // All date-time names share DATETIME. timestamptz, or a "with time zone" suffix,
                // adds a note about UTC storage.
                return new("DATETIME", null, zone || name == "timestamptz" ? $"{raw} is stored as ISO 8601 text in UTC" : null);
            case "datetimeoffset":
                return new("DATETIME", null, "datetimeoffset is stored as ISO 8601 text in UTC; the original offset is not kept");

            case "interval":
                return new("TEXT", null, "interval is stored as text; date arithmetic on it must be rewritten", Text: true);

            case "json" or "jsonb":
                return new("TEXT", "json_valid({0})", null, Text: true);
            case "xml":
                return new("TEXT", null, "xml is stored as text", Text: true);

            default:
                return new("TEXT", null, $"type {raw} has no SQLite counterpart; stored as text", Text: true);
        }
    }

    /// <summary>Translates a SQLite declared type (PRAGMA table_info's type) to PostgreSQL or SQL Server, falling back on SQLite's affinity rules (FromSqlite).</summary>
    public static TypeMapping FromSqlite(string declared, ConversionContext ctx)
    {
        // Any target other than PostgreSQL is spelled the SQL Server way. Map sends a SQLite
        // source here only when the target is neither MySQL nor SQLite.
        bool pg = ctx.Target == Dialect.PostgreSql;
        string raw = declared.Trim();
        // An empty declaration is SQLite's typeless column; it becomes text with a note.
        if (raw.Length == 0)
            return new(pg ? "text" : "nvarchar(max)", null, "the column has no declared type, so it may hold values of any type; they are converted to text", Text: true);

        string upper = raw.ToUpperInvariant();
        // This name pattern allows only letters, underscores and spaces. A name containing digits,
        // such as INT8, therefore fails to match.
        var match = System.Text.RegularExpressions.Regex.Match(raw, @"^(?<name>[A-Za-z_ ]+?)\s*(?:\((?<args>[^)]*)\))?$");
        // On a failed match, the whole upper-cased declaration serves as the name. An
        // argument-free INT2, INT4 or INT8 still hits its case, while INT8(5) reaches the affinity
        // rules and becomes bigint.
        string name = match.Success ? match.Groups["name"].Value.Trim().ToUpperInvariant() : upper;
        string[] args = match.Success && match.Groups["args"].Success
            ? match.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray()
            : [];
        int Arg(int i, int fallback) => args.Length > i && int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

        switch (name)
        {
            case "BOOLEAN" or "BOOL" or "BIT": return new(pg ? "boolean" : "bit");
            // PostgreSQL and SQL Server both spell smallint the same way, so no target test is
            // needed. TINYINT widens to smallint because PostgreSQL has no one-byte integer.
            case "TINYINT" or "INT2" or "SMALLINT": return new("smallint");
            case "INT4" or "INT" or "MEDIUMINT": return new(pg ? "integer" : "int");
            // SQLite's INTEGER is a 64-bit integer, so it maps to bigint rather than int.
            case "INTEGER" or "INT8" or "BIGINT" or "UNSIGNED BIG INT": return new("bigint");
            // A bare DECIMAL or NUMERIC leaves the switch and contains none of the affinity
            // substrings. It reaches the NUMERIC fallback at the end: numeric on PostgreSQL,
            // decimal(38,10) on SQL Server.
            case "DECIMAL" or "NUMERIC" when args.Length == 0:
                break;
            case "DECIMAL" or "NUMERIC":
                // With arguments, PostgreSQL keeps the precision and SQL Server caps it at 38. So
                // DECIMAL(40,2) becomes numeric(40,2) or decimal(38,2).
                return new(pg ? $"numeric({Arg(0, 18)},{Arg(1, 0)})" : $"decimal({Math.Min(Arg(0, 18), 38)},{Arg(1, 0)})");
            case "MONEY": return new(pg ? "numeric(19,4)" : "money");
            case "REAL" or "DOUBLE" or "DOUBLE PRECISION" or "FLOAT": return new(pg ? "double precision" : "float");
            case "DATE": return new("date");
            case "TIME": return new("time");
            case "DATETIME" or "TIMESTAMP":
                return new(pg ? "timestamp" : "datetime2",
                    null, "SQLite keeps dates as text (or numbers); values that are not ISO 8601 text fail to load");
            case "UUID" or "GUID" or "UNIQUEIDENTIFIER":
                return new(pg ? "uuid" : "uniqueidentifier");
            // This case applies only with a length. A bare VARCHAR falls through to the CHAR
            // substring rule and becomes unbounded text.
            case "VARCHAR" or "NVARCHAR" or "NATIVE CHARACTER" or "CHARACTER VARYING" or "VARYING CHARACTER" when args.Length > 0:
                // A non-numeric length reads as 255. On SQL Server, lengths above 4000 become
                // nvarchar(max).
                return new(pg ? $"varchar({Arg(0, 255)})" : Arg(0, 255) > 4000 ? "nvarchar(max)" : $"nvarchar({Arg(0, 255)})", null, null, Text: true);
            case "CHAR" or "CHARACTER" or "NCHAR" when args.Length > 0:
                // On SQL Server, a fixed length above 4000 cannot be nchar and becomes
                // nvarchar(max).
                return new(pg ? $"char({Arg(0, 1)})" : Arg(0, 1) > 4000 ? "nvarchar(max)" : $"nchar({Arg(0, 1)})", null, null, Text: true);
            case "JSON" or "JSONB":
                return pg ? new TypeMapping("jsonb") : new TypeMapping("nvarchar(max)", "ISJSON({0}) = 1", null, Text: true);
        }

        // SQLite's affinity rules apply to anything it does not recognise by name:
        if (upper.Contains("INT", StringComparison.Ordinal))
            return new("bigint");
        // These substrings are tested only after INT, so a name containing both INT and CHAR
        // becomes bigint.
        if (upper.Contains("CHAR", StringComparison.Ordinal) || upper.Contains("CLOB", StringComparison.Ordinal) || upper.Contains("TEXT", StringComparison.Ordinal))
            return new(pg ? "text" : "nvarchar(max)", null, null, Text: true);
        if (upper.Contains("BLOB", StringComparison.Ordinal))
            return new(pg ? "bytea" : "varbinary(max)");
        if (upper.Contains("REAL", StringComparison.Ordinal) || upper.Contains("FLOA", StringComparison.Ordinal) || upper.Contains("DOUB", StringComparison.Ordinal))
            return new(pg ? "double precision" : "float");

        // NUMERIC affinity: the value may be an integer or a real.
        return new(pg ? "numeric" : "decimal(38,10)", null, $"declared type {raw} has NUMERIC affinity: values may be integers or reals; check the precision");
    }

    /// <summary>Translates between MySQL and MariaDB column types: MariaDB's own types (uuid, inet4, inet6) become text for MySQL, MySQL's vector becomes a blob for MariaDB (BetweenMySqlAndMariaDb).</summary>
    public static TypeMapping BetweenMySqlAndMariaDb(string columnType, ConversionContext ctx)
    {
        // Map sends every MySQL-to-MySQL pair here, and ctx.TargetMariaDb says which side is
        // MariaDB.
        string raw = columnType.Trim();
        var match = MySqlTypeRegex().Match(raw);
        string name = match.Groups["name"].Value.Trim().ToLowerInvariant();
        // The suffix is trimmed and lower-cased. Only its unsigned and zerofill words are rebuilt
        // below.
        string suffix = match.Groups["suffix"].Value.Trim().ToLowerInvariant();
        // Character types are text:
        bool charTextType = name is "char" or "text" or "enum" or "varchar" or "tinytext" or "longtext" or "mediumtext" or "set";
        // The modifiers are rebuilt in a fixed order: "int(10) zerofill unsigned" gives " UNSIGNED
        // ZEROFILL".
        string modifiers = (suffix.Contains("unsigned", StringComparison.Ordinal) ? " UNSIGNED" : "")
              + (suffix.Contains("zerofill", StringComparison.Ordinal) ? " ZEROFILL" : "");

        switch (name)
        {
            // tinyint(1) keeps its width because it marks a boolean. Any unsigned or zerofill
            // suffix on it is dropped.
            case "tinyint" when match.Groups["args"].Value.Trim() == "1":
                return new TypeMapping("TINYINT(1)");
            case "tinyint":
            case "integer":
            case "smallint":
            case "mediumint":
            case "int":
            case "bigint":
                // Other integers lose their display width: "int(11) unsigned" becomes INT
                // UNSIGNED, and integer is spelled INT.
                return new TypeMapping((name == "integer" ? "INT" : name.ToUpperInvariant()) + modifiers);

            // MariaDB's own types are rewritten only for a MySQL target. With a MariaDB target
            // they reach the verbatim copy below.
            case "uuid" when !ctx.TargetMariaDb:
                return new("CHAR(36)", null, "MariaDB's UUID became CHAR(36)", Text: true);
            case "inet4" when !ctx.TargetMariaDb:
                return new("VARCHAR(15)", null, "MariaDB's INET4 became VARCHAR(15)", Text: true);
            case "inet6" when !ctx.TargetMariaDb:
                return new("VARCHAR(45)", null, "MariaDB's INET6 became VARCHAR(45); IPv4 addresses keep their ::ffff: form", Text: true);
            // MySQL's vector is rewritten only toward MariaDB; toward MySQL it is copied as
            // written.
            case "vector" when ctx.TargetMariaDb:
                return new("LONGBLOB", null, $"MySQL's {raw} became LONGBLOB; MariaDB 11.7+ has VECTOR(n) with its own functions");
        }
        // json is written as plain JSON, whatever modifiers followed it in the source text.
        if (name == "json")
            return new("JSON");
        // Everything else is copied verbatim. The Text flag is set for the character types listed
        // above, such as varchar, enum and set, and not for binary or numeric types.
        return new TypeMapping(raw, null, null, Text: charTextType);
    }
}
