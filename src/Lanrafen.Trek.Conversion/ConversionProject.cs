/*
 * Turns a portable schema read from one database engine into an imported Trek project for another
 * engine. Build picks a translator for the source and target pair, checks that no names collide on
 * the target, and translates views, routines and triggers. Views that use an object whose
 * translation came out blank are then commented out. The nested DdlWriter produces schemas, types,
 * sequences, tables, foreign keys and indexes, and each becomes an ordered change; functions
 * called by table DDL get their own change ahead of the tables. The remaining code becomes
 * repeatable scripts with requires headers, and issues gathered in the shared ConversionContext
 * feed the markdown report.
 */
using System.Data;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Import;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Conversion;

/// <summary>Converts another database's schema into an imported Trek project: the "convert" tool
/// (<c>trek convert schema</c>).</summary>
///
/// <remarks>
/// Schemas, types, sequences, tables, foreign keys and indexes become changes; views, routines and triggers
/// are translated by a dialect translator and become repeatable scripts. Everything that could not be
/// converted mechanically is reported in the warnings, in CONVERSION.md and as REVIEW comments in the
/// generated code.
/// </remarks>
public static class ConversionProject
{
    /// <summary>
    /// Recorded as the Tool of every ImportedProject that Build returns.
    /// </summary>
    public const string Tool = "convert";

    /// <summary>The translator for a source/target pair. Anything else is not supported.</summary>
    public static ITranslator TranslatorFor(ConversionContext ctx)
    {
        // The match is on the ordered pair, so direction matters. Pairs without a direct
        // translator get a ChainTranslator. MySQL to MySQL is accepted only when exactly one side
        // is MariaDB. Any other pair throws, including the same engine on both sides: for example
        // PostgreSQL to PostgreSQL throws, while SQL Server to SQLite gets a ChainTranslator.
        return (ctx.Source, ctx.Target) switch
        {
            (Dialect.SqlServer, Dialect.PostgreSql) => new Lanrafen.Trek.Conversion.TSqlToPg.TSqlToPgTranslator(ctx),
            (Dialect.PostgreSql, Dialect.SqlServer) => new Lanrafen.Trek.Conversion.PgToTSql.PgToTSqlTranslator(ctx),
            (Dialect.PostgreSql, Dialect.Sqlite) => new Lanrafen.Trek.Conversion.Sqlite.PgToSqliteTranslator(ctx),
            (Dialect.Sqlite, Dialect.PostgreSql) => new Lanrafen.Trek.Conversion.Sqlite.SqliteToPgTranslator(ctx),
            (Dialect.SqlServer, Dialect.Sqlite) => new ChainTranslator(ctx),
            (Dialect.Sqlite, Dialect.SqlServer) => new ChainTranslator(ctx),
            (Dialect.PostgreSql, Dialect.MySql) => new Lanrafen.Trek.Conversion.MySql.PgToMySqlTranslator(ctx),
            (Dialect.MySql, Dialect.PostgreSql) => new Lanrafen.Trek.Conversion.MySql.MySqlToPgTranslator(ctx),
            (Dialect.SqlServer, Dialect.MySql) => new ChainTranslator(ctx),
            (Dialect.Sqlite, Dialect.MySql) => new ChainTranslator(ctx),
            (Dialect.MySql, Dialect.SqlServer) => new ChainTranslator(ctx),
            (Dialect.MySql, Dialect.Sqlite) => new ChainTranslator(ctx),
            (Dialect.MySql, Dialect.MySql) when ctx.SourceMariaDb != ctx.TargetMariaDb => new ChainTranslator(ctx),
            _ => throw new MigrationException(
                $"Converting {ctx.SourceDisplay} to {ctx.TargetDisplay} is not supported.")
        };
    }

    /// <summary>A view that uses a view or routine whose translation came out empty would fail to create.
    /// Such views are commented out, with a REVIEW comment naming the object that blocks them, until no
    /// more views change.</summary>
    private static List<TranslatedCode> CommentOutBrokenViews(ConversionContext ctx, List<TranslatedCode> translated)
    {
        // This loop runs to a fixed point. Commenting out one view can make it blank in turn,
        // which can block views that use it. Example: view A uses function f, whose translation is
        // blank, and view B uses A. Pass one comments out A; B is not caught yet because A was not
        // blank when blankObjects was built. Pass two comments out B, and pass three changes
        // nothing and ends the loop. Views that already test blank are skipped, so a view is not
        // commented out twice.
        bool changed;
        do
        {
            changed = false;
            // Rebuilt on every pass so that views blanked in the previous pass count as blockers.
            // Names are target names with the naming style applied. Routines and triggers
            // (GuardParen) match only when called: the name is followed by an optional closing
            // quote or bracket and an opening parenthesis. Views match as a whole word.
            var blankObjects = translated.Where(t => IsBlank(t.Script))
                .Select(t => (Name: ctx.TargetName(t.Source.Name).Name,
                              GuardParen: t.Source.Kind != PortableCodeKind.View))
                .ToList();
            for (var i = 0; i < translated.Count; i++)
            {
                var t = translated[i];
                if (t.Source.Kind != PortableCodeKind.View || IsBlank(t.Script)) continue;
                // Comments are stripped first, so a REVIEW note that names the blocker does not
                // count as a use. The lookbehind stops a match inside a longer identifier: a blank
                // view named total is not found in subtotal. Matching ignores case, and only the
                // first blocker found is named in the message.
                var blocker = blankObjects.FirstOrDefault(m => Regex.IsMatch(
                    WithoutComments(t.Script), "(?<![\\w$])" + Regex.Escape(m.Name) + (m.GuardParen ? "[`\"\\]]?\\s*\\(" : "(?![\\w$])"), RegexOptions.IgnoreCase)).Name;
                if (blocker == null) continue;
                var message = $"view uses {blocker}, which was not translated; it is commented out until {blocker} is rewritten";
                // Records the issue in the context for the CONVERSION.md report. The copy below
                // also carries the issue in the object's own Issues list, which drives the review
                // count and the per-object table.
                ctx.Issue(t.Source.Name.ToString(), message);
                // The script is trimmed, wrapped as commented-out code under the REVIEW comment,
                // and given one trailing newline. The record copy replaces the element in place,
                // so later passes see the new script.
                translated[i] = t with
                {
                    Script = Review.CommentedOut(t.Script.TrimEnd(), Review.Comment(message)) + '\n',
                    Issues = [..t.Issues, message],
                };
                changed = true;
            }
        } while (changed);
        return translated;
    }

    public static ConversionResult Build(PortableSchema schema, ConversionOptions options)
    {
        // The translator is chosen before any DDL is written, so an unsupported pair throws before
        // any work is done.
        var ctx = new ConversionContext(schema, options);
        var translator = TranslatorFor(ctx);
        var ddl = new DdlWriter(ctx, translator);
        // Runs before any DDL is written. The name mapping used here is the same one the writer
        // later applies.
        CheckNames(ctx);

        var project = new ImportedProject
        {
            Tool = Tool,
            SourceEngine = schema.SourceProvider,
            CanBaselineFromJournal = false,
        };
        // The schema reader's warnings come first. Warnings added later in Build follow them.
        project.Warnings.AddRange(schema.Warnings);

        // Functions that the table DDL calls are installed by their own change, before the tables, so a
        // DEFAULT, a CHECK or a computed column can call them. Everything else is a repeatable script.
        var translated = CommentOutBrokenViews(ctx, schema.Code.Select(c => translator.Code(c, schema.Code)).ToList())
            .Where(t => t.Script.Length > 0).ToList();
        // Tables are generated ahead of the other DDL for two reasons. Their deploy text is
        // searched for function calls. The call also fills extraIndexes and reserves constraint
        // names, so it must run before Indexes() on this writer.
        var tableDdl = ddl.Tables();
        // A translated function counts as used by tables when its target name appears as a word
        // followed by an opening parenthesis anywhere in the table DDL, ignoring case. Only items
        // in the functions folder are considered.
        var functions = translated
            .Where(t => t.Folder == "functions" && Regex.IsMatch(tableDdl.Deploy, @"\b" + Regex.Escape(ctx.Names.Name(t.Source.Name.Name)) + @"\s*\(", RegexOptions.IgnoreCase))
            .ToList();
        // Skips a change whose deploy text is only whitespace. Targets such as SQLite, which have
        // no schemas or types, therefore get no empty change. Both descriptions name the source
        // provider and the kind of object.
        void Add(string name, (string Deploy, string Revert) ddl, string what)
        {
            // Deploy is tested for whitespace only, but revert is not checked.
            if (ddl.Deploy.Trim().Length == 0) return;
            project.Changes.Add(new ImportedChange(name, ddl.Deploy, ddl.Revert, ChangeFlags.None,
                $"convert: {what} from {schema.SourceProvider}", $"{schema.SourceProvider}: {what}"));
        }
        // The order of these calls is the order of the changes: schemas, types (collation and
        // domains), sequences, table functions, tables, foreign keys, indexes. Foreign keys come
        // after all tables, so a key may point at any table whatever the table order.
        Add("convert-schemas", ddl.Schemas(), "schemas");
        Add("convert-types", ddl.Types(), "types");
        Add("convert-sequences", ddl.Sequences(), "sequences");
        if (functions.Count > 0)
        {
            // Join uses the target's batch separator and leaves revert empty.
            Add("convert-functions", ddl.Join(functions.Select(t => t.Script)), "functions used by tables");
            project.Warnings.Add(string.Join(", ", functions.Select(t => t.Source.Name)) +
                " are used by defaults, checks or computed columns, so they are created by the change " +
                "convert-functions instead of as repeatables.");
        }
        Add("convert-tables", tableDdl, "tables");
        Add("convert-foreign-keys", ddl.ForeignKeys(), "foreign keys");
        Add("convert-indexes", ddl.Indexes(), "indexes");

        // A view, function or trigger may use another of them: its script names the repeatables it
        // requires, so the target gets the callee first.
        var changes = translated.Except(functions).ToList();
        // One source object may yield more than one file, so each key maps to a list of
        // folder/file paths.
        var paths = changes.GroupBy(t => t.Source.Name.Key)
            .ToDictionary(g => g.Key, g => g.Select(t => t.Folder + "/" + t.FileName).ToList());
        foreach (var t in changes)
        {
            var path = t.Folder + "/" + t.FileName;
            // Dependencies are the object's DependsOn keys plus a trigger's function. Keys with no
            // repeatable, such as tables or functions moved into convert-functions, yield no
            // paths, and the object's own path is removed. Example: a trigger whose function has
            // the file functions/audit.sql gets the header line "-- trek:requires
            // functions/audit.sql".
            var requires = t.Source.DependsOn.Concat(t.Source.TriggerFunction is { } fn ? [fn.Key] : Array.Empty<string>())
                .SelectMany(d => paths.GetValueOrDefault(d) ?? [])
                .Where(p => p != path)
                .Distinct()
                .ToList();
            // Several required paths are separated by single spaces on the one header line.
            var script = requires.Count == 0 ? t.Script : "-- trek:requires " + string.Join(' ', requires) + "\n" + t.Script;
            project.Repeatables.Add(new ImportedRepeatable(path, script, $"{schema.SourceProvider} {t.Source.Kind.ToString().ToLowerInvariant()} {t.Source.Name}"));
        }

        // The count is over all translated objects, including the functions moved into
        // convert-functions.
        var reviewItems = translated.Count(t => t.Issues.Count > 0);
        if (reviewItems > 0)
            project.Warnings.Add($"{reviewItems} of {translated.Count} views, routines and triggers have items to review: search the project for 'REVIEW trek convert' (listed in CONVERSION.md).");

        // The report runs last. By then every DdlWriter call has added its issues, type mappings
        // and renames to the context.
        var report = Report(ctx, translated);
        return new ConversionResult(project, report, ctx, translated);
    }

    /// <summary>
    /// Sends each group of names to ctx.Names.CheckUnique together with a key function. Two names
    /// clash when they give the same key.
    /// </summary>
    private static void CheckNames(ConversionContext ctx)
    {
        // Tables and views share one namespace per target schema, so two of them whose names become equal
        // on the target would collide.
        foreach (var group in ctx.Schema.Tables.Select(t => t.Name).ToList()
            .Concat(ctx.Schema.Code.Where(c => c.Kind == PortableCodeKind.View).Select(c => c.Name))
            .GroupBy(t => ctx.TargetName(t).Schema, StringComparer.Ordinal))
        {
            // The key splits the name's string form at its first dot into schema and name, maps
            // the pair to its target name and lowercases it. Example: "dbo.Order" and "dbo.ORDER"
            // both give "order", which puts them in conflict.
            ctx.Names.CheckUnique($"tables and views in schema {group.Key}", group.Select(t => t.ToString()),
                // Names are compared ignoring case.
                n => { var i = n.IndexOf('.', StringComparison.Ordinal); return ctx.TargetName(n[..i], n[(i + 1)..]).Name.ToLowerInvariant(); });
        }
        // Column names are mapped with the naming style, so two columns whose names become equal on the
        // target would make the CREATE fail with a duplicate column.
        foreach (var table in ctx.Schema.Tables)
            ctx.Names.CheckUnique($"columns of {table.Name}", table.Columns.Select(c => c.Name),
                n => NameMapper.Apply(n, ctx.Names.Style));
    }

    /// <summary>
    /// Builds the Markdown text that Build returns with the project. Sections run in this order:
    /// summary, needs review, not converted, type mappings, renamed identifiers, case-insensitive
    /// text and translated objects.
    /// </summary>
    private static string Report(ConversionContext ctx, List<TranslatedCode> code)
    {
        var source = ctx.SourceDisplay;
        var target = ctx.TargetDisplay;
        var sb = new System.Text.StringBuilder();
        sb.Append($"# Conversion from {source} to {target}\n\n");
        // The counts come from the portable schema as read, not from what was written.
        sb.Append($"Generated by `trek convert schema` from {ctx.Schema.Tables.Count} tables, {ctx.Schema.Sequences.Count} sequences and {ctx.Schema.Code.Count} views, routines and triggers. ");
        sb.Append("Tables, keys and indexes are converted mechanically. ");
        sb.Append("Views, routines and triggers are translated as a best effort: ");
        sb.Append("every place that needs a person is marked `REVIEW trek convert` in the script.\n\n");
        sb.Append("Next: review this file, set the connection in `trek.yaml`, run `trek plan check`, `trek deploy`, then `trek convert data` to copy the rows.\n\n");
        // Extra notes appear only for a SQLite target.
        if (ctx.Target == Dialect.Sqlite)
            sb.Append("SQLite has no schemas: tables outside the default schema are named schema_table. " +
                "It has no stored functions or procedures (they are kept commented out; simple single-expression functions are written in place where views use them) and its triggers hold only SQL statements, so PL/pgSQL and T-SQL trigger logic is flattened into guarded statements.\n\n");

        sb.Append("## Needs review\n\n");
        // Issues are grouped by object name and sorted ordinally, so the list is stable from run
        // to run. Repeated messages for one object are written once, and newlines are flattened so
        // each message stays a single list item.
        var byObject = ctx.Issues.GroupBy(i => i.Object, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        if (byObject.Count == 0) sb.Append("Nothing was flagged.\n\n");
        foreach (var g in byObject)
        {
            sb.Append($"- **{g.Key}**\n");
            foreach (var message in g.Select(i => i.Message).Distinct())
                sb.Append($"  - {message.Replace("\n", " ", StringComparison.Ordinal)}\n");
        }

        // The section appears only when the schema reader left warnings.
        if (ctx.Schema.Warnings.Count > 0)
        {
            sb.Append("\n## Not converted\n\n");
            // Duplicate warnings are listed once.
            foreach (var w in ctx.Schema.Warnings.Distinct()) sb.Append($"- {w}\n");
        }

        sb.Append("\n## Type mappings used\n\n| " + source + " | " + target + " |\n|---|---|\n");
        // Filled by DdlWriter.Map and keyed by source type. Each source type appears once, with
        // the mapping recorded last.
        foreach (var (s, t) in ctx.TypeMappings) sb.Append($"| `{s}` | `{t}` |\n");

        // The section appears only when the naming style actually changed an identifier.
        if (ctx.Names.Renamed.Count > 0)
        {
            sb.Append($"\n## Renamed identifiers ({ctx.Names.Style.ToString().ToLowerInvariant()})\n\n");
            sb.Append("Queries in the application that use the old names must change.\n\n");
            sb.Append("| " + source + " | " + target + " |\n|---|---|\n");
            foreach (var (from, to) in ctx.Names.Renamed) sb.Append($"| `{from}` | `{to}` |\n");
        }

        // The SQLite case is tested first. Any other target with a case-insensitive source gets
        // the trek_ci text in the else branch.
        if (ctx.CaseInsensitiveCollation && ctx.Target == Dialect.Sqlite)
        {
            sb.Append("\n## Case-insensitive text\n\n");
            sb.Append($"The source compares text case-insensitively ({ctx.Schema.Collation}). Text columns use `COLLATE NOCASE`, ");
            sb.Append("which ignores the case of ASCII letters only (É and é still differ). SQLite's LIKE already ignores ASCII case. ");
            sb.Append("Pass `--case-sensitive` to leave text case-sensitive.\n");
        }
        else if (ctx.CaseInsensitiveCollation)
        {
            sb.Append("\n## Case-insensitive text\n\n");
            sb.Append($"The source compares text case-insensitively ({ctx.Schema.Collation}). Text columns use the nondeterministic collation `trek_ci` so that equality, ordering and unique keys behave the same. ");
            sb.Append(
                "PostgreSQL before 18 cannot use LIKE on such columns: translated LIKE uses `COLLATE \"default\" ILIKE`. " +
                "Pass `--case-sensitive` to leave text case-sensitive.\n");
        }

        sb.Append("\n## Translated objects\n\n| Object | File | Items to review |\n|---|---|---|\n");
        // Paths are shown under repeatable/. Functions that went into convert-functions are still
        // listed here.
        foreach (var t in code)
            sb.Append($"| {t.Source.Kind.ToString().ToLowerInvariant()} `{t.Source.Name}` | `repeatable/{t.Folder}/{t.FileName}` | {t.Issues.Count} |\n");
        return sb.ToString();
    }

    /// <summary>
    /// True for a script that holds only comments and whitespace. This is how a view commented out
    /// by CommentOutBrokenViews comes to block views that use it.
    /// </summary>
    internal static bool IsBlank(string script) => WithoutComments(script).Trim().Length == 0;

    // Review notes name the objects they are about, so only the code itself is searched for uses.
    private static string WithoutComments(string script) =>
        Regex.Replace(Regex.Replace(script, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline), @"--[^\n]*", string.Empty);

    /// <summary>Writes the target's DDL from the portable schema.</summary>
    private sealed class DdlWriter(ConversionContext ctx, ITranslator translator)
    {
        /// <summary>
        /// One writer serves a whole Build. Its name registry and extra indexes carry state from
        /// one method call to the next.
        /// </summary>
        private readonly ConversionContext ctx = ctx;
        private readonly ITranslator translator = translator;
        /// <summary>
        /// At most one of these four flags is true. maria is read together with my.
        /// </summary>
        private readonly bool pg = ctx.Target == Dialect.PostgreSql;
        private readonly bool lite = ctx.Target == Dialect.Sqlite;
        private readonly bool ss = ctx.Target == Dialect.SqlServer;
        private readonly bool my = ctx.Target == Dialect.MySql;
        private readonly bool maria = ctx.TargetMariaDb;
        /// <summary>
        /// Maps each target schema, ignoring case, to the names already taken there. Unique fills
        /// it on first use with that schema's table names. Because it is shared by every method,
        /// constraint and index names stay distinct within a schema across all changes.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> objectNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by Table for SQL Server unique keys over nullable columns, and read by Indexes.
        /// Tables() must therefore be called before Indexes().
        /// </summary>
        private readonly List<(string Table, string Deploy, string Revert)> extraIndexes = [];
        private string TargetDisplay => ctx.TargetDisplay;
        /// <summary>
        /// PostgreSQL needs the trek_ci collation when the source is case-insensitive overall, or
        /// when any column is declared NOCASE, as SQLite sources can be.
        /// </summary>
        private bool NeedsCaseInsensitiveCollation => ctx.Target == Dialect.PostgreSql
            && (ctx.CaseInsensitiveCollation || ctx.Schema.Tables.SelectMany(t => t.Columns).Any(c => IsNoCase(c.Collation)));
        private static bool IsNoCase(string? collation) => collation?.Equals("NOCASE", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Joins the convert-functions scripts. The change has no revert.
        /// </summary>
        public (string Deploy, string Revert) Join(IEnumerable<string> statements) =>
            (string.Join(Separator, statements), string.Empty);

        /// <remarks>SQL Server scripts separate their batches with GO.</remarks>
        private string Separator => ss ? "\nGO\n\n" : "\n\n";

        /// <summary>
        /// Revert statements are reversed, so objects are dropped in the opposite order of
        /// creation. Example: deploy [A, B] with revert [drop A, drop B] gives revert text "drop
        /// B", blank line, "drop A". Each non-empty side ends with a newline.
        /// </summary>
        private (string Deploy, string Revert) Ddl(List<string> deploy, List<string> revert) =>
            (deploy.Count == 0 ? string.Empty : string.Join(Separator, deploy) + "\n",
             revert.Count == 0 ? string.Empty : string.Join(Separator, ((IEnumerable<string>)revert).Reverse()) + "\n");

        /// <summary>PostgreSQL allows 63 bytes, MySQL 64 characters; longer names are shortened with a hash.</summary>
        private string Unique(string schema, string name, string table)
        {
            // The naming style is applied first, and the length limit is checked on the styled
            // name: UTF-8 bytes on PostgreSQL, characters on MySQL. Example: a 70-byte name on
            // PostgreSQL becomes its first 50 characters, an underscore and 8 hex digits, 59 in
            // all.
            var n = ctx.Names.Name(name);
            if ((pg && System.Text.Encoding.UTF8.GetByteCount(n) > 63) || (my && n.Length > 64))
            {
                // The first 8 hex digits of the SHA-256 of the name, lowercased. The value is
                // deterministic, so the same long name shortens the same way on every run.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(n))).Substring(0, 8).ToLowerInvariant();
                n = n[..Math.Min(n.Length, 50)] + "_" + hash;
            }
            // The table names are seeded on first use, so a constraint or index never takes the
            // name of a table in the same schema. Comparison ignores case.
            if (!objectNames.TryGetValue(schema, out var taken))
                objectNames[schema] = taken = new HashSet<string>(
                    ctx.Schema.Tables.Select(t => ctx.TargetName(t.Name)).Where(t => t.Schema == schema).Select(t => t.Name),
                    StringComparer.OrdinalIgnoreCase);
            // On a clash the styled table name is prefixed; if that is also taken, a counter is
            // added to the unprefixed name. Example with an unchanged style: the first unnamed
            // check on Orders takes CK_Orders, the second Orders_CK_Orders, the third CK_Orders_2.
            // The chosen name is then reserved.
            var candidate = n;
            if (taken.Contains(candidate)) candidate = ctx.Names.Name(table) + "_" + n;
            for (var i = 2; taken.Contains(candidate); i++) candidate = $"{n}_{i}";
            taken.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Builds the default-style name, for example orders_pkey for table orders and suffix pkey.
        /// </summary>
        private string Generated(string table, string suffix) => ctx.Names.Name(table) + "_" + suffix;

        public (string Deploy, string Revert) Schemas()
        {
            // SQLite and MySQL targets get no schema statements.
            if (lite || my) return (string.Empty, string.Empty);
            var deploy = new List<string>();
            var revert = new List<string>();
            // Source schemas are styled and de-duplicated ignoring case. The target's own default
            // schema is left out because it already exists.
            var builtIn = ConversionContext.DefaultSchemaOf(ctx.Target);
            foreach (var schema in ctx.Schema.Schemas.Select(ctx.Names.Schema).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(s => !string.Equals(s, builtIn, StringComparison.OrdinalIgnoreCase)))
            {
                // PostgreSQL gets IF NOT EXISTS on create and IF EXISTS on drop; SQL Server gets
                // the plain forms.
                deploy.Add(pg ? $"CREATE SCHEMA IF NOT EXISTS {ctx.Quote(schema)};" : $"CREATE SCHEMA {ctx.Quote(schema)};");
                revert.Add(pg ? $"DROP SCHEMA IF EXISTS {ctx.Quote(schema)};" : $"DROP SCHEMA {ctx.Quote(schema)};");
            }
            return Ddl(deploy, revert);
        }

        public (string Deploy, string Revert) Types()
        {
            // SQLite and MySQL have neither domains nor the collation, so they get no types
            // change.
            if (lite || my) return (string.Empty, string.Empty);
            var deploy = new List<string>();
            var revert = new List<string>();
            if (NeedsCaseInsensitiveCollation)
            {
                // An ICU collation for the root locale at strength level 2 ignores case but not
                // accents. Being nondeterministic, it lets equality and unique keys ignore case
                // too.
                deploy.Add("CREATE COLLATION IF NOT EXISTS public.trek_ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);");
                revert.Add("DROP COLLATION IF EXISTS public.trek_ci;");
            }
            foreach (var domain in ctx.Schema.Domains)
            {
                var qualified = ctx.Qualified(domain.Name);
                var mapping = Map(domain.BaseType, domain.Name.ToString());
                // PostgreSQL domains carry their default and NOT NULL. Domain checks are not
                // written on the domain: Table adds them to each column that uses it.
                if (pg)
                {
                    var sb = new System.Text.StringBuilder($"CREATE DOMAIN {qualified} AS {mapping.Type}");
                    if (mapping.IsText && ctx.CaseInsensitiveCollation) sb.Append(" COLLATE public.trek_ci");
                    // The default is translated as an expression of the domain's mapped type.
                    if (domain.Default is { } dDefault) sb.Append(" DEFAULT ").Append(translator.Expression(dDefault, new ExpressionSite(domain.Name.ToString(), mapping.Type)));
                    if (!domain.Nullable) sb.Append(" NOT NULL");
                    deploy.Add(sb.Append(';').ToString());
                    revert.Add($"DROP DOMAIN {qualified};");
                }
                else
                {
                    // Any target that is neither PostgreSQL, SQLite nor MySQL reaches this branch.
                    // It gets an alias type, which holds only the base type and nullability.
                    deploy.Add($"CREATE TYPE {qualified} FROM {mapping.Type}{(domain.Nullable ? string.Empty : " NOT NULL")};");
                    revert.Add($"DROP TYPE {qualified};");
                    if (domain.Checks.Count > 0 || domain.Default != null)
                        ctx.Issue(domain.Name.ToString(), "domain checks and default are applied to each column that uses the type (SQL Server alias types have none)");
                }
            }
            return Ddl(deploy, revert);
        }

        public (string Deploy, string Revert) Sequences()
        {
            // SQLite and plain MySQL have no sequences, so each one is reported as an issue and no
            // DDL is written. MariaDB does have sequences and goes on below.
            if (lite || (my && !maria))
            {
                foreach (var sequence in ctx.Schema.Sequences)
                    ctx.Issue(sequence.Name.ToString(), (my ? "MySQL" : "SQLite") + " has no sequences: the sequence is not converted, and defaults that draw from it are dropped");
                return (string.Empty, string.Empty);
            }
            var deploy = new List<string>();
            var revert = new List<string>();
            foreach (var sequence in ctx.Schema.Sequences)
            {
                var name = ctx.Qualified(sequence.Name);
                if (maria)
                {
                    deploy.Add(MariaDbSequence(name, sequence));
                    revert.Add($"DROP SEQUENCE {name};");
                    continue;
                }
                // PostgreSQL sequences take only the three integer types; the other target also
                // accepts tinyint and decimal types. Anything else becomes bigint, so a source
                // type mapped to numeric(10,0) is written as bigint on PostgreSQL.
                var type = Map(sequence.Type, sequence.Name.ToString()).Type;
                if (pg && type is not ("smallint" or "integer" or "bigint"))
                    type = "bigint";
                else if (!pg && type is not ("tinyint" or "smallint" or "int" or "bigint") && !type.StartsWith("decimal", StringComparison.Ordinal))
                    type = "bigint";
                var sb = new System.Text.StringBuilder(
                    $"CREATE SEQUENCE {name} AS {type} START WITH {sequence.Start} INCREMENT BY {sequence.Increment}");
                // Bounds are formatted with the invariant culture, so the number is written the
                // same on any machine.
                if (sequence.Minimum is { } minimum) sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" MINVALUE {minimum}");
                if (sequence.Maximum is { } maximum) sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" MAXVALUE {maximum}");
                sb.Append(sequence.Cycle ? " CYCLE" : pg ? " NO CYCLE" : " NO CYCLE");
                deploy.Add(sb.Append(';').ToString());
                revert.Add($"DROP SEQUENCE {name};");
            }
            return Ddl(deploy, revert);
        }

        private string MariaDbSequence(string name, PortableSequence s)
        {
            // Start and bounds are clamped one step inside the long range. Example: a start of
            // long.MaxValue is written as long.MaxValue - 1. The sequence's type is not used here,
            // and the MariaDB spelling NOCYCLE is written.
            var sb = new System.Text.StringBuilder($"CREATE SEQUENCE {name} START WITH {Math.Clamp(s.Start, long.MinValue + 1, long.MaxValue - 1)} INCREMENT BY {s.Increment}");
            if (s.Minimum is { } min) sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" MINVALUE {Math.Max(min, long.MinValue + 1)}");
            if (s.Maximum is { } max) sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" MAXVALUE {Math.Min(max, long.MaxValue - 1)}");
            sb.Append(s.Cycle ? " CYCLE" : " NOCYCLE");
            return sb.Append(';').ToString();
        }

        private TypeMapping Map(string type, string owner)
        {
            // Every mapping is recorded for the report under the source type, and any note becomes
            // an issue on the owner. A later mapping of the same type overwrites the earlier
            // entry.
            var mapping = TypeMapper.Map(type, ctx);
            ctx.TypeMappings[type] = mapping.Type;
            if (mapping.Note != null) ctx.Issue(owner, mapping.Note);
            return mapping;
        }

        public (string Deploy, string Revert) Tables()
        {
            var deploy = new List<string>();
            var revert = new List<string>();
            foreach (var table in ctx.Schema.Tables)
            {
                // The column and table comment statements follow each CREATE TABLE. Revert only
                // drops the table, since the comments go with it.
                var (create, comments) = Table(table);
                deploy.Add(create);
                deploy.AddRange(comments);
                revert.Add($"DROP TABLE {ctx.Qualified(table.Name)};");
            }
            return Ddl(deploy, revert);
        }

        private (string Create, List<string> Comments) Table(PortableTable table)
        {
            var owner = table.Name.ToString();
            var targetSchema = ctx.TargetName(table.Name).Schema;
            var name = ctx.Qualified(table.Name);
            var columns = new List<string>();
            var constraints = new List<string>();
            var comments = new List<string>();
            var inlineKey = false;
            var tableOptions = new List<string>();
            // Columns in a key, an index or a foreign key: MySQL cannot index unbounded TEXT or BLOB
            // columns, so such columns are narrowed to a bounded type below.
            var keyMember = new HashSet<string>(
                (table.PrimaryKey?.Columns ?? []).Concat(table.Uniques.SelectMany(u => u.Columns))
                    .Concat(table.ForeignKeys.SelectMany(f => f.Columns))
                    .Concat(table.Indexes.SelectMany(i => i.Columns.Where(c => !c.IsExpression).Select(c => c.Text)))
                    .Concat(ctx.Schema.Tables.SelectMany(other => other.ForeignKeys
                        .Where(f => f.Referenced.Key == table.Name.Key).SelectMany(f => f.ReferencedColumns))),
                StringComparer.OrdinalIgnoreCase);
            // Columns keep their source order. Constraints are collected separately and written
            // after all columns.
            foreach (var column in table.Columns)
            {
                var col = ctx.Ident(column.Name);
                var mapping = Map(column.Type, owner);
                // On MySQL a column in a key, an index or a foreign key, on either side of the
                // key, cannot stay unbounded text or binary. Example: LONGTEXT becomes
                // VARCHAR(255) and MEDIUMBLOB becomes VARBINARY(255), with an issue asking to
                // check the longest value.
                if (my && keyMember.Contains(column.Name) && Regex.IsMatch(mapping.Type, "^(?:tiny|medium|long)?(?:text|blob)$", RegexOptions.IgnoreCase))
                {
                    var narrowed = mapping.Type.EndsWith("TEXT", StringComparison.OrdinalIgnoreCase)
                        ? "VARCHAR(255)" : "VARBINARY(255)";
                    ctx.Issue(owner, $"column {column.Name} ({column.Type}) is in a key or index, which {TargetDisplay} cannot build on unbounded text: it became {narrowed}; check the longest value");
                    mapping = mapping with { Type = narrowed };
                }
                var declaration = new System.Text.StringBuilder(col);
                // A column whose type is a domain takes the domain's checks and default.
                var domain = DomainOf(column.Type);
                // Each computed branch ends with continue, so a computed column gets no collation,
                // identity, default, nullability, comment or checks.
                if (column.Computed != null)
                {
                    var expression = translator.Expression(column.Computed, new ExpressionSite(owner, mapping.Type));
                    if (lite)
                    {
                        // On SQLite, when the mapped type is NUMERIC with a scale, the expression
                        // is rounded to that scale. Example: NUMERIC(10,2) gives round(expr, 2).
                        var scale = System.Text.RegularExpressions.Regex.Match(mapping.Type, @"^NUMERIC\(\d+,(?<s>\d+)\)$");
                        if (scale is { Success: true }) expression = $"round({expression}, {scale.Groups["s"].Value})";
                        declaration.Append($" {mapping.Type} GENERATED ALWAYS AS ({expression}) {(column.ComputedStored ? "STORED" : "VIRTUAL")}");
                        ctx.Issue(owner, $"computed column {column.Name} is a generated column, which needs SQLite 3.31, newer than sqlite.minVersion (3.26): raise sqlite.minVersion if every program that opens the database has 3.31, or compute it in a view or trigger instead");
                    }
                    else if (my) declaration.Append($" {mapping.Type} GENERATED ALWAYS AS ({expression}) {(column.ComputedStored ? "STORED" : "VIRTUAL")}");
                    else if (pg)
                    {
                        // PostgreSQL always stores the column; a source column that was virtual is
                        // reported.
                        declaration.Append($" {mapping.Type} GENERATED ALWAYS AS ({expression}) STORED");
                        if (!column.ComputedStored) ctx.Issue(owner, $"computed column {column.Name} is stored (PostgreSQL before 18 has no virtual generated columns)");
                    }
                    else declaration.Append($" AS (CAST({expression} AS {mapping.Type})){(column.ComputedStored ? " PERSISTED" : string.Empty)}");
                    columns.Add(declaration.ToString());
                    continue;
                }
                // Only the first matching collation branch below applies.
                declaration.Append(' ').Append(mapping.Type);
                // On PostgreSQL a text column gets trek_ci when it is NOCASE, or when the source
                // is case-insensitive and the column's collation does not contain _CS, as
                // Latin1_General_CS_AS does. Columns typed by a domain are skipped here.
                if (pg && mapping.IsText && domain is null && (IsNoCase(column.Collation) ||
                    (ctx.CaseInsensitiveCollation && !(column.Collation?.Contains("_CS", StringComparison.OrdinalIgnoreCase) ?? false)))) declaration.Append(" COLLATE public.trek_ci");
                // SQLite's NOCASE stands for a case-insensitive source collation; case-sensitive (_CS)
                // collations keep SQLite's default BINARY.
                else if (lite && mapping.IsText && ((column.Collation?.Equals("NOCASE", StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (ctx.CaseInsensitiveCollation && !(column.Collation?.Contains("_CS", StringComparison.OrdinalIgnoreCase) ?? false))))
                    declaration.Append(" COLLATE NOCASE");
                else if (my && mapping.IsText && IsNoCase(column.Collation)) declaration.Append(" COLLATE ").Append(ctx.MySqlCollation(true));
                else if (my && mapping.IsText && ctx.Source == Dialect.MySql
                    && MySqlFamilyCollation(column.Collation) is { } mySqlCollation)
                    declaration.Append(" COLLATE ").Append(mySqlCollation); // unchanged but spelt against the new server
                else if (!((column.Collation?.Equals("NOCASE", StringComparison.OrdinalIgnoreCase) ?? false) && mapping.IsText && ss) && column.Collation != null)
                    ctx.Issue(owner, $"collation {column.Collation} of column {column.Name} is not converted");
                // SQLite identity is handled inline because only an INTEGER column that is the
                // table's sole primary key can number itself.
                if (column.Identity != null && lite)
                {
                    // The mapped type must be exactly INTEGER and the column must be the whole
                    // primary key. inlineKey then stops a second table-level primary key from
                    // being written below.
                    if (table.PrimaryKey is { Columns.Count: 1 } pk && pk.Columns[0] == column.Name && mapping.Type == "INTEGER")
                    {
                        // PRIMARY KEY AUTOINCREMENT, not INTEGER PRIMARY KEY: only the AUTOINCREMENT form never
                        // reuses a deleted row's number, which is the identity contract a converted IDENTITY
                        // column must keep.
                        declaration.Append(" PRIMARY KEY AUTOINCREMENT");
                        inlineKey = true;
                    }
                    else ctx.Issue(owner, $"identity column {column.Name} is not the table's single integer primary key, so SQLite cannot number it: values must be supplied");
                }
                else if (column.Identity is { } identity && my)
                {
                    // MySQL's AUTO_INCREMENT column must be indexed: unless it leads the primary key, it gets
                    // a KEY of its own. A seed other than 1 becomes the table's AUTO_INCREMENT start value.
                    declaration.Append(" AUTO_INCREMENT");
                    // The check ignores case and looks only at the primary key's first column.
                    // Otherwise a KEY named like orders_id_seq is added through Unique.
                    if (!(table.PrimaryKey?.Columns is { Count: >= 1 } keyColumns && string.Equals(keyColumns[0], column.Name, StringComparison.OrdinalIgnoreCase)))
                        constraints.Add($"KEY {ctx.Quote(Unique(targetSchema, Generated(table.Name.Name, column.Name + "_seq"), table.Name.Name))} ({col})");
                    // Example: a seed of 1000 adds the table option AUTO_INCREMENT=1000.
                    if (identity.Seed != 1) tableOptions.Add($"AUTO_INCREMENT={identity.Seed}");
                    if (identity.Increment != 1)
                        ctx.Issue(owner, $"identity column {column.Name} increments by {identity.Increment}; {TargetDisplay} increments by the server's auto_increment_increment (1 by default)");
                }
                else if (column.Identity is { } id)
                {
                    // PostgreSQL gets an identity clause with the source seed and increment; SQL
                    // Server gets IDENTITY(seed, increment).
                    declaration.Append(pg
                        ? $" GENERATED {(id.Always ? "BY DEFAULT" : "BY DEFAULT")} AS IDENTITY (START WITH {id.Seed} INCREMENT BY {id.Increment})"
                        : $" IDENTITY({id.Seed}, {id.Increment})");
                }
                // A column's own default wins; otherwise a DEFAULT declared on its DOMAIN applies.
                var defaultValue = column.Default ?? domain?.Default;
                // A default of NULL from a MariaDB source gets no DEFAULT clause.
                if (ctx.SourceMariaDb && defaultValue?.Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase) == true)
                    defaultValue = null;
                // Outer parentheses are stripped before translation, so ((0)) is translated as 0.
                // The clause then depends on the target: a MySQL rule, parentheses on SQLite, a
                // bare value on PostgreSQL, and a named DF_table_column constraint on SQL Server.
                if (defaultValue is not null)
                {
                    var value = translator.Expression(StripParens(defaultValue), new ExpressionSite(owner, mapping.Type));
                    declaration.Append(my ? MySqlDefault(value, mapping.Type)
                        : lite ? " DEFAULT (" + value + ")" : pg ? " DEFAULT " + value : $" CONSTRAINT {ctx.Quote(Unique(targetSchema, "DF_" + table.Name.Name + "_" + column.Name, table.Name.Name))} DEFAULT ({value})");
                }
                // Only SQL Server gets an explicit NULL; other targets leave nullable columns
                // unmarked.
                declaration.Append(column.Nullable ? (ss ? " NULL" : string.Empty) : " NOT NULL");
                // MySQL keeps a column's comment in the column definition.
                if (my && column.Comment is { Length: > 0 } cComment)
                    declaration.Append(" COMMENT ").Append(ctx.Literal(cComment));
                // The column is added before its checks, which go to the constraints list.
                columns.Add(declaration.ToString());
                // The mapping's check is a format string whose {0} is the quoted column. For
                // example "{0} >= 0" on column qty becomes a CHECK on qty >= 0. It is named
                // CK_table_column on SQL Server and table_column_check elsewhere.
                if (mapping.Check != null)
                    constraints.Add($"CONSTRAINT {ctx.Quote(Unique(targetSchema, ss
                        ? "CK_" + table.Name.Name + "_" + column.Name : Generated(table.Name.Name, column.Name + "_check"), table.Name.Name))} CHECK ({string.Format(System.Globalization.CultureInfo.InvariantCulture, mapping.Check, col)})");
                // Domain checks refer to VALUE. VALUE is replaced with the column name, quoted as
                // the source dialect would quote it, because Predicate translates source-dialect
                // text. Example: "VALUE > 0" from PostgreSQL on column qty becomes "qty" in double
                // quotes, then > 0.
                foreach (var check in (domain?.Checks ?? []))
                {
                    var alias = Regex.Replace(check.Expression, @"\bVALUE\b", ctx.Source == Dialect.PostgreSql ? "\"" + column.Name + "\"" : "[" + column.Name + "]", RegexOptions.IgnoreCase);
                    constraints.Add($"CONSTRAINT {ctx.Quote(Unique(targetSchema, $"CK_{table.Name.Name}_{column.Name}_{check.Name ?? "domain"}", table.Name.Name))} CHECK ({translator.Predicate(alias, new ExpressionSite(owner))})");
                }
                // SQLite keeps comments as SQL line comments above the CREATE; MySQL already put
                // them in the column definition. PostgreSQL uses COMMENT ON and SQL Server an
                // MS_Description extended property.
                if (column.Comment is { Length: > 0 } comment && lite)
                    comments.Add($"-- {ctx.Names.Name(column.Name)}: " + column.Comment.Replace('\n', ' '));
                else if (column.Comment is { Length: > 0 } comment2 && !my) comments.Add(pg
                    ? $"COMMENT ON COLUMN {name}.{col} IS {ctx.Literal(comment2)};"
                    : $"EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = {ctx.Literal(comment2)}, @level0type = N'SCHEMA', @level0name = {ctx.Literal(targetSchema)}, @level1type = N'TABLE', @level1name = {ctx.Literal(ctx.Names.Name(table.Name.Name))}, @level2type = N'COLUMN', @level2name = {ctx.Literal(ctx.Names.Name(column.Name))};");
            }
            // The primary key goes at position 0 so it leads the constraints. An unnamed key
            // becomes PK_table on SQL Server or table_pkey elsewhere.
            if (table.PrimaryKey is { } primary && !inlineKey)
            {
                // An unnamed primary key gets a name derived from the table.
                var keyName = Unique(targetSchema, primary.Name ?? (ss ? "PK_" + table.Name.Name : Generated(table.Name.Name, "pkey")), table.Name.Name);
                constraints.Insert(0, $"CONSTRAINT {ctx.Quote(keyName)} PRIMARY KEY ({Columns(primary.Columns)})");
            }
            // An unnamed unique key is named from its columns, for example UQ_orders_a_b or
            // orders_a_b_key. It counts as nullable when any of its columns allows NULL.
            foreach (var unique in table.Uniques)
            {
                var unnamed = ss ? "UQ_" + table.Name.Name + "_" + string.Join('_', unique.Columns) : Generated(table.Name.Name, string.Join('_', unique.Columns) + "_key");
                var keyName = Unique(targetSchema, unique.Name ?? unnamed, table.Name.Name);
                var nullable = unique.Columns.Any(col => table.Columns.FirstOrDefault(c => c.Name == col)?.Nullable == true);
                // SQL Server's unique constraint allows only one NULL, so a unique key over nullable columns
                // becomes a filtered unique index there, created with the other indexes.
                if (ss && nullable)
                {
                    // The index covers only rows where every key column is non-null. It is queued
                    // in extraIndexes and emitted by Indexes(), so it is created with the other
                    // indexes.
                    extraIndexes.Add((name, $"CREATE UNIQUE NONCLUSTERED INDEX {ctx.Quote(keyName)} ON {name} ({Columns(unique.Columns)}) WHERE {string.Join(" AND ", unique.Columns.Select(col => ctx.Ident(col) + " IS NOT NULL"))};", $"DROP INDEX {ctx.Quote(keyName)} ON {name};"));
                    ctx.Issue(owner, $"unique constraint {unique.Name} on nullable columns became a filtered unique index (SQL Server would allow only one NULL)");
                }
                else
                {
                    constraints.Add($"CONSTRAINT {ctx.Quote(keyName)} UNIQUE ({Columns(unique.Columns)})");
                    // The difference in NULL handling is reported only when the source was SQL
                    // Server.
                    if (!ss && nullable && ctx.Source == Dialect.SqlServer)
                        ctx.Issue(owner, pg
                            ? $"unique constraint {unique.Name} on nullable columns now allows several NULLs (PostgreSQL's rule); add NULLS NOT DISTINCT (PostgreSQL 15+) to keep SQL Server's"
                            : $"unique constraint {unique.Name} on nullable columns now allows several NULLs (SQLite's rule)");
                }
            }
            // Several unnamed checks on SQL Server all start as CK_table, and Unique tells them
            // apart by prefix and counter.
            foreach (var check in table.Checks)
            {
                var unnamed = ss ? "CK_" + table.Name.Name : Generated(table.Name.Name, "check");
                var keyName = Unique(targetSchema, check.Name ?? unnamed, table.Name.Name);
                constraints.Add($"CONSTRAINT {ctx.Quote(keyName)} CHECK ({translator.Predicate(StripParens(check.Expression), new ExpressionSite(owner))})");
            }
            // SQLite foreign keys are declared inside CREATE TABLE, since ForeignKeys() writes
            // nothing for SQLite. Tables may then reference tables created later in the same
            // change.
            if (lite)
                foreach (var foreignKey in table.ForeignKeys)
                {
                    var keyName = ctx.Quote(Unique(targetSchema, foreignKey.Name ?? Generated(table.Name.Name, string.Join('_', foreignKey.Columns) + "_fkey"), table.Name.Name));
                    constraints.Add($"CONSTRAINT {keyName} FOREIGN KEY ({Columns(foreignKey.Columns)}) REFERENCES {ctx.Qualified(foreignKey.Referenced)} ({Columns(foreignKey.ReferencedColumns)}){Action("DELETE", foreignKey.OnDelete)}{Action("UPDATE", foreignKey.OnUpdate)}");
                }
            // A SQLite table comment goes before the column comments, MySQL gets a COMMENT= table
            // option, and the other targets get a statement placed first in the comments list.
            if (table.Comment is { Length: > 0 } tableComment && lite)
                comments.Insert(0, "-- " + ctx.Names.Name(table.Name.Name) + ": " + table.Comment.Replace('\n', ' '));
            else if (table.Comment is { Length: > 0 } tableComment2 && my)
                tableOptions.Add("COMMENT=" + ctx.Literal(tableComment2));
            else if (table.Comment is { Length: > 0 } tableComment3) comments.Insert(0, pg
                    ? $"COMMENT ON TABLE {name} IS {ctx.Literal(tableComment3)};"
                    : $"EXEC sys.sp_addextendedproperty @name = N'MS_Description', @value = {ctx.Literal(tableComment3)}, @level0type = N'SCHEMA', @level0name = {ctx.Literal(targetSchema)}, @level1type = N'TABLE', @level1name = {ctx.Literal(ctx.Names.Name(table.Name.Name))};");
            // Columns come before constraints, each line indented four spaces and separated by a
            // comma and newline.
            var body = string.Join(",\n", columns.Concat(constraints).Select(l => "    " + l));
            // On SQLite the comment lines are prefixed to the CREATE text, so the returned
            // comments list is empty.
            if (lite) return (string.Concat((from c in comments select c + "\n")) + $"CREATE TABLE {name} (\n{body}\n);", []);
            if (my)
            {
                // Every table is InnoDB with utf8mb4.
                var myCollation = ctx.MySqlCollation(ctx.CaseInsensitiveCollation);
                // The engine, charset and collation options come first. Any AUTO_INCREMENT or
                // COMMENT options added earlier follow them.
                tableOptions.InsertRange(0, ["ENGINE=InnoDB", "DEFAULT CHARSET=utf8mb4", "COLLATE=" + myCollation]);
                return ($"CREATE TABLE {name} (\n{body}\n) {string.Join(' ', tableOptions)};", comments);
            }
            return ($"CREATE TABLE {name} (\n{body}\n);", comments);
        }

        /// <summary>A MySQL default is written as an expression in parentheses; the current time on a
        /// DATETIME or TIMESTAMP column is written as bare CURRENT_TIMESTAMP with the column's precision.</summary>
        private static string MySqlDefault(string value, string type)
        {
            // The precision is a single digit. Example: type DATETIME(3) with value now() gives "
            // DEFAULT CURRENT_TIMESTAMP(3)"; a value of 0 gives " DEFAULT (0)".
            var datetime = System.Text.RegularExpressions.Regex.Match(type, @"^(?:DATETIME|TIMESTAMP)(?:\((?<p>\d)\))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (datetime.Success && System.Text.RegularExpressions.Regex.IsMatch(value.Trim(), @"^(?:CURRENT_TIMESTAMP|NOW|LOCALTIMESTAMP)\s*(?:\(\s*\d?\s*\))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                var precision = datetime.Groups["p"].Success ? "(" + datetime.Groups["p"].Value + ")" : string.Empty;
                return " DEFAULT CURRENT_TIMESTAMP" + precision;
            }
            return " DEFAULT (" + value + ")";
        }

        /// <summary>A MySQL utf8mb4 collation spelt for the target server: binary, case-sensitive or
        /// case-insensitive; null for any other collation.</summary>
        private string? MySqlFamilyCollation(string? collation) => collation switch
        {
            _ when collation is null || !collation.StartsWith("utf8mb4_", StringComparison.OrdinalIgnoreCase) => null,
            _ when collation.EndsWith("_bin", StringComparison.OrdinalIgnoreCase) => "utf8mb4_bin",
            _ when collation.EndsWith("_cs", StringComparison.OrdinalIgnoreCase) => ctx.MySqlCollation(false),
            _ when collation.EndsWith("_ci", StringComparison.OrdinalIgnoreCase) => ctx.MySqlCollation(true),
            _ => null,
        };

        /// <summary>The domain a column's declared type refers to, or null.</summary>
        private PortableDomain? DomainOf(string type)
        {
            // Only two-part names are recognised, each part optionally in double quotes or
            // brackets. Example: [dbo].[Phone] gives schema dbo and name Phone; an unqualified
            // Phone gives null.
            var reference = Regex.Match(type, @"^(?:""?\[?(?<s>[^"".\[\]]+)\]?""?)\.(?:""?\[?(?<n>[^"".\[\]]+)\]?""?)$");
            return reference.Success ? ctx.Domain(reference.Groups["s"].Value, reference.Groups["n"].Value) : null;
        }

        /// <summary>Removes redundant parentheses around a default or check expression.</summary>
        private static string StripParens(string expression)
        {
            // Parentheses are peeled while they wrap the whole text. Example: "((1))" becomes "1".
            // "(a) + (b)" stays as it is, because its inside "a) + (b" closes before it opens.
            var v = expression.Trim();
            while (v.Length >= 2 && v[0] == '(' && v[^1] == ')' && Balanced(v[1..^1])) v = v[1..^1].Trim();
            return v;
        }

        private static bool Balanced(string text)
        {
            // Single quotes toggle a literal, so parentheses inside strings are ignored; a doubled
            // quote toggles twice and leaves the state unchanged. Returns false as soon as the
            // depth goes below zero.
            var depth = 0;
            var inQuote = false;
            foreach (var c in text)
            {
                if (c == '\'') inQuote = !inQuote;
                else if (!inQuote && c == '(') depth++;
                else if (!inQuote && c == ')' && --depth < 0) return false;
            }
            return depth == 0;
        }

        /// <summary>
        /// Quotes each column with the target's identifier rules and joins them with commas.
        /// </summary>
        private string Columns(IEnumerable<string> columns) => string.Join(", ", columns.Select(ctx.Ident));

        public (string Deploy, string Revert) ForeignKeys()
        {
            // SQLite has no ALTER TABLE ADD CONSTRAINT: its foreign keys are declared in each table's
            // CREATE TABLE.
            if (lite) return (string.Empty, string.Empty);
            var deploy = new List<string>();
            var revert = new List<string>();
            // Set once any key has a delete or update action other than NO ACTION or RESTRICT. It
            // is reported only for SQL Server.
            var actionCycleRisk = false;
            foreach (var table in ctx.Schema.Tables)
            {
                var tableSchema = ctx.TargetName(table.Name).Schema;
                var name = ctx.Qualified(table.Name);
                foreach (var f in table.ForeignKeys)
                {
                    // Unnamed keys are named table_columns_fkey on PostgreSQL and MySQL and
                    // FK_table_referenced elsewhere. Two keys from one table to the same table get
                    // distinct names through Unique.
                    var fkName = ctx.Quote(Unique(tableSchema, f.Name ?? (pg || my ? Generated(table.Name.Name, string.Join('_', f.Columns) + "_fkey") : "FK_" + table.Name.Name + "_" + f.Referenced.Name), table.Name.Name));
                    if (my && (f.OnDelete == "SET DEFAULT" || f.OnUpdate == "SET DEFAULT"))
                        ctx.Issue(table.Name.ToString(), $"foreign key {f.Name}: InnoDB does not support SET DEFAULT; it became NO ACTION");
                    var add = new System.Text.StringBuilder($"ALTER TABLE {name} ADD CONSTRAINT {fkName} FOREIGN KEY ({Columns(f.Columns)}) REFERENCES {ctx.Qualified(f.Referenced)} ({Columns(f.ReferencedColumns)})");
                    add.Append(Action("DELETE", f.OnDelete)).Append(Action("UPDATE", f.OnUpdate));
                    actionCycleRisk |= f.OnDelete is not ("NO ACTION" or "RESTRICT") || f.OnUpdate is not ("NO ACTION" or "RESTRICT");
                    // On PostgreSQL the key is deferrable, still checked immediately unless a transaction defers it.
                    if (pg) add.Append(" DEFERRABLE INITIALLY IMMEDIATE");
                    deploy.Add(add.Append(';').ToString());
                    // MySQL drops a foreign key with DROP FOREIGN KEY; the others use DROP
                    // CONSTRAINT.
                    revert.Add(my ? $"ALTER TABLE {name} DROP FOREIGN KEY {fkName};" : $"ALTER TABLE {name} DROP CONSTRAINT {fkName};");
                }
            }
            // SQL Server refuses cascading actions that could reach a table along more than one path.
            if (ss && actionCycleRisk)
                ctx.Issue("foreign keys", "SQL Server rejects ON DELETE/UPDATE actions that could reach a table along two paths or a cycle; if 'trek deploy' reports that, change one of them to NO ACTION and handle it in a trigger");
            return Ddl(deploy, revert);
        }

        /// <remarks>NO ACTION is the default and is left out; so are RESTRICT on SQL Server and SET DEFAULT
        /// on MySQL.</remarks>
        private string Action(string verb, string action) => action switch
        {
            "NO ACTION" => string.Empty,
            "SET DEFAULT" when my => string.Empty, // InnoDB does not support it; the choice is reported per table
            "RESTRICT" when !ss => " ON " + verb + " RESTRICT",
            "RESTRICT" => string.Empty, // SQL Server names only the other three
            _ => " ON " + verb + " " + action,
        };

        public (string Deploy, string Revert) Indexes()
        {
            var deploy = new List<string>();
            var revert = new List<string>();
            // Filtered unique indexes queued by Table come first. They exist only if Tables() ran
            // earlier on this writer.
            foreach (var index in extraIndexes) { deploy.Add(index.Deploy); revert.Add(index.Revert); }
            foreach (var table in ctx.Schema.Tables)
            {
                var owner = table.Name.ToString();
                var tableSchema = ctx.TargetName(table.Name).Schema;
                var name = ctx.Qualified(table.Name);
                foreach (var index in table.Indexes)
                {
                    // These index methods are reported and skipped entirely; no name is reserved
                    // for them.
                    if (index.Method is "columnstore" or "gin" or "gist" or "spgist")
                    {
                        ctx.Issue(owner, $"{index.Method} index {index.Name} is not converted");
                        continue;
                    }
                    // SQL Server indexes only columns: an expression needs a computed column.
                    if (ss && index.Columns.Any(c => c.IsExpression))
                    {
                        ctx.Issue(owner, $"expression index {index.Name} is not converted: add a computed column and index it");
                        continue;
                    }
                    // MySQL keeps FULLTEXT and SPATIAL indexes; other targets get a B-tree index.
                    var myKeyword = my && index.Method is "FULLTEXT" or "SPATIAL" ? index.Method + " " : string.Empty;
                    // FULLTEXT and SPATIAL on a non-MySQL target are reported as B-tree. Any other
                    // method except btree or none is reported the same way.
                    if (index.Method is "FULLTEXT" or "SPATIAL" && !my)
                    {
                        ctx.Issue(owner, $"MySQL {index.Method} index {index.Name} became a B-tree index; use the target's full-text or spatial features instead");
                    }
                    else if (index.Method is not ("btree" or null) && myKeyword.Length == 0)
                        ctx.Issue(owner, $"{index.Method} index {index.Name} became a B-tree index");
                    // A filtered unique index on MySQL is skipped as a whole; a non-unique
                    // filtered index is kept without its filter below.
                    if (my && index.Filter != null && index.Unique)
                        ctx.Issue(owner, $"filtered unique index {index.Name} is not converted: {TargetDisplay} has no filtered indexes; enforce the rule with a generated column or a trigger");
                    else
                    {
                        // Every index name goes through Unique, even when the source name already
                        // fits.
                        var indexName = Unique(tableSchema, index.Name, table.Name.Name);
                        var quotedIndex = ctx.Quote(indexName);
                        // Counts the helper columns of this index, so the second one gets the name
                        // suffix _expr2.
                        var expressionColumns = 0;
                        string AddExpressionColumn(PortableIndexColumn c)
                        {
                            // A plain column is only quoted; expressions are translated.
                            if (!c.IsExpression) return ctx.Ident(c.Text);
                            var text = translator.Expression(c.Text, new ExpressionSite(owner));
                            // The ALTER that adds the helper column is added to deploy while the
                            // column list is built, before the CREATE INDEX, so the column exists
                            // first. Its DROP COLUMN goes into revert before the DROP INDEX, and
                            // Ddl reverses revert, so the index is dropped first.
                            if (maria)
                            {
                                // MariaDB has no expression indexes: the expression becomes a VIRTUAL
                                // generated column, which is indexed.
                                var helperColumn = ExpressionColumn(table, indexName, ++expressionColumns);
                                var helperType = ExpressionColumnType(table, c.Text);
                                deploy.Add($"ALTER TABLE {name} ADD COLUMN {ctx.Quote(helperColumn)} {helperType} GENERATED ALWAYS AS ({text}) VIRTUAL;");
                                revert.Add($"ALTER TABLE {name} DROP COLUMN {ctx.Quote(helperColumn)};");
                                ctx.Issue(owner, $"index {index.Name}: MariaDB has no expression indexes, so the expression became the virtual generated column {helperColumn} ({helperType}), which is indexed; check the type, and have queries filter on the column so they use the index");
                                return ctx.Quote(helperColumn);
                            }
                            // On MySQL, an expression that names a text column as a whole word is
                            // cast to CHAR(255).
                            if (my && table.Columns.Any(col => ctx.KindOf(col.Type) == ConversionContext.ColumnKind.Text &&
                                    Regex.IsMatch(c.Text, @"(?<![\w$])" + Regex.Escape(col.Name) + @"(?![\w$])", RegexOptions.IgnoreCase)))
                            {
                                // MySQL cannot index TEXT: the expression is cast to CHAR(255).
                                ctx.Issue(owner, $"index {index.Name}: the expression is cast to CHAR(255) because MySQL cannot index TEXT; MySQL uses the index only for queries that write the same CAST");
                                return $"(CAST({text} AS CHAR(255)))";
                            }
                            return $"({text})";
                        }
                        // DESC is appended after the column or expression.
                        string AddColumn(PortableIndexColumn c) => AddExpressionColumn(c) + (c.Descending ? " DESC" : string.Empty);
                        var columns = string.Join(", ", index.Columns.Select(AddColumn));
                        var sb = new System.Text.StringBuilder(
                            $"CREATE {(index.Unique ? "UNIQUE " : string.Empty)}{myKeyword}{(ss ? "NONCLUSTERED " : string.Empty)}INDEX {quotedIndex} ON {name} ({columns})");
                        // SQLite and MySQL drop INCLUDE columns and report them; other targets
                        // keep them.
                        if (index.Included.Count > 0)
                        {
                            if (lite || my) ctx.Issue(owner, $"index {index.Name}: {(my ? TargetDisplay : "SQLite")} has no INCLUDE columns; they were left out");
                            else sb.Append($" INCLUDE ({Columns(index.Included)})");
                        }
                        // A filter is dropped on MySQL with an issue; elsewhere it is translated
                        // as a predicate with its outer parentheses stripped.
                        if (index.Filter != null && my) ctx.Issue(owner, $"index {index.Name}: {TargetDisplay} has no filtered indexes; it indexes every row");
                        else if (index.Filter != null) sb.Append(" WHERE ").Append(translator.Predicate(StripParens(index.Filter), new ExpressionSite(owner)));
                        deploy.Add(sb.Append(';').ToString());
                        // A PostgreSQL index lives in its table's schema, so the drop is
                        // schema-qualified; SQLite drops by name alone, and the others name the
                        // table.
                        revert.Add(lite ? $"DROP INDEX {quotedIndex};" : pg ? $"DROP INDEX {ctx.Quote(tableSchema)}.{quotedIndex};" : $"DROP INDEX {quotedIndex} ON {name};");
                    }
                }
            }
            return Ddl(deploy, revert);
        }

        /// <summary>The name of the n-th generated column that backs an expression index, kept within 64
        /// characters and clear of the table's own columns.</summary>
        private string ExpressionColumn(PortableTable table, string index, int n)
        {
            // The base name is index_expr, then index_expr2 and so on. Over 64 characters, it is
            // cut to 55 and given an underscore and 8 hex digits of its hash, exactly 64.
            var name = index + "_expr" + (n > 1 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
            if (name.Length > 64)
            {
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name))).Substring(0, 8).ToLowerInvariant();
                name = name[..55] + "_" + hash;
            }
            // Compared against the table's styled column names, ignoring case. On a clash the name
            // is cut to 60 characters and given _2, _3 and so on until it is free.
            var existing = table.Columns.Select(c => ctx.Names.Name(c.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var candidate = name;
            for (var i = 2; existing.Contains(candidate); i++) candidate = name[..Math.Min(name.Length, 60)] + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return candidate;
        }

        /// <summary>The type of a generated column that backs an expression index: text for a textual
        /// expression, DATE for a date-valued one, the type of the single referenced column otherwise, and
        /// VARCHAR(255) when nothing else fits.</summary>
        private string ExpressionColumnType(PortableTable table, string expression)
        {
            // Columns count as referenced when their name appears as a whole word in the
            // expression, ignoring case.
            var referenced = table.Columns.Where(col =>
                Regex.IsMatch(expression, @"(?<![\w$])" + Regex.Escape(col.Name) + @"(?![\w$])", RegexOptions.IgnoreCase)).ToList();
            // A reference to a text column or a textual function or operator gives VARCHAR(255)
            // before the date test. For example lower(email) gives VARCHAR(255), and
            // created_at::date gives DATE only when created_at is not text.
            if (referenced.Any(col => ctx.KindOf(col.Type) == ConversionContext.ColumnKind.Text) ||
                Regex.IsMatch(expression, @"\b(?:lower|upper|lcase|ucase|concat|concat_ws|substr|substring|trim|btrim|ltrim|rtrim|left|right|replace|json_unquote|json_value)\s*\(|\|\||->>|#>>|::\s*(?:text|character varying|varchar)\b", RegexOptions.IgnoreCase))
                return "VARCHAR(255)";
            // A date-valued expression stays a date.
            if (Regex.IsMatch(expression, @"::\s*date\b|\bdate\s*\(|\bas\s+date\s*\)", RegexOptions.IgnoreCase)) return "DATE";
            // With exactly one referenced column, its mapped type is used. TypeMapper is called
            // directly here, so these mappings are neither recorded for the report nor reported as
            // issues.
            if (referenced is [var one])
            {
                var type = TypeMapper.Map(one.Type, ctx).Type;
                // Unbounded types cannot be indexed: they become bounded ones.
                return type switch { "LONGTEXT" or "JSON" => "VARCHAR(255)", "LONGBLOB" => "VARBINARY(255)", _ => type };
            }
            // Several referenced non-text columns, or none, fall back to VARCHAR(255).
            return "VARCHAR(255)";
        }
    }
}
