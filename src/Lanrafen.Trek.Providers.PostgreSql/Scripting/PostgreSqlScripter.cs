/*
 * Compares two PostgreSQL schema models and produces a forward and a reverse migration script
 * between them. ScriptAsync turns the exclusion globs into regexes, reads both models with them,
 * collects the routines that repeatable scripts define, and runs one Generator in each direction.
 * Each Generator first works out which tables are reshaped and which objects must be rebuilt. It
 * then walks objects, types, sequences, tables, publications, comments and grants, recording Step
 * entries plus summary and warning lines. Run sorts the steps by region, phase, dependency depth
 * and emission index, using a Graph over each model that gives phases, depths and reverse
 * dependencies.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Providers.PostgreSql.Scripting;

/// <summary>Produces SQL that turns PostgreSQL <em>from</em> into <em>to</em>.</summary>
/// <remarks>
/// <para>The ordering is dependency order, not creation order:</para>
/// <list type="bullet">
/// <item>drops run the deepest dependents first, late drops come after everything else;</item>
/// <item>creates run dependencies first;</item>
/// <item>an object that cannot be changed in place is rebuilt, together with everything
/// that depends on it.</item>
/// </list>
/// <para>What cannot be scripted is reported as a warning.</para>
/// </remarks>
public sealed partial class PostgreSqlScripter : ISchemaScripter
{
    public async Task<SchemaScript> ScriptAsync(
        IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options,
        CancellationToken cancellationToken)
    {
        // Each exclusion is a glob anchored at both ends and matched case-insensitively: after
        // escaping, `*` becomes `.*` and `?` becomes `.`, so "audit_*" becomes ^audit_.*$ and
        // matches "audit_log" but not "x_audit_log".
        var patterns = options.Exclude
            .Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();

        // Both models are read with the same state schema and the same exclusion test, so an
        // excluded name is missing from both sides and never shows up as a difference.
        var source = await PostgreSqlModel.ReadAsync(
            from, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);
        var target = await PostgreSqlModel.ReadAsync(
            to, options.StateSchema, name => patterns.Any(p => p.IsMatch(name)), cancellationToken).ConfigureAwait(false);

        // The owned set is computed once and shared by both directions, so the same routines are
        // left to their repeatable scripts going up and going down.
        var owned = OwnedRoutines(options.RepeatableScripts);

        // The up generator turns source into target; the down generator reuses the same code with
        // the two models swapped.
        var up = new Generator(source, target, owned).Run();
        var down = new Generator(target, source, owned).Run();

        // Summary, warnings and the data-loss flag come only from the up direction; the down run
        // adds only its script text.
        return new SchemaScript(up.Script, down.Script, up.Summary, up.Warnings, up.DataLoss);
    }

    /// <summary>
    /// The views, procedures and functions defined by the repeatable scripts.
    /// </summary>
    public static HashSet<string> OwnedRoutines(IEnumerable<string> scripts)
    {
        // Keys have the form "schema.name" and are compared ordinally, which matches how Owned
        // builds its lookup key.
        var owned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var script in scripts)
        {
            // The definition regex finds every CREATE [OR REPLACE] [TEMP|RECURSIVE] [MATERIALIZED]
            // VIEW, FUNCTION or PROCEDURE and captures a name of one or two parts.
            foreach (Match match in RoutineDefinitionRegex().Matches(script))
            {
                // Quoted parts keep their case and have doubled quotes collapsed; unquoted parts
                // are lowercased, the way PostgreSQL folds them. For example, CREATE VIEW
                // Reports."Daily" gives ["reports", "Daily"].
                var bits = IdentRegex().Matches(match.Groups["name"].Value)
                    .Select(p => p.Groups["q"].Success ? p.Groups["q"].Value.Replace("\"\"", "\"", StringComparison.Ordinal) : p.Value.ToLowerInvariant())
                    .ToList();
                // A two-part name gives "schema.name". A bare name is assumed to be in public, so
                // CREATE FUNCTION f(a int) adds "public.f".
                owned.Add(bits.Count >= 2 ? bits[^2] + "." + bits[^1] : "public." + bits[0]);
            }
        }
        return owned;
    }

    // CREATE OR REPLACE FUNCTION public.f () | CREATE FUNCTION f (a int) | CREATE VIEW v ... | CREATE TEMPORARY VIEW v ...
    [GeneratedRegex(@"\bCREATE\s+(?:OR\s+REPLACE\s+)?(?:(?:TEMP|TEMPORARY|RECURSIVE)\s+)*(?:MATERIALIZED\s+)?(?:VIEW|FUNCTION|PROCEDURE)\s+(?:IF\s+NOT\s+EXISTS\s+)?(?<name>(?:""(?:[^""]|"""")+""|[A-Za-z_][\w$]*)(?:\s*\.\s*(?:""(?:[^""]|"""")+""|[A-Za-z_][\w$]*))?)", RegexOptions.IgnoreCase)]
    private static partial Regex RoutineDefinitionRegex();

    /// <summary>
    /// Matches either a quoted identifier, capturing its inner text in q, or a bare identifier that
    /// starts with a letter or underscore.
    /// </summary>
    [GeneratedRegex("\"(?<q>(?:[^\"]|\"\")+)\"|[A-Za-z_][\\w$]*")]
    private static partial Regex IdentRegex();

    /// <summary>
    /// Output of one Generator run: the joined script, the summary lines, the warnings and whether
    /// any step loses data.
    /// </summary>
    private sealed record Result(
        string Script,
        IReadOnlyList<string> Summary,
        IReadOnlyList<string> Warnings,
        bool DataLoss);

    /// <summary>One statement, placed by region, then phase, then dependency depth.</summary>
    private sealed record Step(int Region, int Phase, int Depth, int Index, string Sql);

    private sealed partial class Generator(PostgreSqlModel source, PostgreSqlModel target, HashSet<string> ownedRoutines)
    {
        // Deeper dependencies first under drops and late drops, reverse for creates.
        private readonly List<Step> steps = [];
        /// <summary>
        /// Summary lines use "+", "-" and "~" prefixes for added, removed and changed objects.
        /// </summary>
        private readonly List<string> summary = [];
        private readonly List<string> warnings = [];
        /// <summary>
        /// The source graph places drops and the target graph places creates, so each statement is
        /// ordered by the model in which its object exists.
        /// </summary>
        private readonly Graph before = new(source);
        private readonly Graph after = new(target);
        /// <summary>
        /// Keys that are dropped and created again. Filled by Rebuilds, and later read by every
        /// emitting method and by Kept.
        /// </summary>
        private readonly HashSet<string> rebuilt = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys created by this run. Kept uses it so that comments and grants on new or recreated
        /// objects are applied again.
        /// </summary>
        private readonly HashSet<string> created = new(StringComparer.Ordinal);
        /// <summary>
        /// Existing tables whose column changes force their column-bound dependents to be rebuilt;
        /// the tables themselves are only altered.
        /// </summary>
        private readonly HashSet<string> reshaped = new(StringComparer.Ordinal);
        private bool dataLoss;
        /// <summary>
        /// Set by CreateObject when a function or procedure is created. It makes Run prepend the
        /// check_function_bodies setting.
        /// </summary>
        private bool createsFunctions;

        /// <summary>
        /// Run must be called once per Generator, because every emitting method appends to the
        /// shared step, summary and warning lists.
        /// </summary>
        public Result Run()
        {
            // Decide the table reshapes first, because they decide what else must be rebuilt.
            foreach (var table in target.Tables.Values.Where(t => source.Tables.TryGetValue(t.Key, out var old) && Reshapes(old, t)))
            {
                // A reshaped table is recorded before Rebuilds runs, because Rebuilds seeds its
                // queue with these tables.
                reshaped.Add(table.Key);
            }
            // Rebuilds must finish before any emitting method runs, since they all test membership
            // in rebuilt.
            Rebuilds();

            Objects();
            Enums();
            Domains();
            Composites();
            Sequences();
            Tables();
            Publications();
            // Comments and grants go last because Kept reads the created set that the earlier
            // methods fill in.
            CommentsAndGrants();

            // Anything that cannot be scripted is reported, never silently skipped.
            foreach (var gone in target.Unsupported.Except(source.Unsupported, StringComparer.Ordinal))
            {
                // An unsupported item present only in the target cannot be created by the script,
                // so it is reported instead.
                warnings.Add("Not scripted: " + gone + ".");
            }
            foreach (var gone in source.Unsupported.Except(target.Unsupported, StringComparer.Ordinal))
            {
                // Items present only in the source are reported too, because nothing drops them.
                warnings.Add("Not scripted (removed): " + gone + ".");
            }

            // Drops run deepest dependents first, creates run dependencies first,
            // and late drops come last.
            var ordered = steps
                .Where(s => s.Region == 0).OrderByDescending(s => s.Phase).ThenByDescending(s => s.Depth).ThenBy(s => s.Index)
                .Concat(steps.Where(s => s.Region == 1).OrderBy(s => s.Phase).ThenBy(s => s.Depth).ThenBy(s => s.Index))
                .Concat(steps.Where(s => s.Region == 2).OrderByDescending(s => s.Phase).ThenByDescending(s => s.Depth).ThenBy(s => s.Index))
                .Select(s => s.Sql.Trim())
                .ToList();

            // A function body may reference objects that the script creates after it.
            if (ordered.Count > 0 && createsFunctions)
            {
                // SET LOCAL lasts only for the current transaction and goes ahead of every
                // statement, so all function bodies that follow are created without body checks.
                ordered.Insert(0, "SET LOCAL check_function_bodies = off;");
            }

            // An empty step list gives an empty script. Otherwise statements are separated by a
            // blank line and the script ends with a newline.
            return new(
                ordered.Count == 0 ? string.Empty : string.Join("\n\n", ordered) + "\n",
                summary,
                warnings,
                dataLoss);
        }

        /// <summary>
        /// Region 0 runs before the creates and region 2, the late region, after them. Index is the
        /// current step count, so steps that tie on phase and depth keep their emission order.
        /// </summary>
        private void Drop(string key, string sql, bool late = false)
        {
            // Phase and depth come from the source graph, because the object being dropped exists
            // there.
            var (phase, depth) = before.Of(key);
            steps.Add(new(late ? 2 : 0, phase, depth, steps.Count, sql));
        }

        /// <summary>
        /// Creates always go into region 1 and are sorted by ascending phase and then ascending
        /// depth.
        /// </summary>
        private void Create(string key, string sql, int? phase = null)
        {
            // Phase and depth come from the target graph, where the object being created exists.
            var (graphPhase, depth) = after.Of(key);

            // An explicit phase can only move a statement later, never before its dependencies.
            steps.Add(new(1, Math.Max(phase ?? graphPhase, graphPhase), depth, steps.Count, sql));
        }

        // Runs before every other drop.
        private void DropFirst(string sql) => steps.Add(new(0, First, 0, steps.Count, sql));

        /// <summary>
        /// Marks the whole script as losing data and adds a matching warning. It is only called for
        /// real row or column removals.
        /// </summary>
        private void Loss(string what)
        {
            dataLoss = true;
            warnings.Add("DATA LOSS: " + what + ".");
        }

        // True for a routine or view that a repeatable script defines.
        private bool Owned(PgObject obj) => obj.Routine is { } r && ownedRoutines.Contains(r.Schema + "." + r.Name);

        // ------------------------------------------------------------------ objects with dependencies

        // An object that changes and cannot be replaced in place is rebuilt, and so, transitively,
        // is every view or routine that depends on it.
        private void Rebuilds()
        {
            // Holds keys whose dependents must be rebuilt. It contains changed objects plus
            // dropped objects, dropped types and reshaped tables, and dependents are added as they
            // are found.
            var sources = new Queue<string>();
            // HashSet.Add returns false for a key that is already rebuilt, so each key enters the
            // queue through this helper only once, and a dependency cycle cannot loop forever.
            void Rebuild(string key)
            {
                if (rebuilt.Add(key)) sources.Enqueue(key);
            }

            // An object is rebuilt when its definition changes, it cannot be replaced in place and
            // it is not an extension. Extensions are altered in place by Extension.
            foreach (var (key, old) in source.Objects)
            {
                if (target.Objects.TryGetValue(key, out var now)
                    && old.Definition != now.Definition
                    && !Replaceable(old, now)
                    && old.Kind != "extension")
                {
                    // An object defined by a repeatable script on both sides is left to that script.
                    if (!Owned(now) || !Owned(old)) Rebuild(key);
                }
            }
            // Added also holds for identical label lists, so unchanged enums are never rebuilt. A
            // changed enum that some object or table still uses is only warned about later, in
            // Enums.
            foreach (var (key, old) in source.Enums)
            {
                // An enum that only gains values is altered in place; otherwise it is rebuilt
                // when nothing uses it.
                if (target.Enums.TryGetValue(key, out var now) && !Added(old.Labels, now.Labels) && !Used(key))
                    Rebuild(key);
            }
            // Only a change of base type or collation can force a rebuild. Default, NOT NULL and
            // constraint changes are altered in place by Domains.
            foreach (var (key, old) in source.Domains)
            {
                if (target.Domains.TryGetValue(key, out var now) && (old.BaseType != now.BaseType || old.Collation != now.Collation)
                    && !Used(key))
                    Rebuild(key);
            }
            // Removed objects and types, and reshaped tables, are queued directly without being
            // added to rebuilt. They are not recreated, but whatever depends on them has to be.
            foreach (var key in source.Objects.Keys.Where(k => !target.Objects.ContainsKey(k)).Concat(DroppedTypes()).Concat(reshaped))
                sources.Enqueue(key);

            // Reverse map from the source graph: each dependency key maps to the objects and
            // tables that name it.
            var dependents = before.Dependents();
            while (sources.TryDequeue(out var dependency))
            {
                foreach (var dependent in dependents.GetValueOrDefault(dependency) ?? [])
                {
                    // Only dependents that are objects present in both models are rebuilt. Tables
                    // are never in Objects, so a table is never rebuilt here.
                    if (!source.Objects.TryGetValue(dependent, out var old) || !target.Objects.ContainsKey(dependent)) continue;
                    // Extensions are never rebuilt through a dependency.
                    if (old.Kind == "extension") continue;

                    // A reshaped table condemns only what is rebuilt with its columns.
                    if (reshaped.Contains(dependency) && !RebuiltWithColumns.Contains(old.Kind) && old.Parent != dependency) continue;
                    // Together with the check above, this skips every dependent of a reshaped
                    // table whose kind is not in RebuiltWithColumns, whether or not the table is
                    // its parent.
                    if (reshaped.Contains(dependency) && old.Parent == dependency && !RebuiltWithColumns.Contains(old.Kind)) continue;

                    // The warning is given only when the owned object first enters rebuilt, so it
                    // appears at most once per object.
                    if (Owned(old) && !rebuilt.Contains(dependent))
                    {
                        warnings.Add(dependent + " is defined by a repeatable script; it is dropped and recreated here because " + dependency + " changes.");
                    }

                    // A rebuilt dependent is queued in turn, so rebuilding spreads through views
                    // and routines to any depth.
                    Rebuild(dependent);
                }
            }

            // An object on a rebuilt parent goes down and comes back with it.
            foreach (var obj in target.Objects.Values.Where(o => o.Parent is { } p && rebuilt.Contains(p)))
            {
                // These children join rebuilt after the queue has been drained. Objects then skips
                // their separate drop, because the parent is rebuilt, and recreates them.
                rebuilt.Add(obj.Key);
            }
        }

        // A type that disappears must be gone before anything that is recreated references it.
        private IEnumerable<string> DroppedTypes() =>
            source.Sequences.Keys.Where(k => !target.Sequences.ContainsKey(k))
            .Concat(source.Enums.Keys.Where(k => !target.Enums.ContainsKey(k)))
            .Concat(source.Domains.Keys.Where(k => !target.Domains.ContainsKey(k)))
            .Concat(source.Composites.Keys.Where(k => !target.Composites.ContainsKey(k)))
            .Concat(source.Tables.Keys.Where(k => !target.Tables.ContainsKey(k)));

        // An object whose replace signature is unchanged can be replaced in place.
        private static bool Replaceable(PgObject old, PgObject now) => old.ReplaceSignature is { } signature && signature == now.ReplaceSignature;

        /// <summary>
        /// True when any object or table in the source model names the key as a dependency; the
        /// reverse map is built once and cached.
        /// </summary>
        private bool Used(string key) => before.Dependents().ContainsKey(key);

        // True when the new labels keep every old label in order, so values were only added.
        private static bool Added(IReadOnlyList<string> old, IReadOnlyList<string> now)
        {
            // Walks the new labels and advances through the old ones whenever the next old label
            // appears. Old [a, b] and now [a, x, b] reach 2, giving true; now [b, a] reaches only
            // 1, giving false. An empty old list always gives true.
            var shared = 0;
            foreach (var label in now)
            {
                if (shared < old.Count && old[shared] == label) shared++;
            }
            return shared == old.Count;
        }

        /// <summary>
        /// Handles objects that are dropped, created, rebuilt or changed, and emits their drop or
        /// create steps.
        /// </summary>
        private void Objects()
        {
            // First pass: objects that exist only in the source.
            foreach (var (key, obj) in source.Objects.Where(o => !target.Objects.ContainsKey(o.Key)))
            {
                if (Owned(obj))
                {
                    // An owned object that disappears is left alone; only a warning is added.
                    warnings.Add(key + " is defined by a repeatable script, so it is not part of the change; edit the repeatable instead.");
                    continue;
                }

                summary.Add("- " + key);

                // The drop is emitted when the object has no parent, or when its parent still
                // exists in the target as an object or table and is not rebuilt. Otherwise
                // dropping or rebuilding the parent removes it.
                if (obj.Parent is not { } parent || ((target.Objects.ContainsKey(parent) || target.Tables.ContainsKey(parent)) && !rebuilt.Contains(parent)))
                {
                    // A child whose parent is dropped or rebuilt goes with the parent.
                    Drop(key, obj.Drop, late: obj.Phase < Phase.Table && obj.Parent is null && !obj.Depends.Overlaps(rebuilt));
                }
            }

            // Second pass: each target object is either new, rebuilt, changed, or unchanged, in
            // which case nothing is emitted.
            foreach (var (key, obj) in target.Objects)
            {
                source.Objects.TryGetValue(key, out var old);

                // A missing source entry means the object is new.
                if (old is null)
                {
                    if (Owned(obj))
                    {
                        // Scripting it as well would run the definition twice on every migration:
                        // once from the repeatable that already ran, and once from the script.
                        warnings.Add(key + " is defined by a repeatable script, so it is not part of the change; edit the repeatable instead.");
                        continue;
                    }

                    summary.Add("+ " + key);
                    CreateObject(obj);
                    continue;
                }

                // A rebuilt object is dropped and created even when its own definition is
                // unchanged; the summary marks it only if the definition differs.
                if (rebuilt.Contains(key))
                {
                    if (old.Definition != obj.Definition) summary.Add("~ " + key);

                    // A child of a rebuilt parent is dropped with the parent.
                    if (old.Parent is not { } parent || !rebuilt.Contains(parent))
                    {
                        // A child of a rebuilt parent gets no separate drop, because the parent's
                        // drop takes it along.
                        Drop(key, old.Drop);
                    }
                    CreateObject(obj);
                    continue;
                }

                // A changed definition that reaches this point was not rebuilt. It is replaceable,
                // an extension, or owned by repeatable scripts on both sides.
                if (old.Definition != obj.Definition)
                {
                    if (Owned(obj) || Owned(old))
                    {
                        // Recreating it as well would either overwrite the definition the file just wrote,
                        // or - where only the other side is a file - run the same statement twice per migration.
                        warnings.Add(key + " is defined by a repeatable script, so it is not part of the change; edit the repeatable instead.");
                        continue;
                    }

                    // An extension keeps its identity; only its schema and version are altered.
                    if (obj.Kind == "extension")
                    {
                        summary.Add("~ " + key);
                        Extension(old, obj);
                        continue;
                    }

                    summary.Add("~ " + key);
                    // A replaceable object is created again from its new definition, with no drop.
                    CreateObject(obj);
                }
            }
        }

        // Function bodies are not checked while the script runs, so a function may name
        // objects that are created after it.
        private void CreateObject(PgObject obj)
        {
            // Recording the key makes Kept false for this object, so its comments and grants are
            // emitted again.
            created.Add(obj.Key);
            // One function or procedure is enough to turn off body checks for the whole script.
            createsFunctions |= obj.Kind is "function" or "procedure";
            Create(obj.Key, obj.Create);
        }

        // An extension's definition is `name|schema|version`; a new schema or a new version
        // is altered in place.
        private void Extension(PgObject old, PgObject now)
        {
            // Index 1 is the schema and index 2 is the version, following the
            // `name|schema|version` layout.
            var oldParts = old.Definition.Split('|');
            var newParts = now.Definition.Split('|');
            // The name is the key without its "extension " prefix, so "extension foo" gives "foo".
            var name = old.Key["extension ".Length..];

            if (oldParts[1] != newParts[1])
            {
                // The schema move and the version update are separate steps with the same key, so
                // they run in that emission order.
                Create(now.Key, $"ALTER EXTENSION {name} SET SCHEMA {Sql.Ident(newParts[1])};");
            }

            if (oldParts[2] != newParts[2])
            {
                // The new version must be available on the server.
                Create(now.Key, $"ALTER EXTENSION {name} UPDATE TO {Sql.Literal(newParts[2])};");
                // The warning repeats both versions so the operator can check the server before
                // the script runs.
                warnings.Add($"extension {name}: updated from {oldParts[2]} to {newParts[2]}; the version must be installed on the server.");
            }
        }

        // --------------------------------------------------------------- types and tables

        private void Enums()
        {
            // Handles new, extended, rebuilt and dropped enum types in the target.
            foreach (var (key, now) in target.Enums)
            {
                // Labels are joined exactly as the model stores them, with no quoting added here.
                var create = $"CREATE TYPE {now.Name} AS ENUM ({string.Join(", ", now.Labels)});";
                if (!source.Enums.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    created.Add(key);
                    Create(key, create);
                    continue;
                }
                // An identical label list produces no steps.
                if (old.Labels.SequenceEqual(now.Labels, StringComparer.Ordinal))
                    continue;

                summary.Add($"~ {key}: ({string.Join(", ", old.Labels)}) -> ({string.Join(", ", now.Labels)})");

                // Example: old [a, c] and now [a, b, c] give ADD VALUE b AFTER a. Old [b] and now
                // [a, b] give ADD VALUE a BEFORE b. With no old labels, no position is given.
                if (Added(old.Labels, now.Labels))
                {
                    // Each new value is placed after its predecessor, or before the first old value.
                    for (var i = 0; i < now.Labels.Count; i++)
                    {
                        if (old.Labels.Contains(now.Labels[i], StringComparer.Ordinal)) continue;

                        var place = i > 0 ? " AFTER " + now.Labels[i - 1]
                            : old.Labels.Count > 0 ? " BEFORE " + old.Labels[0]
                            : string.Empty;
                        Create(key, $"ALTER TYPE {now.Name} ADD VALUE {now.Labels[i]}{place};");
                    }
                    // The warning applies to every extended enum, whether or not later statements
                    // use the new values.
                    warnings.Add(key + ": a value added with ALTER TYPE ... ADD VALUE cannot be used in the same transaction; if later statements use it, mark the change !notx or move them to another change.");
                }
                else if (rebuilt.Contains(key))
                {
                    // Rebuilds only put the enum in rebuilt when nothing uses it, so it can be
                    // dropped in region 0 and created again.
                    Drop(key, "DROP TYPE IF EXISTS " + old.Name + ";");
                    created.Add(key);
                    Create(key, create);
                }
                else
                {
                    // Removing or reordering labels on an enum that is still used produces only a
                    // warning and no SQL.
                    warnings.Add(key + ": PostgreSQL cannot remove or reorder enum values while columns use the type. Create a new type, convert the columns (ALTER COLUMN ... TYPE new USING col::text::new) and drop the old one.");
                }
            }

            // Removed enums go to the late region and run after every create.
            foreach (var (key, obj) in source.Enums.Where(e => !target.Enums.ContainsKey(e.Key)))
            {
                summary.Add("- " + key);
                Drop(key, "DROP TYPE IF EXISTS " + obj.Name + ";", late: true);
            }
        }

        /// <summary>
        /// Builds the full CREATE DOMAIN statement, with each named constraint on its own indented
        /// line.
        /// </summary>
        private static string DomainSql(PgDomain d) =>
            $"CREATE DOMAIN {d.Name} AS {d.BaseType}"
            + (d.Collation is null ? string.Empty : " COLLATE " + d.Collation)
            + (d.Default is null ? string.Empty : " DEFAULT " + d.Default)
            + (d.NotNull ? " NOT NULL" : string.Empty)
            + string.Concat(d.Constraints.Select(c => "\n    CONSTRAINT " + c.Name + " " + c.Definition))
            + ";";

        /// <summary>
        /// Handles new domains, base type or collation changes, in-place alterations and removals.
        /// </summary>
        private void Domains()
        {
            foreach (var (key, now) in target.Domains)
            {
                if (!source.Domains.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    created.Add(key);
                    Create(key, DomainSql(now));
                    continue;
                }

                // The summary shows the base type change, even when only the collation differs.
                if (old.BaseType != now.BaseType || old.Collation != now.Collation)
                {
                    // The base type cannot be altered while columns use the domain.
                    summary.Add($"~ {key}: {old.BaseType} -> {now.BaseType}");
                    if (rebuilt.Contains(key))
                    {
                        Drop(key, "DROP DOMAIN IF EXISTS " + old.Name + ";");
                        created.Add(key);
                        Create(key, DomainSql(now));
                    }
                    else
                    {
                        warnings.Add(key + ": PostgreSQL cannot change a domain's base type while columns use it. Create a new domain, convert the columns and drop the old one.");
                    }
                    continue;
                }

                // Set when any in-place alteration is emitted, so the domain gets one summary
                // line.
                var any = false;

                if (old.Default != now.Default)
                {
                    // A null default in the target drops the default; any other value replaces it.
                    Create(key, now.Default is null ? "ALTER DOMAIN " + now.Name + " DROP DEFAULT;" : $"ALTER DOMAIN {now.Name} SET DEFAULT {now.Default};");
                    any = true;
                }
                if (old.NotNull != now.NotNull)
                {
                    Create(key, $"ALTER DOMAIN {now.Name} {(now.NotNull ? "SET" : "DROP")} NOT NULL;");
                    any = true;
                }
                // Constraint drops are emitted before constraint adds with the same key, so
                // emission order runs every DROP CONSTRAINT ahead of every ADD CONSTRAINT.
                foreach (var constraint in old.Constraints.Where(c => !now.Constraints.Contains(c)))
                {
                    Create(key, $"ALTER DOMAIN {now.Name} DROP CONSTRAINT IF EXISTS {constraint.Name};");
                    any = true;
                }
                foreach (var constraint in now.Constraints.Where(c => !old.Constraints.Contains(c)))
                {
                    Create(key, $"ALTER DOMAIN {now.Name} ADD CONSTRAINT {constraint.Name} {constraint.Definition};");
                    any = true;
                }
                if (any) summary.Add("~ " + key);
            }

            // Removed domains go to the late region.
            foreach (var (key, obj) in source.Domains.Where(d => !target.Domains.ContainsKey(d.Key)))
            {
                summary.Add("- " + key);
                Drop(key, "DROP DOMAIN IF EXISTS " + obj.Name + ";", late: true);
            }
        }

        /// <summary>
        /// Handles new, changed and removed composite types.
        /// </summary>
        private void Composites()
        {
            foreach (var (key, now) in target.Composites)
            {
                if (!source.Composites.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    created.Add(key);
                    // A new composite lists its attributes as "name type" pairs.
                    Create(key, $"CREATE TYPE {now.Name} AS ({string.Join(", ", now.Attributes.Select(a => a.Name + " " + a.Type))});");
                    continue;
                }

                // Attributes are dropped, added and retyped in place with one ALTER TYPE.
                var commands = new List<string>();
                // Attributes are matched by name. Old (a int, b text) and now (a bigint, c text)
                // give DROP ATTRIBUTE b, ADD ATTRIBUTE c text and ALTER ATTRIBUTE a TYPE bigint,
                // so a renamed attribute becomes a drop plus an add.
                commands.AddRange(old.Attributes.Where(o => now.Attributes.All(n => n.Name != o.Name)).Select(o => "DROP ATTRIBUTE " + o.Name));
                commands.AddRange(now.Attributes.Where(n => old.Attributes.All(o => o.Name != n.Name)).Select(n => "ADD ATTRIBUTE " + n.Name + " " + n.Type));
                commands.AddRange(now.Attributes.Where(n => old.Attributes.Any(o => o.Name == n.Name && o.Type != n.Type)).Select(n => "ALTER ATTRIBUTE " + n.Name + " TYPE " + n.Type));
                if (commands.Count > 0)
                {
                    summary.Add("~ " + key);
                    // All attribute commands go into one ALTER TYPE, separated by commas.
                    Create(key, $"ALTER TYPE {now.Name} {string.Join(", ", commands)};");
                }
            }

            // Removed composites go to the late region.
            foreach (var (key, obj) in source.Composites.Where(c => !target.Composites.ContainsKey(c.Key)))
            {
                summary.Add("- " + key);
                Drop(key, "DROP TYPE IF EXISTS " + obj.Name + ";", late: true);
            }
        }

        /// <summary>
        /// Handles new, altered and removed sequences and their column ownership.
        /// </summary>
        private void Sequences()
        {
            foreach (var (key, now) in target.Sequences)
            {
                if (!source.Sequences.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    created.Add(key);
                    // Every setting is written out in full, so the new sequence does not depend on
                    // server defaults.
                    Create(key, $"CREATE SEQUENCE {now.Name} AS {now.Type} START WITH {now.Start} INCREMENT BY {now.Increment} MINVALUE {now.Min} MAXVALUE {now.Max} CACHE {now.Cache}{(now.Cycle ? " CYCLE" : string.Empty)};");
                    // The owning column must exist first, so ownership is set in the SequenceOwner
                    // phase, or later if the graph puts the sequence later.
                    if (now.OwnedBy is not null)
                    {
                        // Ownership is set once the owning column exists.
                        Create(key, $"ALTER SEQUENCE {now.Name} OWNED BY {now.OwnedBy};", Phase.SequenceOwner);
                    }
                    continue;
                }

                // Only settings that differ are added. For example, a new increment and cache give
                // "INCREMENT BY 2 CACHE 10" in a single ALTER SEQUENCE.
                var alteration = new List<string>();
                if (old.Type != now.Type) alteration.Add("AS " + now.Type);
                if (old.Start != now.Start) alteration.Add("START WITH " + now.Start);
                if (old.Increment != now.Increment) alteration.Add("INCREMENT BY " + now.Increment);
                if (old.Min != now.Min) alteration.Add("MINVALUE " + now.Min);
                if (old.Max != now.Max) alteration.Add("MAXVALUE " + now.Max);
                if (old.Cache != now.Cache) alteration.Add("CACHE " + now.Cache);
                if (old.Cycle != now.Cycle) alteration.Add(now.Cycle ? "CYCLE" : "NO CYCLE");
                if (alteration.Count > 0)
                {
                    Create(key, $"ALTER SEQUENCE {now.Name} {string.Join(' ', alteration)};");
                }

                // An ownership change releases the old owner at the very start and assigns the new
                // one in the SequenceOwner phase.
                if (old.OwnedBy != now.OwnedBy)
                {
                    // A column can own only one sequence: release the old one before taking the new one.
                    if (old.OwnedBy is not null) DropFirst("ALTER SEQUENCE " + now.Name + " OWNED BY NONE;");
                    // A null new owner only releases the old one.
                    if (now.OwnedBy is not null) Create(key, $"ALTER SEQUENCE {now.Name} OWNED BY {now.OwnedBy};", Phase.SequenceOwner);
                }

                // An ownership change alone still counts as a change to the sequence.
                if (alteration.Count > 0 || old.OwnedBy != now.OwnedBy) summary.Add("~ " + key);
            }

            // Removed sequences go to the late region.
            foreach (var (key, obj) in source.Sequences.Where(s => !target.Sequences.ContainsKey(s.Key)))
            {
                summary.Add("- " + key);
                Drop(key, "DROP SEQUENCE IF EXISTS " + obj.Name + ";", late: true);
            }
        }

        // A table reshapes when a column goes, other than by a rename, or changes its type
        // or collation.
        private static bool Reshapes(PgTable old, PgTable now)
        {
            // Example: a column changing from int to bigint reshapes the table. An added column
            // does not, and neither does a removed column that is matched as a rename.
            var renames = Renames(old, now);
            return old.Columns.Any(c => now.Columns.All(n => n.Name != c.Name) && !renames.ContainsKey(c.Name))
                || old.Columns.Any(c => now.Columns.FirstOrDefault(n => n.Name == c.Name) is { } n && (n.Type != c.Type || n.Collation != c.Collation));
        }

        // A column that disappears and another that appears are taken to be one rename only
        // when they are the same column in every respect but the name. Anything else
        // is a drop and an add, and says so.
        private static Dictionary<string, string> Renames(PgTable old, PgTable now)
        {
            // Columns are compared by name: gone exist only in the old table, arrived only in the
            // new one.
            var gone = old.Columns.Where(c => now.Columns.All(n => n.Name != c.Name)).ToList();
            var arrived = now.Columns.Where(c => old.Columns.All(o => o.Name != c.Name)).ToList();
            var renames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var column in gone)
            {
                var shape = column.Shape;
                var matches = arrived.Where(c => c.Shape == shape).ToList();
                // A rename is taken only when exactly one gone column and exactly one arrived
                // column share a shape. Old (a int, b text) and now (a int, c text) map b to c.
                // Two gone columns with the same shape give no rename.
                if (matches.Count == 1 && gone.Count(c => c.Shape == shape) == 1) renames[column.Name] = matches[0].Name;
            }
            // The map goes from the old column name to the new one.
            return renames;
        }

        /// <summary>
        /// Handles new, altered and removed tables.
        /// </summary>
        private void Tables()
        {
            foreach (var (key, now) in target.Tables)
            {
                if (!source.Tables.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    CreateTable(now);
                    continue;
                }

                // Every table present on both sides goes through AlterTable, which returns early
                // only for a partitioning change.
                AlterTable(old, now);
            }

            foreach (var (key, old) in source.Tables.Where(t => !target.Tables.ContainsKey(t.Key)))
            {
                summary.Add("- " + key);
                // A removed foreign table does not count as data loss; any other removed table
                // does.
                if (old.Kind != 'f') Loss("drops " + key + " and its rows");

                // A partition that leaves with its parent is already gone with the parent.
                if (old.PartitionOf is null || target.Tables.ContainsKey("table " + old.PartitionOf))
                {
                    // A partition is dropped on its own only when its parent table survives. If
                    // the parent goes too, the parent's drop removes it.
                    Drop(key, $"DROP {(old.Kind == 'f' ? "FOREIGN TABLE" : "TABLE")} IF EXISTS {old.Name};");
                }
            }
        }

        /// <summary>
        /// Builds the CREATE statement and any follow-up column, security and replica identity
        /// settings as one create step.
        /// </summary>
        private void CreateTable(PgTable t)
        {
            // Marking the table as created makes Kept false for it, so its comments and grants are
            // emitted.
            created.Add(t.Key);

            // Persistence 'u' means unlogged. The prefix is used only for regular tables and
            // partitions.
            var unlogged = t.Persistence == 'u' ? "UNLOGGED " : string.Empty;
            var columns = t.Columns.Select(c => c.Definition()).ToList();

            var ddl = new StringBuilder();
            // A foreign table takes a column list, optional inheritance and a server clause, and
            // none of the partitioning, storage option or tablespace clauses below.
            if (t.Kind == 'f')
            {
                ddl.Append($"CREATE FOREIGN TABLE {t.Name} (\n    {string.Join(",\n    ", columns)})");
                if (t.Parents.Count > 0) ddl.Append($"\nINHERITS ({string.Join(", ", t.Parents)})");
                ddl.Append($"\nSERVER {t.ForeignServer}{t.ForeignOptions}");
            }
            else if (t.PartitionOf is { } parent)
            {
                ddl.Append($"CREATE {unlogged}TABLE {t.Name} PARTITION OF {parent}");
                // A partition includes a column list only when the model gives it columns;
                // otherwise it takes its columns from the parent.
                if (columns.Count > 0) ddl.Append($" (\n    {string.Join(",\n    ", columns)})");
                ddl.Append($"\n{t.Bound}");
            }
            else
            {
                // A table with no columns still needs the empty parentheses.
                ddl.Append(columns.Count == 0 ? $"CREATE {unlogged}TABLE {t.Name} ()"
                    : $"CREATE {unlogged}TABLE {t.Name} (\n    {string.Join(",\n    ", columns)})");
                if (t.Parents.Count > 0) ddl.Append($"\nINHERITS ({string.Join(", ", t.Parents)})");
            }
            if (t.Kind != 'f')
            {
                if (t.PartitionKey is { } key) ddl.Append($"\nPARTITION BY {key}");
                if (t.Options is { } opts) ddl.Append($"\nWITH ({opts})");
                if (t.Tablespace is { } ts) ddl.Append($"\nTABLESPACE {ts}");
            }
            ddl.Append(';');

            // Column settings can only be made after the column exists.
            foreach (var column in t.Columns)
            {
                // These statements are appended to the same step after the CREATE, so they always
                // run once the columns exist.
                if (column.Storage is { } storage) ddl.Append($"\nALTER TABLE {t.Name} ALTER COLUMN {Sql.Ident(column.Name)} SET STORAGE {storage};");
                if (column.Options is { } options) ddl.Append($"\nALTER TABLE {t.Name} ALTER COLUMN {Sql.Ident(column.Name)} SET ({options});");
            }

            // Row level security settings are appended in the same way, after the table exists.
            if (t.Rls) ddl.Append($"\nALTER TABLE {t.Name} ENABLE ROW LEVEL SECURITY;");
            if (t.ForceRls) ddl.Append($"\nALTER TABLE {t.Name} FORCE ROW LEVEL SECURITY;");

            Create(t.Key, ddl.ToString());
            // A non-default replica identity is a separate step in the ReplicaIdentity phase,
            // which may refer to an index created in an earlier phase.
            if (t.ReplicaIdentity != "DEFAULT")
                Create(t.Key, $"ALTER TABLE {t.Name} REPLICA IDENTITY {t.ReplicaIdentity};", ReplicaIdentity);
        }

        /// <summary>
        /// Alters a table that exists on both sides, collecting a short list of changes for one
        /// summary line, and then moves on to its columns.
        /// </summary>
        private void AlterTable(PgTable old, PgTable now)
        {
            var table = now.Name;
            var key = now.Key;
            var changes = new List<string>();

            // A change of table kind or partition key produces only a summary and a warning. The
            // early return also skips every column change for the table.
            if (old.Kind != now.Kind || old.PartitionKey != now.PartitionKey)
            {
                summary.Add($"~ {key}: partitioning {old.PartitionKey ?? "none"} -> {now.PartitionKey ?? "none"}");
                warnings.Add(key + ": PostgreSQL cannot change how a table is partitioned in place. Create a new table partitioned the new way, copy the rows, and swap the names.");
                return;
            }
            if (old.Persistence != now.Persistence)
            {
                // Persistence changes are switched with SET LOGGED or SET UNLOGGED.
                Alter($"ALTER TABLE {table} SET {(now.Persistence == 'u' ? "UNLOGGED" : "LOGGED")};");
                changes.Add(now.Persistence == 'u' ? "unlogged" : "logged");
            }
            if (old.Options != now.Options)
            {
                // Here before and after are local option dictionaries that hide the Graph fields
                // of the same names within this block.
                var before = Options(old.Options);
                var after = Options(now.Options);
                var gone = before.Keys.Where(k => !after.ContainsKey(k)).ToList();
                // Removed keys are reset and the whole new option string is set. Old
                // "fillfactor=70, autovacuum_enabled=false" and now "fillfactor=80" give RESET
                // (autovacuum_enabled) followed by SET (fillfactor=80).
                if (gone.Count > 0) Alter($"ALTER TABLE {table} RESET ({string.Join(", ", gone)});");
                if (after.Count > 0) Alter($"ALTER TABLE {table} SET ({now.Options});");
                changes.Add("options (" + now.Options + ")");
            }
            if (old.Tablespace != now.Tablespace)
            {
                // A null tablespace moves the table back to pg_default.
                Alter($"ALTER TABLE {table} SET TABLESPACE {now.Tablespace ?? "pg_default"};");
                changes.Add("tablespace " + (now.Tablespace ?? "pg_default"));
            }
            // Inheritance is removed before any other drop and added once the parent exists.
            foreach (var parent in old.Parents.Except(now.Parents))
            {
                // DropFirst puts NO INHERIT in the drop region at phase First, and because that
                // region sorts phases in descending order it runs before every other drop.
                DropFirst($"ALTER TABLE {table} NO INHERIT {parent};");
                changes.Add("no inherit " + parent);
            }
            foreach (var parent in now.Parents.Except(old.Parents))
            {
                // New inheritance uses the Partition phase, or later if the graph puts the table
                // later.
                Alter($"ALTER TABLE {table} INHERIT {parent};", Phase.Partition);
                changes.Add("inherit " + parent);
            }
            // Detach from the old parent first, attach to the new one once it exists.
            if (old.PartitionOf != now.PartitionOf || old.Bound != now.Bound)
            {
                // Detaching is needed only when the old parent still exists; if the parent is
                // dropped, the partition goes with it.
                if (old.PartitionOf is { } previous && target.Tables.ContainsKey("table " + previous))
                {
                    DropFirst($"ALTER TABLE {previous} DETACH PARTITION {table};");
                }
                if (now.PartitionOf is { } next)
                {
                    // Attaching uses the new bound in the Partition phase; a bound change on the
                    // same parent gives a detach followed by an attach.
                    Alter($"ALTER TABLE {next} ATTACH PARTITION {table} {now.Bound};", Phase.Partition);
                }
                changes.Add(now.PartitionOf is null ? "detached" : "partition of " + now.PartitionOf + " " + now.Bound);
            }
            // Foreign server and option changes produce only a warning.
            if (old.ForeignServer != now.ForeignServer || old.ForeignOptions != now.ForeignOptions)
            {
                // OPTIONS cannot be reproduced from this catalog row safely, so it is flagged.
                warnings.Add(key + ": the foreign server or options changed; adjust them with ALTER FOREIGN TABLE ... OPTIONS (SET ...) by hand.");
            }
            if (old.Rls != now.Rls)
            {
                Alter($"ALTER TABLE {table} {(now.Rls ? "ENABLE" : "DISABLE")} ROW LEVEL SECURITY;");
                changes.Add(now.Rls ? "row level security on" : "row level security off");
            }
            if (old.ForceRls != now.ForceRls) Alter($"ALTER TABLE {table} {(now.ForceRls ? "FORCE" : "NO FORCE")} ROW LEVEL SECURITY;");
            // The replica identity change uses the ReplicaIdentity phase, like in CreateTable.
            if (old.ReplicaIdentity != now.ReplicaIdentity)
            {
                Alter($"ALTER TABLE {table} REPLICA IDENTITY {now.ReplicaIdentity};", ReplicaIdentity);
                changes.Add("replica identity " + now.ReplicaIdentity.ToLowerInvariant());
            }

            // All table-level changes are joined into one summary line, such as "~ table x:
            // unlogged, tablespace ts".
            if (changes.Count > 0) summary.Add("~ " + key + ": " + string.Join(", ", changes));

            // Column changes follow the table-level ones, but their steps are ordered by phase,
            // depth and emission index like any other step.
            Columns(old, now);

            // Every alteration is a create step keyed by the table. The optional phase can only
            // place it later than the table's own phase.
            void Alter(string sql, int? phase = null) => Create(key, sql, phase);
        }

        /// <summary>
        /// Handles renamed, dropped, added and changed columns of one table, and then resets
        /// defaults on tables that depend on rebuilt objects.
        /// </summary>
        private void Columns(PgTable old, PgTable now)
        {
            var key = now.Key;
            var table = now.Name;
            // These are the same renames that Reshapes saw, so a matched rename never reshapes the
            // table.
            var renames = Renames(old, now);

            // Renames first, so that an added column does not collide with a name that is about to go.
            foreach (var (from, to) in renames)
            {
                // Both names go through Sql.Ident when they are written into the statement.
                Alter($"ALTER TABLE {table} RENAME COLUMN {Sql.Ident(from)} TO {Sql.Ident(to)};");
                summary.Add($"~ column {table}.{from} renamed to {to}");
                // Each rename also gets a warning, because it is only inferred from matching
                // shapes.
                warnings.Add($"{table}: column {from} was replaced by {to} with the same definition; scripted as a rename. If it really is a new column, replace the rename with DROP/ADD.");
            }

            // Dropped columns are drop steps placed by the table's source phase and depth, and
            // each one flags data loss.
            foreach (var column in old.Columns.Where(c => now.Columns.All(n => n.Name != c.Name) && !renames.ContainsKey(c.Name)))
            {
                Drop(key, $"ALTER TABLE {table} DROP COLUMN IF EXISTS {Sql.Ident(column.Name)};");
                summary.Add("- column " + table + "." + column.Name);
                Loss("drops column " + table + "." + column.Name);
            }

            // Rename targets are left out here, since the rename already brings them into the
            // table.
            foreach (var column in now.Columns.Where(c => old.Columns.All(o => o.Name != c.Name) && !renames.ContainsValue(c.Name)))
            {
                Alter($"ALTER TABLE {table} ADD COLUMN {column.Definition()};");
                summary.Add("+ column " + table + "." + column.Name + " " + column.Type);

                // An identity value of 0 means the column is not an identity column, so only a
                // plain NOT NULL column without a default is warned about.
                if (column.NotNull && column.Default is null && column.Identity == 0)
                {
                    warnings.Add(table + ": column " + column.Name + " is NOT NULL without a default; adding it fails if the table has rows. Add a default, or add it nullable, fill it, then SET NOT NULL.");
                }
            }

            // Compares each column that existed before under the same name.
            foreach (var column in now.Columns)
            {
                // Maps a new name back to its old name through the renames, falling back to the
                // same name.
                var fromName = renames.FirstOrDefault(r => r.Value == column.Name).Key ?? column.Name;
                // New columns and rename targets are skipped, so a renamed column gets no further
                // alterations here.
                if (old.Columns.FirstOrDefault(c => c.Name == fromName) is not { } previous || renames.ContainsValue(column.Name)) continue;

                var alter = "ALTER TABLE " + table + " ALTER COLUMN " + Sql.Ident(column.Name);
                var what = new List<string>();

                // A change of the generated kind, or of the expression of a generated column,
                // which the model stores as its default, produces only a warning.
                if (previous.Generated != column.Generated || (column.Generated != 0 && previous.Default != column.Default))
                {
                    warnings.Add(table + ": the generated expression of column " + column.Name + " changed; PostgreSQL cannot change it in place on every version. Drop and re-add the column (and anything that uses it), or on PostgreSQL 17+ use ALTER COLUMN ... SET EXPRESSION AS (...).");
                    what.Add("generated expression");
                }

                // Where the type changes, an old default is dropped first and the new one set
                // after the type change, so it never has to follow the old type.
                var typeRewrites = previous.Type != column.Type || previous.Collation != column.Collation;
                // A plain default that changes is set at the end, after any type change and
                // identity edits.
                var defaultLast = column.Generated == 0 && previous.Generated == 0 && previous.Default != column.Default;

                // Identity is dropped before the type change and any new default.
                if (previous.Identity != 0 && column.Identity == 0) { Alter(alter + " DROP IDENTITY;"); what.Add("identity dropped"); }
                // The old default is dropped here whether or not it changes; defaultLast then sets
                // the new one, if present, after the type change.
                if (typeRewrites && previous.Default is not null && previous.Generated == 0)
                {
                    // Example: int to bigint with an unchanged default 0 gives DROP DEFAULT, then
                    // TYPE bigint USING col::bigint, then SET DEFAULT 0.
                    Alter(alter + " DROP DEFAULT;");
                    defaultLast |= column.Default is not null;
                }
                // The USING clause casts the existing values to the new type by name.
                if (typeRewrites) { Alter($"{alter} TYPE {column.Type}{(column.Collation is null ? string.Empty : " COLLATE " + column.Collation)} USING {Sql.Ident(column.Name)}::{column.Type};"); what.Add(previous.Type + " -> " + column.Type); }
                // SET NOT NULL comes after the type change, while DROP NOT NULL comes near the end
                // of the column's steps.
                if (!previous.NotNull && column.NotNull) { Alter(alter + " SET NOT NULL;"); what.Add("not null"); }

                if (previous.Identity == 0 && column.Identity != 0)
                {
                    // Identity kind 'a' becomes GENERATED ALWAYS and any other value becomes BY
                    // DEFAULT; identity options go in parentheses.
                    Alter($"{alter} ADD GENERATED {(column.Identity == 'a' ? "ALWAYS" : "BY DEFAULT")} AS IDENTITY{(column.IdentityOptions is null ? string.Empty : " (" + column.IdentityOptions + ")")};");
                    what.Add("identity");
                }
                else if (previous.Identity != 0 && column.Identity != 0)
                {
                    var idEdits = new List<string>();
                    // A kind change and option changes are joined into one ALTER COLUMN statement.
                    if (previous.Identity != column.Identity) idEdits.Add("SET GENERATED " + (column.Identity == 'a' ? "ALWAYS" : "BY DEFAULT"));
                    // Options are compared only when the new column has options; a null new value
                    // leaves the existing options alone.
                    if (previous.IdentityOptions != column.IdentityOptions && column.IdentityOptions is not null)
                        idEdits.AddRange(IdentitySets(previous.IdentityOptions, column.IdentityOptions));
                    if (idEdits.Count > 0) { Alter(alter + " " + string.Join(' ', idEdits) + ";"); what.Add("identity options"); }
                }

                if (defaultLast)
                {
                    // With a null new default, the default is dropped instead of set.
                    Alter(column.Default is null ? alter + " DROP DEFAULT;" : alter + " SET DEFAULT " + column.Default + ";");
                    what.Add(column.Default is null ? "default dropped" : "default " + column.Default);
                }
                if (previous.NotNull && !column.NotNull) { Alter(alter + " DROP NOT NULL;"); what.Add("null"); }

                // A null storage means the column's default storage is restored; the summary shows
                // it in lower case.
                if (previous.Storage != column.Storage) { Alter(alter + " SET STORAGE " + (column.Storage ?? column.DefaultStorage) + ";"); what.Add("storage " + (column.Storage ?? column.DefaultStorage).ToLowerInvariant()); }
                if (previous.Options != column.Options)
                {
                    // Option keys that are missing from the new column are reset, and then the
                    // full new option string is set.
                    var gone = Options(previous.Options).Keys.Where(k => !Options(column.Options).ContainsKey(k)).ToList();
                    if (gone.Count > 0) Alter(alter + " RESET (" + string.Join(", ", gone) + ");");
                    if (column.Options is not null) Alter(alter + " SET (" + column.Options + ");");
                    what.Add("options");
                }

                // Each changed column gets one summary line listing what changed.
                if (what.Count > 0) summary.Add($"~ column {table}.{column.Name}: {string.Join(", ", what)}");
            }

            // An unchanged default on a table that depends on a rebuilt object is dropped before
            // the rebuild and set again after it.
            if (old.Columns.Any(c => c.Default is not null) && before.DependsOnAny(key, rebuilt))
            {
                // Only plain, unchanged defaults are handled. Each one is dropped under the old
                // table name in the drop region and set again in the create region, around the
                // rebuild of whatever the table depends on.
                foreach (var column in old.Columns.Where(c => c.Default is not null && c.Generated == 0 && now.Columns.Any(n => n.Name == c.Name && n.Default == c.Default)))
                {
                    var oldTable = old.Name;
                    Drop(key, $"ALTER TABLE {oldTable} ALTER COLUMN {Sql.Ident(column.Name)} DROP DEFAULT;");
                    Alter($"ALTER TABLE {table} ALTER COLUMN {Sql.Ident(column.Name)} SET DEFAULT {column.Default};");
                }
            }

            // Column steps always use the table's own create phase.
            void Alter(string sql) => Create(key, sql);
        }

        /// <summary>
        /// Yields SET clauses for identity options that differ. Old "START WITH 1 INCREMENT BY 1
        /// CACHE 1" and now "START WITH 1 INCREMENT BY 5 CACHE 1" yield only "SET INCREMENT BY 5".
        /// </summary>
        private static IEnumerable<string> IdentitySets(string? old, string now)
        {
            // Old options are keyed by keyword, so each keyword in the new options is compared
            // against its old text as a whole.
            var previous = IdentityOptionRegex().Matches(old ?? string.Empty).ToDictionary(m => m.Groups["k"].Value, m => m.Value, StringComparer.Ordinal);
            foreach (Match element in IdentityOptionRegex().Matches(now))
            {
                if (!previous.TryGetValue(element.Groups["k"].Value, out var was) || was != element.Value)
                    yield return element.Groups["k"].Value == "CYCLE" ? "SET CYCLE" : "SET " + element.Value;
            }
            // SET NO CYCLE is yielded when the old text contains CYCLE anywhere and the new text
            // has no " CYCLE".
            if ((old?.Contains("CYCLE", StringComparison.Ordinal) ?? false) && !now.Contains(" CYCLE", StringComparison.Ordinal))
                yield return "SET NO CYCLE";
        }

        // One identity option, by keyword.
        [GeneratedRegex(@"(?<k>START WITH|INCREMENT BY|MINVALUE|MAXVALUE|CACHE) -?\d+|(?<k>(?<!NO )CYCLE)$")]
        private static partial Regex IdentityOptionRegex();

        // Storage options as `key=value, key=value`.
        private static Dictionary<string, string> Options(string? options) =>
            (options ?? string.Empty).Split(", ", StringSplitOptions.RemoveEmptyEntries)
                .Select(o => o.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty, StringComparer.Ordinal);

        // -------------------------------------------------------- publications

        private static string PublicationSql(PgPublication p) =>
            $"CREATE PUBLICATION {p.Name}" + (p.AllTables ? " FOR ALL TABLES" : p.Tables.Count > 0 ? " FOR TABLE " + string.Join(", ", p.Tables) : string.Empty)
            + $" WITH (publish = {Sql.Literal(p.Publish)});";

        /// <summary>
        /// Handles new, changed and removed publications.
        /// </summary>
        private void Publications()
        {
            foreach (var (key, now) in target.Publications)
            {
                // A new publication is created whole, with its table list or ALL TABLES and its
                // publish setting.
                if (!source.Publications.TryGetValue(key, out var old))
                {
                    summary.Add("+ " + key);
                    created.Add(key);
                    Create(key, PublicationSql(now));
                }
                else if (old.AllTables != now.AllTables || old.Publish != now.Publish || !old.Tables.SequenceEqual(now.Tables))
                {
                    summary.Add("~ " + key);
                    // A change between ALL TABLES and a table list drops and recreates the
                    // publication instead of altering it.
                    if (old.AllTables != now.AllTables)
                    {
                        // Switching between ALL TABLES and a table list needs a new publication.
                        Drop(key, "DROP PUBLICATION IF EXISTS " + old.Name + ";");
                        created.Add(key);
                        Create(key, PublicationSql(now));
                        continue;
                    }
                    // A publish change is altered in place with its value written as a literal.
                    if (old.Publish != now.Publish) Create(key, $"ALTER PUBLICATION {now.Name} SET (publish = {Sql.Literal(now.Publish)});");

                    // A table that is dropped leaves the publication with it.
                    var gone = old.Tables.Except(now.Tables).Where(t => target.Tables.ContainsKey("table " + t)).ToList();
                    // Added tables are attached in the publication's create phase, after the
                    // tables are created.
                    var added = now.Tables.Except(old.Tables).ToList();
                    // Removed tables leave the publication in the DropFirst position, before any
                    // table drop runs.
                    if (gone.Count > 0) DropFirst($"ALTER PUBLICATION {now.Name} DROP TABLE {string.Join(", ", gone)};");
                    if (added.Count > 0) Create(key, $"ALTER PUBLICATION {now.Name} ADD TABLE {string.Join(", ", added)};");
                }
            }

            foreach (var (key, obj) in source.Publications.Where(p => !target.Publications.ContainsKey(p.Key)))
            {
                summary.Add("- " + key);
                // Removed publications are ordinary drops, not late ones.
                Drop(key, "DROP PUBLICATION IF EXISTS " + obj.Name + ";");
            }
        }

        /// <summary>
        /// True when the owner exists on both sides and this run neither creates nor rebuilds it,
        /// so its existing comments and grants stay in place. A recreated object does not keep
        /// them.
        /// </summary>
        private bool Kept(string owner) => !created.Contains(owner) && !rebuilt.Contains(owner) && Exists(source, owner) && Exists(target, owner);

        /// <summary>
        /// "schema public" is always treated as existing; any other key must be present in one of
        /// the model's collections.
        /// </summary>
        private static bool Exists(PostgreSqlModel m, string key) =>
            key == "schema public" || m.Objects.ContainsKey(key) || m.Tables.ContainsKey(key) || m.Sequences.ContainsKey(key)
            || m.Enums.ContainsKey(key) || m.Domains.ContainsKey(key) || m.Composites.ContainsKey(key) || m.Publications.ContainsKey(key);

        /// <summary>
        /// The column text from a comment key or grant is compared with each target column name
        /// passed through Sql.Ident.
        /// </summary>
        private bool ColumnKept(string owner, string column) =>
            target.Tables.TryGetValue(owner, out var t) && t.Columns.Any(c => Sql.Ident(c.Name) == column);

        /// <summary>
        /// Emits comment changes and grant or revoke changes, plus default privilege changes, each
        /// in its own fixed phase.
        /// </summary>
        private void CommentsAndGrants()
        {
            foreach (var (key, (owner, comment)) in target.Comments)
            {
                // A comment is written when it is new, when its text changed, or when its owner is
                // created or rebuilt here.
                if (!source.Comments.TryGetValue(key, out var had) || had.Comment != comment || !Kept(owner))
                {
                    // Comments are skipped when the owner is missing from the target, because the
                    // statement would have no object to apply to.
                    if (Exists(target, owner))
                    {
                        // The Comments phase puts comment statements after the objects they
                        // describe.
                        Create(owner, $"COMMENT ON {key} IS {Sql.Literal(comment)};", Comments);
                    }
                }
            }
            foreach (var (key, (owner, _)) in source.Comments.Where(c => !target.Comments.ContainsKey(c.Key)))
            {
                // For a column comment, the text after the last '.' is the column, so "COLUMN
                // public.t.c" gives "c".
                var column = key.StartsWith("COLUMN ", StringComparison.Ordinal) ? key[(key.LastIndexOf('.') + 1)..] : null;
                // A comment is cleared with IS NULL only when its owner is kept and, for a column,
                // the column still exists. A dropped or recreated object loses the comment anyway.
                if (Kept(owner) && (column is null || ColumnKept(owner, column))) Create(owner, "COMMENT ON " + key + " IS NULL;", Comments);
            }

            // Revokes run before grants.
            foreach (var (grant, owner) in source.Grants.Where(g => !target.Grants.ContainsKey(g.Key)))
            {
                // The column list of a column-level grant is taken from the parentheses before ON.
                var column = GrantColumnRegex().Match(grant) is { Success: true } m ? m.Groups["c"].Value : null;
                // The Revokes phase is lower than the Grants phase, so revokes sort ahead of
                // grants at the same depth.
                if (Kept(owner) && (column is null || ColumnKept(owner, column))) Create(owner, "REVOKE " + Revoke(grant) + ";", Revokes);
            }

            foreach (var (grant, owner) in target.Grants)
            {
                // A grant is emitted when it is new or when its owner is recreated, because
                // recreation loses the grants.
                if (!source.Grants.ContainsKey(grant) || !Kept(owner)) Create(owner, "GRANT " + grant + ";", Grants);
            }

            // GRANT ... ON TABLE t TO role [WITH GRANT OPTION]  →  REVOKE ... FROM role
            static string Revoke(string grant)
            {
                // "SELECT ON TABLE t TO r WITH GRANT OPTION" becomes "SELECT ON TABLE t FROM r".
                // The last " TO " is replaced, so a TO inside the object name is left alone.
                var core = grant.EndsWith(" WITH GRANT OPTION", StringComparison.Ordinal) ? grant[..^" WITH GRANT OPTION".Length] : grant;
                var i = core.LastIndexOf(" TO ", StringComparison.Ordinal);
                return core[..i] + " FROM " + core[(i + 4)..];
            }

            // A default-privileges entry is `scope|privileges`.
            static (string Scope, string Privilege) SplitPair(string entry)
            {
                // The split is at the first '|'; the scope before it is written back unchanged.
                var i = entry.IndexOf('|', StringComparison.Ordinal);
                return (entry[..i], entry[(i + 1)..]);
            }
            foreach (var entry in source.DefaultPrivileges.Except(target.DefaultPrivileges))
            {
                var (scope, privilege) = SplitPair(entry);
                // Default privilege steps are added directly, with depth 0 and the
                // DefaultPrivileges phase, without a graph lookup.
                steps.Add(new(1, DefaultPrivileges, 0, steps.Count, $"ALTER DEFAULT PRIVILEGES {scope} REVOKE {Revoke(privilege)};"));
                summary.Add("- default privileges " + scope + ": " + privilege);
            }
            foreach (var entry in target.DefaultPrivileges.Except(source.DefaultPrivileges))
            {
                var (scope, privilege) = SplitPair(entry);
                // New default privileges use the same fixed phase as the revokes, after them in
                // emission order.
                steps.Add(new(1, DefaultPrivileges, 0, steps.Count, $"ALTER DEFAULT PRIVILEGES {scope} GRANT {privilege};"));
                summary.Add("+ default privileges " + scope + ": " + privilege);
            }
        }

        // A column grant names its columns in parentheses before ON.
        [GeneratedRegex(@"^\S+(?: \S+)* \((?<c>[^)]+)\) ON ")]
        private static partial Regex GrantColumnRegex();

        /// <summary>
        /// Kinds that are rebuilt when a table they depend on is reshaped; dependents of any other
        /// kind are left alone.
        /// </summary>
        private static readonly HashSet<string> RebuiltWithColumns = new(StringComparer.Ordinal) { "view", "materialized view", "trigger", "policy", "rule", "function", "procedure" };

        /// <summary>
        /// First is far above every other phase, and the drop region sorts phases in descending
        /// order, so DropFirst steps run before every other drop.
        /// </summary>
        private const int First = 1000;
        /// <summary>
        /// Fixed phases for follow-up statements; Create raises them to the graph phase when that
        /// is higher.
        /// </summary>
        private const int ReplicaIdentity = 73;
        private const int Comments = 95;
        /// <summary>
        /// Revokes, Grants and DefaultPrivileges follow each other, so revokes come first, then
        /// grants, then default privileges.
        /// </summary>
        private const int Revokes = 96;
        private const int Grants = 97;
        private const int DefaultPrivileges = 98;
    }

    /// <summary>Phase and dependency depth of every object in one model.</summary>
    private sealed class Graph(PostgreSqlModel model)
    {
        /// <summary>
        /// Caches each key's result, so every key is resolved once per graph.
        /// </summary>
        private readonly Dictionary<string, (int Phase, int Depth)> memo = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys on the current resolution path, used to stop dependency cycles.
        /// </summary>
        private readonly HashSet<string> visiting = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse dependency map, built on the first call and cached.
        /// </summary>
        private Dictionary<string, List<string>>? dependents;

        // The latest phase of the object and its dependencies, and how deep its dependencies go.
        public (int Phase, int Depth) Of(string key)
        {
            // A cached result is returned immediately.
            if (memo.TryGetValue(key, out var known)) return known;

            var phase = PhaseOf(key);
            // A key reached again through a cycle returns its own phase with depth 0, and that
            // value is not cached.
            if (!visiting.Add(key)) return (phase, 0);

            var depth = 0;
            foreach (var dependency in Deps(key))
            {
                var (dependencyPhase, dependencyDepth) = Of(dependency);
                phase = Math.Max(phase, dependencyPhase);
                // Depth is one more than the deepest dependency. An enum has depth 0, a table
                // using it 1, and a view on that table 2.
                depth = Math.Max(depth, dependencyDepth + 1);
            }
            visiting.Remove(key);
            // The phase is the latest phase among the key and all its dependencies, so nothing is
            // placed before something it depends on.
            return memo[key] = (phase, depth);
        }

        /// <summary>
        /// Only direct dependencies are checked, not transitive ones.
        /// </summary>
        public bool DependsOnAny(string key, IReadOnlySet<string> keys) => Deps(key).Any(keys.Contains);

        /// <summary>
        /// Dependents come only from objects and tables; types, sequences and publications only
        /// appear as dependencies.
        /// </summary>
        public Dictionary<string, List<string>> Dependents()
        {
            if (dependents is not null) return dependents;

            dependents = new(StringComparer.Ordinal);
            foreach (var key in model.Objects.Keys.Concat(model.Tables.Keys))
            {
                foreach (var dependency in Deps(key))
                {
                    // Missing lists are created on demand, and a dependent appears once per
                    // distinct dependency.
                    if (!dependents.TryGetValue(dependency, out var list)) dependents[dependency] = list = [];
                    list.Add(key);
                }
            }
            return dependents;
        }

        private IEnumerable<string> Deps(string key)
        {
            // A copy of the model's recorded dependencies, so adding parents does not change the
            // model.
            var deps = new HashSet<string>(model.Depends.GetValueOrDefault(key) ?? [], StringComparer.Ordinal);
            // An object always depends on its parent.
            if (model.Objects.TryGetValue(key, out var obj) && obj.Parent is { } parent) deps.Add(parent);
            if (model.Tables.TryGetValue(key, out var table))
            {
                // Inheritance parents and the partition parent become "table " keys; a null
                // PartitionOf is filtered out by OfType.
                foreach (var parentName in table.Parents.Append(table.PartitionOf).OfType<string>())
                    deps.Add("table " + parentName);
            }
            // A self-reference is removed so a key never depends on itself.
            deps.Remove(key);
            // Dependencies outside the model are dropped, so they neither affect depth nor appear
            // in Dependents.
            return deps.Where(Known);
        }

        /// <summary>
        /// Covers the same collections as Exists, but without the special case for the public
        /// schema.
        /// </summary>
        private bool Known(string key) =>
            model.Objects.ContainsKey(key) || model.Tables.ContainsKey(key) || model.Sequences.ContainsKey(key)
            || model.Enums.ContainsKey(key) || model.Domains.ContainsKey(key) || model.Composites.ContainsKey(key) || model.Publications.ContainsKey(key);

        /// <summary>
        /// Maps a key to the phase of its kind, in the order types, tables and other objects are
        /// created.
        /// </summary>
        private int PhaseOf(string key)
        {
            if (model.Objects.TryGetValue(key, out var obj)) return obj.Phase;
            // Foreign tables, partitions and ordinary tables each have their own phase.
            if (model.Tables.TryGetValue(key, out var table)) return table.Kind == 'f' ? Phase.ForeignTable : table.IsPartition ? Phase.Partition : Phase.Table;
            if (model.Sequences.ContainsKey(key)) return Phase.Sequence;
            if (model.Enums.ContainsKey(key)) return Phase.Enum;
            if (model.Domains.ContainsKey(key)) return Phase.Domain;
            if (model.Composites.ContainsKey(key)) return Phase.Composite;
            if (model.Publications.ContainsKey(key)) return Phase.Publication;
            // An unknown key gets phase 0.
            return 0;
        }
    }
}
