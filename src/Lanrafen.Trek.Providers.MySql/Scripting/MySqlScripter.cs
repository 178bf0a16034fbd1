/*
 * Compares two MySQL schema models and produces an upgrade script together with a matching
 * rollback script. ScriptAsync turns the exclude wildcards into regexes, reads both databases
 * through MySqlModel.ReadAsync with that name filter, and collects the objects that repeatable
 * scripts define. It then runs one Generator from source to target and a second one the other way
 * round. Each Generator sorts its statements into phase lists while it walks tables, columns,
 * indexes, constraints and other objects, and Run joins those lists in a fixed order. The summary,
 * warnings and data-loss flag are taken from the upgrade run alone; the reverse run supplies only
 * its script text.
 */
using System.Text.RegularExpressions;




using Lanrafen.Trek.Core.Providers;



namespace Lanrafen.Trek.Providers.MySql.Scripting;

/// <summary>Generates an upgrade script to bring one MySQL database to the schema of another.</summary>
/// <remarks><para>
/// Tables, columns, indexes, foreign keys and checks are migrated in place, so everything unchanged
/// keeps its data, and a change that will lose data is announced.
/// </para>
/// <para>
/// MySQL has no transactional DDL: each statement commits as it runs, so a failed statement leaves
/// the ones before it applied.
/// </para></remarks>
public sealed partial class MySqlScripter : ISchemaScripter
{
    public async Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken = default)
    {
        // Regex.Escape turns "*" into "\*" and "?" into "\?", and these are then replaced by ".*"
        // and "." and anchored at both ends. For example, "tmp_*" becomes "^tmp_.*$", which also
        // matches "TMP_orders" because the match ignores case. The predicate passed to ReadAsync
        // is true for a name that matches any pattern.
        var patterns = options.Exclude.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        var source = await MySqlModel.ReadAsync(from, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);
        var target = await MySqlModel.ReadAsync(to, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);

        // The owned set is computed once and shared by both generators, so an owned object is left
        // alone in both directions.
        var owned = OwnedObjects(options.RepeatableScripts);
        var up = new Generator(source, target, owned).Run();
        // The roles are swapped to build the rollback, and only that run's Steps are used.
        var down = new Generator(target, source, owned).Run();

        var warnings = up.Warnings.ToList();
        // The warning is added only when the upgrade has at least one statement, so an empty diff
        // carries no warning.
        if (up.Steps.Count > 0)
        {
            warnings.Add("MySQL commits each DDL statement as it runs: if a statement fails, the ones before it stay applied. Review the script, and keep it to what this change needs.");
        }

        return new(Render(up.Steps), Render(down.Steps), up.Summary, warnings, up.DataLoss);
    }

    /// <summary>
    /// With no steps the result is an empty string. Otherwise each step is trimmed, the steps are
    /// separated by a blank line, and the text ends with one newline.
    /// </summary>
    private static string Render(IReadOnlyList<string> steps) =>
        steps.Count == 0 ? string.Empty
        : string.Join("\n\n", steps.Select(s => s.Trim())) + "\n";

    /// <summary>The objects named in the repeatable scripts; those are replaced by the script that defines them.</summary>
    public static HashSet<string> OwnedObjects(IEnumerable<string> scripts)
    {
        // Keys have the form "kind name", with the kind in lower case, and they are compared
        // without regard to case. Owned looks them up by MySqlObject.Key.
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in scripts)
        {
            foreach (Match match in DefinitionRegex().Matches(script))
            {
                var name = match.Groups["name"].Value;
                // A schema qualifier is dropped, so "app.v_orders" becomes "v_orders".
                name = name.Contains('.', StringComparison.Ordinal) ? name[(name.LastIndexOf('.') + 1)..] : name;
                // Backticks are trimmed from the ends and doubled backticks inside are undone, so
                // "`my``view`" with kind VIEW gives the key "view my`view".
                owned.Add($"{match.Groups["kind"].Value.ToLowerInvariant()} {name.Trim('`').Replace("``", "`", StringComparison.Ordinal)}");
            }
        }

        return owned;
    }

    /// <summary>
    /// The optional clauses (OR REPLACE, ALGORITHM, DEFINER, SQL SECURITY) are matched only in this
    /// order. The name may be a bare identifier or a backtick-quoted one with doubled backticks,
    /// optionally qualified by a schema.
    /// </summary>
    [GeneratedRegex(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:ALGORITHM\s*=\s*\w+\s+)?(?:DEFINER\s*=\s*\S+\s+)?(?:SQL\s+SECURITY\s+\w+\s+)?(?<kind>VIEW|PROCEDURE|FUNCTION|TRIGGER|EVENT)\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>(?:`(?:[^`]|``)+`|[A-Za-z_][\w$]*)(?:\s*\.\s*(?:`(?:[^`]|``)+`|[A-Za-z_][\w$]*))?)", RegexOptions.IgnoreCase)]
    private static partial Regex DefinitionRegex();

    /// <summary>
    /// Result holds the ordered statements plus what the summary and warnings report for them.
    /// </summary>
    private sealed record Result(IReadOnlyList<string> Steps, IReadOnlyList<string> Summary, IReadOnlyList<string> Warnings, bool DataLoss);

    private sealed partial class Generator
    {
        /// <summary>
        /// This is the model being changed from, and now is the model being reached. Within
        /// AlterTable, TableOptions and Columns, parameters with the same names hide these fields
        /// and refer to single tables.
        /// </summary>
        private MySqlModel old;
        private readonly MySqlModel now;
        private readonly HashSet<string> owned;
        private readonly List<string> summary = [];
        private readonly List<string> warnings = [];
        /// <summary>
        /// Each list holds one phase of the script, and Run emits the lists in the order they are
        /// declared here.
        /// </summary>
        private readonly List<string> dropForeignKeys = [];
        private readonly List<string> dropObjects = [];
        private readonly List<string> dropTables = [];
        private readonly List<string> alterTables = [];
        private readonly List<string> createTables = [];
        private readonly List<string> addForeignKeys = [];
        private readonly List<string> createObjects = [];
        /// <summary>
        /// Loss sets this flag, and the flag is never cleared.
        /// </summary>
        private bool dataLoss;

        public Generator(MySqlModel source, MySqlModel target, HashSet<string> owned)
        { old = source; now = target; this.owned = owned; }

        public Result Run()
        {
            Tables();
            Objects();

            // Foreign keys and objects are dropped before tables are dropped or altered, so
            // nothing still points at what changes. New tables are created before any foreign key
            // is added, so keys may point at tables that are new in this script. Views, routines,
            // triggers and events come last, so they see the final columns.
            List<string> steps =
            [
                .. dropForeignKeys, .. dropObjects, .. dropTables,
                .. alterTables, .. createTables, .. addForeignKeys, .. createObjects,
            ];
            return new(steps, summary, warnings, dataLoss);
        }

        /// <summary>
        /// Quoting is delegated to MySqlModel.Q, and DependencyOrder relies on this same form to
        /// spot view references.
        /// </summary>
        private static string Q(string name) => MySqlModel.Q(name);

        // ----- tables

        private void Loss(string what)
        {
            // Each call adds its own warning, and any single call marks the result as losing data.
            dataLoss = true;
            warnings.Add($"Data loss: {what}.");
        }

        private void Tables()
        {
            // The foreign keys of dropped tables go into the earliest phase. As a result, dropped
            // tables that reference one another can be dropped in name order.
            foreach (var table in old.Tables.Values.Where(t => !now.Tables.ContainsKey(t.Name)).OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                foreach (var fk in table.Constraints.Where(c => c.ForeignKey))
                {
                    dropForeignKeys.Add($"ALTER TABLE {Q(table.Name)} DROP FOREIGN KEY {Q(fk.Name)};");
                }

                dropTables.Add($"DROP TABLE {Q(table.Name)};");
                summary.Add($"- table {table.Name}");
                Loss($"table {table.Name} is dropped");
            }

            foreach (var table in now.Tables.Values.OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                if (!old.Tables.TryGetValue(table.Name, out var was))
                {
                    // A new table is created without its foreign keys, which are added in a later
                    // phase. This lets new tables reference each other in either direction.
                    createTables.Add(table.CreateWithoutForeignKeys());
                    summary.Add($"+ table {table.Name}");
                    foreach (var fk in table.Constraints.Where(c => c.ForeignKey))
                    {
                        addForeignKeys.Add($"ALTER TABLE {Q(table.Name)} ADD {fk.Definition};");
                    }

                    continue;
                }

                // A table present in both models is diffed part by part rather than recreated, so
                // its rows are kept.
                AlterTable(was, table);
            }

            // A kept foreign key to a table that is dropped drops first.
            foreach (var table in old.Tables.Values.Where(t => now.Tables.ContainsKey(t.Name)))
            {
                foreach (var fk in table.Constraints.Where(c => c.ForeignKey && c.References is { } to && !now.Tables.ContainsKey(to)))
                {
                    // Only foreign keys with the same name and definition in the target are
                    // handled here. A changed one has already been queued for dropping by
                    // AlterTable, so this avoids a second DROP.
                    if (now.Tables[table.Name].Constraints.Any(c => c.Name == fk.Name && c.Definition == fk.Definition))
                    {
                        warnings.Add($"Table {table.Name} keeps foreign key {fk.Name} to {fk.References}, which is dropped: the script drops the foreign key first.");
                        dropForeignKeys.Add($"ALTER TABLE {Q(table.Name)} DROP FOREIGN KEY {Q(fk.Name)};");
                    }
                }
            }
        }

        /// <summary>
        /// Here old and now are the two versions of one table, hiding the generator's model fields
        /// of the same names.
        /// </summary>
        private void AlterTable(MySqlTable old, MySqlTable now)
        {
            var name = Q(now.Name);

            // Foreign keys and checks first: the columns they reference may be dropped below.
            foreach (var fk in old.Constraints.Where(c => c.ForeignKey && !now.Constraints.Any(n => n.Name == c.Name && n.Definition == c.Definition)))
            {
                // A foreign key counts as unchanged only when both its name and its definition
                // match. A changed key is dropped here and added again below, and its summary line
                // is "~" rather than "-".
                dropForeignKeys.Add($"ALTER TABLE {name} DROP FOREIGN KEY {Q(fk.Name)};");
                if (!now.Constraints.Any(n => n.Name == fk.Name))
                {
                    summary.Add($"- foreign key {now.Name}.{fk.Name}");
                }
            }

            foreach (var fk in now.Constraints.Where(c => c.ForeignKey && !old.Constraints.Any(o => o.Name == c.Name && o.Definition == c.Definition)))
            {
                addForeignKeys.Add($"ALTER TABLE {name} ADD {fk.Definition};");
                summary.Add(old.Constraints.Any(o => o.Name == fk.Name) ? $"~ foreign key {now.Name}.{fk.Name}" : $"+ foreign key {now.Name}.{fk.Name}");
            }

            // Checks are constraints that are not foreign keys. Their drops go into alterTables in
            // the order they are generated, so they run before this table's index and column
            // changes.
            foreach (var check in old.Constraints.Where(c => !c.ForeignKey && !now.Constraints.Any(n => n.Name == c.Name && n.Definition == c.Definition)))
            {
                alterTables.Add($"ALTER TABLE {name} DROP CONSTRAINT {Q(check.Name)};");
                if (!now.Constraints.Any(n => n.Name == check.Name))
                {
                    summary.Add($"- check {now.Name}.{check.Name}");
                }
            }

            // Indexes drop before the columns change and are added after them.
            foreach (var index in old.Indexes.Where(i => !now.Indexes.Any(n => n.Name == i.Name && n.Definition == i.Definition)))
            {
                // A primary key has to be dropped with DROP PRIMARY KEY, not by name. A changed
                // index is dropped here and added again below.
                alterTables.Add(index.Primary ? $"ALTER TABLE {name} DROP PRIMARY KEY;" : $"ALTER TABLE {name} DROP INDEX {Q(index.Name)};");
                if (!now.Indexes.Any(n => n.Name == index.Name))
                {
                    summary.Add($"- index {now.Name}.{index.Name}");
                }
            }

            // Options and columns change between the index drops and the index adds, so indexes
            // are rebuilt against the final columns.
            TableOptions(old, now);
            Columns(old, now);

            foreach (var index in now.Indexes.Where(i => !old.Indexes.Any(o => o.Name == i.Name && o.Definition == i.Definition)))
            {
                alterTables.Add($"ALTER TABLE {name} ADD {index.Definition};");
                summary.Add(old.Indexes.Any(o => o.Name == index.Name) ? $"~ index {now.Name}.{index.Name}" : $"+ index {now.Name}.{index.Name}");
            }

            // Checks are added after the columns they may refer to exist.
            foreach (var check in now.Constraints.Where(c => !c.ForeignKey && !old.Constraints.Any(o => o.Name == c.Name && o.Definition == c.Definition)))
            {
                alterTables.Add($"ALTER TABLE {name} ADD {check.Definition};");
                summary.Add(old.Constraints.Any(o => o.Name == check.Name) ? $"~ check {now.Name}.{check.Name}" : $"+ check {now.Name}.{check.Name}");
            }
        }

        private void TableOptions(MySqlTable old, MySqlTable now)
        {
            // Identical option strings need no statement, and the partition and character-set
            // parsing below is skipped.
            if (old.Options == now.Options)
            {
                return;
            }

            var table = Q(now.Name);

            // A partitioning difference only produces a warning; the charset and remainder
            // comparison below still runs with the partition clauses removed.
            if (PartitionRegex().IsMatch(old.Options) || PartitionRegex().IsMatch(now.Options))
            {
                warnings.Add($"Table {now.Name}: partitioning differs; it is not scripted. Write ALTER TABLE ... PARTITION BY (or REMOVE PARTITIONING) by hand.");
            }

            var (oldCharset, oldCollation, oldRest) = SplitOptions(old.Options);
            var (newCharset, newCollation, newRest) = SplitOptions(now.Options);

            if (newCharset != oldCharset || newCollation != oldCollation)
            {
                // When the target has no collation, the COLLATE clause is left out.
                var clause = newCollation.Length > 0 ? $" COLLATE {newCollation}" : string.Empty;
                alterTables.Add($"ALTER TABLE {table} CONVERT TO CHARACTER SET {newCharset}{clause};");
                // TrimEnd and the double-space replacement tidy the text when a character set or
                // collation is empty.
                summary.Add($"~ table {now.Name} character set {oldCharset} {oldCollation} -> {newCharset} {newCollation}".TrimEnd());
                warnings.Add($"Table {now.Name} is converted to {newCharset} {newCollation}: every text column is rewritten, and characters the new character set cannot hold are lost.".Replace("  ", " ", StringComparison.Ordinal));
            }

            // Options other than character set and collation are replayed as a whole, for example
            // "ALTER TABLE `t` ENGINE=InnoDB ROW_FORMAT=DYNAMIC;". If the target remainder is
            // empty, nothing is emitted.
            if (newRest != oldRest && newRest.Length > 0)
            {
                alterTables.Add($"ALTER TABLE {table} {newRest};");
                summary.Add($"~ table {now.Name} options");
            }
        }

        private static (string Charset, string Collation, string Remainder) SplitOptions(string options)
        {
            // As an example, "ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin" splits
            // into "utf8mb4", "utf8mb4_bin" and "ENGINE=InnoDB". Any partition clause is removed
            // first.
            var rest = PartitionRegex().Replace(options, string.Empty);
            var charset = CharsetRegex().Match(rest) is { Success: true } c ? c.Groups[1].Value : string.Empty;
            var collation = CollationRegex().Match(rest) is { Success: true } col ? col.Groups[1].Value : string.Empty;
            var other = CollationRegex().Replace(CharsetRegex().Replace(rest, string.Empty), string.Empty);
            // Collapsing whitespace keeps the gaps left by removed clauses from making equal
            // remainders compare as different.
            return (charset, collation, Regex.Replace(other, @"\s+", " ").Trim());
        }

        private void Columns(MySqlTable old, MySqlTable now)
        {
            var table = Q(now.Name);
            var oldByName = old.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            var newByName = now.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            var dropped = old.Columns.Where(c => !newByName.ContainsKey(c.Name)).ToList();
            var added = now.Columns.Where(c => !oldByName.ContainsKey(c.Name)).ToList();

            // A column that only changed its name keeps its data.
            var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var gone in dropped)
            {
                // A dropped column is treated as renamed only when exactly one added column has
                // the same Rest and no other dropped column shares that Rest. For example,
                // dropping `fname varchar(50) NULL` while adding `first_name varchar(50) NULL`
                // gives a rename. Two added columns with that Rest would give a drop and an add
                // instead.
                var candidates = added.Where(n => n.Rest == gone.Rest).ToList();
                if (candidates.Count == 1 && dropped.Count(c => c.Rest == gone.Rest) == 1)
                {
                    renamed[gone.Name] = candidates[0].Name;
                }
            }

            // The order the columns will be in once each step has run.
            var current = old.Columns.Select(c => renamed.TryGetValue(c.Name, out var n) ? n : c.Name).ToList();

            // Renames run first so that the later MODIFY and AFTER clauses can use the new names.
            foreach (var (source, target) in renamed)
            {
                alterTables.Add($"ALTER TABLE {table} RENAME COLUMN {Q(source)} TO {Q(target)};");
                summary.Add($"~ column {now.Name}.{source} renamed to {target}");
            }

            foreach (var column in old.Columns.Where(c => !newByName.ContainsKey(c.Name) && !renamed.ContainsKey(c.Name)))
            {
                alterTables.Add($"ALTER TABLE {table} DROP COLUMN {Q(column.Name)};");
                // Removing the dropped name keeps current in step with the table as it will be
                // after this statement.
                current.Remove(column.Name);
                summary.Add($"- column {now.Name}.{column.Name}");
                Loss($"column {now.Name}.{column.Name} is dropped");
            }

            // Walked in definition order, shifting anything that is out of place as it goes.
            for (var i = 0; i < now.Columns.Count; i++)
            {
                var column = now.Columns[i];
                // The position is taken from the target order: the first column goes FIRST, and
                // every other column goes AFTER its predecessor in the target.
                var position = i == 0 ? "FIRST" : "AFTER " + Q(now.Columns[i - 1].Name);
                // This is a reverse lookup through renamed, so a renamed column finds its old
                // definition under its source name.
                var source = renamed.FirstOrDefault(r => r.Value.Equals(column.Name, StringComparison.OrdinalIgnoreCase)).Key ?? column.Name;

                if (!oldByName.TryGetValue(source, out var was))
                {
                    alterTables.Add($"ALTER TABLE {table} ADD COLUMN {column.Definition} {position};");
                    // The simulated order is updated so that later moved checks compare against
                    // where the columns will really be.
                    current.Insert(i, column.Name);
                    summary.Add($"+ column {now.Name}.{column.Name}");
                    if (NotNullWithoutDefault(column.Definition))
                    {
                        warnings.Add($"Column {now.Name}.{column.Name} is NOT NULL without a default: existing rows get the type's implicit default (0, '' ...), or the statement fails in strict mode for some types. Add a default or fill it in the script.");
                    }

                    continue;
                }

                // For example, with old order a, b, c and target b, a, c, b sits at index 1 rather
                // than 0. It gets MODIFY ... FIRST, current becomes b, a, c, and a and c then need
                // no statement.
                var moved = current.IndexOf(column.Name) != i;
                if (was.Rest != column.Rest || moved)
                {
                    // MODIFY restates the full definition. The position is appended only when the
                    // column has to move.
                    alterTables.Add($"ALTER TABLE {table} MODIFY COLUMN {column.Definition}{(moved ? " " + position : string.Empty)};");
                    current.Remove(column.Name);
                    current.Insert(i, column.Name);

                    if (was.Rest != column.Rest)
                    {
                        summary.Add($"~ column {now.Name}.{column.Name}: {was.Rest} -> {column.Rest}");
                        // Only the first token is compared, and it includes any length. For
                        // example, varchar(50) to varchar(100) therefore counts as a type change
                        // and is reported as data loss.
                        if (TypeOf(was.Rest) != TypeOf(column.Rest))
                        {
                            Loss($"column {now.Name}.{column.Name} changes type from {TypeOf(was.Rest)} to {TypeOf(column.Rest)}; values that do not fit are truncated or rejected");
                        }
                    }
                    else
                    {
                        summary.Add($"~ column {now.Name}.{column.Name} moved");
                    }
                }
            }
        }

        /// <summary>
        /// This is a plain text test that is case-sensitive and expects upper-case keywords
        /// separated by spaces. AUTO_INCREMENT and generated columns are exempt from the warning.
        /// </summary>
        private static bool NotNullWithoutDefault(string definition) =>
            definition.Contains(" NOT NULL", StringComparison.Ordinal)
            && !definition.Contains(" DEFAULT ", StringComparison.Ordinal)
            && !definition.Contains("AUTO_INCREMENT", StringComparison.Ordinal)
            && !definition.Contains(" GENERATED ALWAYS ", StringComparison.Ordinal);

        /// <summary>
        /// For example, "int unsigned NOT NULL" gives "int".
        /// </summary>
        private static string TypeOf(string rest) => rest.Split(' ', 2)[0];

        // ----- objects

        private void Objects()
        {
            // Objects that are missing from the target or whose CREATE text differs are dropped.
            // Changed objects are then recreated below.
            foreach (var obj in old.Objects.Values.Where(o => !Owned(o) && (!now.Objects.TryGetValue(o.Key, out var n) || n.Create != o.Create)).OrderBy(o => o.Key, StringComparer.Ordinal))
            {
                if (obj.Kind == "trigger" && obj.Table is { } on && !now.Tables.ContainsKey(on))
                {
                    // The trigger goes with its dropped table.
                    summary.Add($"- trigger {obj.Name}");
                    continue;
                }

                // IF EXISTS keeps the drop from failing when the object is already gone.
                dropObjects.Add($"DROP {obj.Kind.ToUpperInvariant()} IF EXISTS {Q(obj.Name)};");
                // A changed object is dropped without a "-" line; it is reported as "~" when it is
                // recreated.
                if (!now.Objects.ContainsKey(obj.Key))
                {
                    summary.Add($"- {obj.Kind} {obj.Name}");
                }
            }

            // Owned objects are left out here too, since their repeatable script defines them.
            var defined = DependencyOrder(now.Objects.Values.Where(o => !Owned(o) && (!old.Objects.TryGetValue(o.Key, out var was) || was.Create != o.Create)).ToList());
            foreach (var obj in defined)
            {
                createObjects.Add(Statement(obj.Create));
                summary.Add(old.Objects.ContainsKey(obj.Key) ? $"~ {obj.Kind} {obj.Name}" : $"+ {obj.Kind} {obj.Name}");
            }
        }

        /// <summary>Views first through a best-effort dependency order, routines, then the rest.</summary>
        private static IEnumerable<MySqlObject> DependencyOrder(List<MySqlObject> objects)
        {
            // This ranks the kinds other than views. Every non-view object is looked up here by
            // its Kind.
            var rank = new Dictionary<string, int> { ["view"] = 0, ["function"] = 1, ["procedure"] = 2, ["trigger"] = 3, ["event"] = 4 };
            var views = objects.Where(o => o.Kind == "view").OrderBy(o => o.Name, StringComparer.Ordinal).ToList();

            var orderedViews = new List<MySqlObject>();
            var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (views.Count > 0)
            {
                // Views are placed by name order, choosing the first one whose CREATE text does
                // not contain the backtick-quoted name of another pending view. A plain text match
                // also counts as a reference. If every remaining view mentions another, views[0]
                // is taken so the loop still ends.
                var next = views.FirstOrDefault(v => !views.Any(other => other != v && v.Create.Contains(Q(other.Name), StringComparison.Ordinal))) ?? views[0];
                orderedViews.Add(next);
                placed.Add(next.Name);
                views.Remove(next);
            }

            // Views come first, followed by functions, procedures, triggers and events, with each
            // kind sorted by name.
            return orderedViews.Concat(objects.Where(o => o.Kind != "view").OrderBy(o => rank[o.Kind]).ThenBy(o => o.Name, StringComparer.Ordinal));
        }

        /// <summary>
        /// A routine body holds semicolons, so a statement that contains one is wrapped in
        /// DELIMITER lines for the mysql client.
        /// </summary>
        private static string Statement(string create) =>
            create.Contains(';', StringComparison.Ordinal)
                ? "DELIMITER //\n" + create + " //\nDELIMITER ;"
                : $"{create};";

        /// <summary>
        /// Objects are looked up by Key in the set built by OwnedObjects.
        /// </summary>
        private bool Owned(MySqlObject o) => owned.Contains(o.Key);

        [GeneratedRegex(@"/\*!\d+\s+PARTITION\b.*?\*/|\bPARTITION\s+BY\b.*", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex PartitionRegex();

        /// <summary>
        /// The first group captures the character set name, for example "utf8mb4" from "DEFAULT
        /// CHARSET=utf8mb4".
        /// </summary>
        [GeneratedRegex(@"\bDEFAULT\s+CHARSET\s*=\s*(\w+)", RegexOptions.IgnoreCase)]
        private static partial Regex CharsetRegex();

        /// <summary>
        /// The first group captures the collation name after "COLLATE=".
        /// </summary>
        [GeneratedRegex(@"\bCOLLATE\s*=\s*(\w+)", RegexOptions.IgnoreCase)]
        private static partial Regex CollationRegex();
    }
}
