using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.Sqlite.Scripting;

/// <summary>Generates an upgrade script to bring one SQLite database to the schema of another.</summary>
/// <remarks>
/// <c>ALTER TABLE</c> only renames, adds and (from 3.35) drops simple columns, so any other table change
/// rebuilds the table: its rows are copied aside, it is dropped and created anew, and the rows are copied
/// back. Indexes, views and triggers on or naming a rebuilt table are dropped before and created again after. SQLite runs DDL in the deploy's transaction, so a failed script leaves
/// nothing applied.
/// </remarks>
public sealed class SqliteScripter : ISchemaScripter
{
    private readonly SqliteOptions sqlite;

    public SqliteScripter(SqliteOptions options) => sqlite = options;

    public async Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken)
    {
        // Exclude patterns are globs matched against "main.name", ignoring case.
        var patterns = options.Exclude.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        var source = await SqliteModel.ReadAsync(from, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);
        var target = await SqliteModel.ReadAsync(to, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);

        var owned = OwnedObjects(options.RepeatableScripts);
        var up = new Generator(source, target, owned, sqlite).Run();
        // The revert script is the same generator with the models swapped; only the forward summary,
        // warnings and data-loss flag are returned.
        var down = new Generator(target, source, owned, sqlite).Run();
        return new SchemaScript(Render(up.Steps), Render(down.Steps), up.Summary, up.Warnings, up.DataLoss);
    }

    private static string Render(IReadOnlyList<string> steps) =>
        steps.Count == 0 ? string.Empty : string.Join("\n\n", steps) + "\n";

    /// <summary>
    /// The views and triggers the repeatable scripts create, as <see cref="SqliteModel.Key"/> keys; those
    /// scripts replace them, so the scripter leaves them alone.
    /// </summary>
    internal static HashSet<string> OwnedObjects(IEnumerable<string> scripts)
    {
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string script in scripts)
        {
            List<Token> tokens = SqliteLexer.Tokenize(script).Where(t => !t.IsTrivia).ToList();
            bool Is(int i, string word) => i < tokens.Count && SqliteLexer.IsWord(script, tokens[i], word);
            for (int i = 0; i < tokens.Count; i++)
            {
                // CREATE [TEMP|TEMPORARY] VIEW|TRIGGER [IF NOT EXISTS] [schema.]name
                if (!Is(i, "CREATE")) continue;
                int j = Is(i + 1, "TEMP") || Is(i + 1, "TEMPORARY") ? i + 2 : i + 1;
                string type = Is(j, "VIEW") ? "view" : Is(j, "TRIGGER") ? "trigger" : "";
                if (type.Length == 0) continue;
                j = Is(j + 1, "IF") ? j + 4 : j + 1;
                if (j + 2 < tokens.Count && script[tokens[j + 1].Start] == '.' && tokens[j + 1].Kind == TokenKind.Punctuation) j += 2;
                if (j < tokens.Count) owned.Add(SqliteModel.Key(type, SqliteLexer.Identifier(script, tokens[j])));
            }
        }

        return owned;
    }

    private sealed record Result(IReadOnlyList<string> Steps, IReadOnlyList<string> Summary, IReadOnlyList<string> Warnings, bool DataLoss);

    private sealed class Generator(SqliteModel old, SqliteModel now, HashSet<string> owned, SqliteOptions sqlite)
    {
        private readonly List<string> dropObjects = [];
        private readonly List<string> dropTables = [];
        private readonly List<string> alterTables = [];
        private readonly List<string> createTables = [];
        private readonly List<string> createObjects = [];
        private readonly List<string> summary = [];
        private readonly List<string> warnings = [];
        // Rebuilt tables: what is on them or names them goes when they are dropped.
        private readonly HashSet<string> rebuilt = new(StringComparer.OrdinalIgnoreCase);
        private bool dataLoss;

        public Result Run()
        {
            foreach (SqliteTable table in old.Tables.Values.Where(t => !now.Tables.ContainsKey(t.Name)).OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                dropTables.Add($"DROP TABLE {Q(table.Name)};");
                summary.Add($"- table {table.Name}");
                Loss($"table {table.Name} is dropped");
            }

            foreach (SqliteTable table in now.Tables.Values.OrderBy(t => t.Order))
            {
                if (!old.Tables.TryGetValue(table.Name, out SqliteTable? was))
                {
                    createTables.Add(table.Sql + ";");
                    summary.Add($"+ table {table.Name}");
                }
                else if (!was.SameShape(table) && !Alter(was, table))
                {
                    Rebuild(was, table);
                }
            }

            // Dropping a rebuilt table deletes its rows first when foreign keys are on; deferred, the rows
            // that point at it are checked at commit, once its rows are back.
            if (rebuilt.Count > 0)
                alterTables.Insert(0, "PRAGMA defer_foreign_keys = ON;");

            Objects();

            // Objects drop before the tables they are on; tables change and are created before the
            // indexes, views and triggers that read them.
            List<string> steps = [.. dropObjects, .. dropTables, .. alterTables, .. createTables, .. createObjects];
            return new(steps, summary, warnings, dataLoss);
        }

        private static string Q(string name) => SqliteLexer.Quote(name);

        private void Loss(string what)
        {
            dataLoss = true;
            warnings.Add($"Data loss: {what}.");
        }

        /// <summary>
        /// Scripts the change with ALTER TABLE when it is only renamed, dropped and appended columns; false
        /// when the table must be rebuilt instead.
        /// </summary>
        private bool Alter(SqliteTable was, SqliteTable table)
        {
            if (was.Virtual || table.Virtual || was.Options != table.Options || !was.Constraints.SequenceEqual(table.Constraints))
                return false;

            var oldNames = was.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newNames = table.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var dropped = was.Columns.Where(c => !newNames.Contains(c.Name)).ToList();
            var added = table.Columns.Where(c => !oldNames.Contains(c.Name)).ToList();

            var renamed = Renames(dropped, added);
            dropped.RemoveAll(c => renamed.ContainsKey(c.Name));
            added.RemoveAll(c => renamed.ContainsValue(c.Name));

            // ADD COLUMN appends: the columns kept must be the new table's first ones, in order and as written.
            var kept = was.Columns.Where(c => !dropped.Contains(c)).ToList();
            if (kept.Count + added.Count != table.Columns.Count)
                return false;
            for (int i = 0; i < kept.Count; i++)
            {
                string keptName = renamed.GetValueOrDefault(kept[i].Name, kept[i].Name);
                if (!keptName.Equals(table.Columns[i].Name, StringComparison.OrdinalIgnoreCase) || kept[i].Rest != table.Columns[i].Rest)
                    return false;
            }

            if (added.Any(c => !Addable(c)) || dropped.Any(c => !sqlite.Supports(SqliteOptions.DropColumn) || Says(c.Rest, "PRIMARY") || Says(c.Rest, "UNIQUE") || Says(c.Rest, "REFERENCES")))
                return false;

            string name = Q(table.Name);
            foreach (var (source, target) in renamed)
            {
                alterTables.Add($"ALTER TABLE {name} RENAME COLUMN {Q(source)} TO {Q(target)};");
                summary.Add($"~ column {table.Name}.{source} renamed to {target}");
            }

            foreach (SqliteColumn column in dropped)
            {
                alterTables.Add($"ALTER TABLE {name} DROP COLUMN {Q(column.Name)};");
                summary.Add($"- column {table.Name}.{column.Name}");
                Loss($"column {table.Name}.{column.Name} is dropped");
            }

            foreach (SqliteColumn column in added)
            {
                alterTables.Add($"ALTER TABLE {name} ADD COLUMN {column.Definition};");
                summary.Add($"+ column {table.Name}.{column.Name}");
            }

            return true;
        }

        /// <summary>
        /// A column that only changed its name keeps its data: exactly one dropped and one added column share
        /// the definition after the name. Old name to new name.
        /// </summary>
        private static Dictionary<string, string> Renames(List<SqliteColumn> dropped, List<SqliteColumn> added)
        {
            var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (SqliteColumn gone in dropped)
            {
                var candidates = added.Where(c => c.Rest == gone.Rest).ToList();
                if (candidates.Count == 1 && dropped.Count(c => c.Rest == gone.Rest) == 1)
                    renamed[gone.Name] = candidates[0].Name;
            }

            return renamed;
        }

        /// <summary>
        /// What ADD COLUMN accepts: no key or uniqueness, not stored, and NOT NULL only with a constant default.
        /// </summary>
        private static bool Addable(SqliteColumn column)
        {
            string rest = column.Rest;
            List<Token> tokens = SqliteLexer.Tokenize(rest).Where(t => !t.IsTrivia).ToList();
            int at = tokens.FindIndex(t => SqliteLexer.IsWord(rest, t, "DEFAULT"));
            bool constant = at >= 0 && at + 1 < tokens.Count && rest[tokens[at + 1].Start] != '('
                && !rest.Substring(tokens[at + 1].Start, tokens[at + 1].Length).StartsWith("CURRENT_", StringComparison.OrdinalIgnoreCase);
            return !Says(rest, "PRIMARY") && !Says(rest, "UNIQUE") && !Says(rest, "STORED") && (!Says(rest, "NOT") || constant);
        }

        private static bool Says(string text, string word) =>
            SqliteLexer.Tokenize(text).Any(t => SqliteLexer.IsWord(text, t, word));

        private void Rebuild(SqliteTable was, SqliteTable table)
        {
            string name = Q(table.Name);
            if (was.Virtual || table.Virtual)
            {
                // A virtual table's rows live in its module; made again, it starts empty.
                alterTables.Add($"DROP TABLE {name};");
                alterTables.Add(table.Sql + ";");
                summary.Add($"~ table {table.Name} recreated");
                Loss($"virtual table {table.Name} is recreated empty");
                return;
            }

            rebuilt.Add(table.Name);
            string copy = Q("trek_old_" + table.Name);
            var dropped = was.Columns.Where(o => !table.Columns.Any(c => c.Name.Equals(o.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            var added = table.Columns.Where(c => !was.Columns.Any(o => o.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            var renamed = Renames(dropped, added);
            // Each new column filled from the old column of its name, or of its old name; generated columns
            // compute their own values.
            var copied = was.Columns.Where(o => !o.Generated)
                .Select(o => (From: o.Name, To: table.Columns.FirstOrDefault(c => c.Name.Equals(renamed.GetValueOrDefault(o.Name, o.Name), StringComparison.OrdinalIgnoreCase))))
                .Where(p => p.To is { Generated: false })
                .ToList();
            // Refilling the table under its own name, rather than renaming a new copy into place, lets the
            // deferred foreign keys of the rows that point at it see their parents return.
            alterTables.Add($"CREATE TABLE {copy} AS SELECT * FROM {name};");
            alterTables.Add($"DROP TABLE {name};");
            alterTables.Add(table.Sql + ";");
            if (copied.Count > 0)
                alterTables.Add($"INSERT INTO {name} ({string.Join(", ", copied.Select(p => Q(p.To!.Name)))}) SELECT {string.Join(", ", copied.Select(p => Q(p.From)))} FROM {copy};");
            alterTables.Add($"DROP TABLE {copy};");
            summary.Add($"~ table {table.Name} rebuilt");

            foreach (var (source, target) in renamed)
                summary.Add($"~ column {table.Name}.{source} renamed to {target}");

            foreach (SqliteColumn gone in dropped.Where(c => !renamed.ContainsKey(c.Name)))
            {
                summary.Add($"- column {table.Name}.{gone.Name}");
                Loss($"column {table.Name}.{gone.Name} is dropped");
            }

            foreach (SqliteColumn column in added.Where(c => !renamed.ContainsValue(c.Name)))
            {
                summary.Add($"+ column {table.Name}.{column.Name}");
                if (Says(column.Rest, "NOT") && Says(column.Rest, "NULL") && !Says(column.Rest, "DEFAULT"))
                    warnings.Add($"Column {table.Name}.{column.Name} is NOT NULL without a default: copying existing rows into the rebuilt table fails. Add a default or fill it in the script.");
            }

            // Deferred foreign keys still run their actions when the dropped table's rows are deleted.
            foreach (SqliteTable other in now.Tables.Values.Where(t => t.References.Any(r => r.Table.Equals(table.Name, StringComparison.OrdinalIgnoreCase) && r.OnDelete != "NO ACTION")))
                warnings.Add($"Table {other.Name} has a foreign key ON DELETE {other.References.First(r => r.Table.Equals(table.Name, StringComparison.OrdinalIgnoreCase)).OnDelete} to {table.Name}, which is rebuilt: with foreign keys on, dropping it acts on the rows of {other.Name}. Deploy with PRAGMA foreign_keys off for this change.");
        }

        private void Objects()
        {
            // A changed object is dropped and created again; one on or naming a rebuilt table is too, since
            // dropping the table takes it along or leaves it naming a table that is gone. Objects a repeatable script owns
            // are otherwise left to it.
            bool Touches(SqliteObject o) => rebuilt.Contains(o.Table) || o.Words.Any(rebuilt.Contains);
            bool Changed(SqliteObject o, SqliteModel other) =>
                !other.Objects.TryGetValue(SqliteModel.Key(o.Type, o.Name), out SqliteObject? match) || match.Normalized != o.Normalized;

            foreach (SqliteObject o in old.Objects.Values.Where(o => Touches(o) || (!owned.Contains(SqliteModel.Key(o.Type, o.Name)) && Changed(o, now))).OrderBy(o => o.Order))
            {
                dropObjects.Add($"DROP {o.Type.ToUpperInvariant()} IF EXISTS {Q(o.Name)};");
                if (!now.Objects.ContainsKey(SqliteModel.Key(o.Type, o.Name)))
                    summary.Add($"- {o.Type} {o.Name}");
            }

            foreach (SqliteObject o in now.Objects.Values.Where(o => Touches(o) || (!owned.Contains(SqliteModel.Key(o.Type, o.Name)) && Changed(o, old))).OrderBy(o => o.Order))
            {
                createObjects.Add(o.Sql + ";");
                if (Changed(o, old))
                    summary.Add(old.Objects.ContainsKey(SqliteModel.Key(o.Type, o.Name)) ? $"~ {o.Type} {o.Name}" : $"+ {o.Type} {o.Name}");
            }
        }
    }
}
