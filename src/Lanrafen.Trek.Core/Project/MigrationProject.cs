using System.Globalization;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Project;

public sealed class MigrationChange
{
    public MigrationChange(PlanChange plan, string deployScript, string? revertScript, string? verifyScript)
    {
        Plan = plan;
        // Scripts are normalized before hashing. Two files that differ only in what Normalize
        // removes therefore get the same ScriptHash.
        DeployScript = ContentHasher.Normalize(deployScript);
        // A missing revert or verify stays null rather than empty. The hash receives null, which
        // need not hash the same as an empty body.
        RevertScript = revertScript is null ? null : ContentHasher.Normalize(revertScript);
        VerifyScript = verifyScript is null ? null : ContentHasher.Normalize(verifyScript);
        // The hash is computed once from the normalized bodies. The script properties are
        // get-only, so the hash cannot drift from them afterwards.
        ScriptHash = ComputeScriptHash(plan, DeployScript, RevertScript, VerifyScript);
    }

    public PlanChange Plan { get; }

    public string Name => Plan.Name;

    public string DeployScript { get; }

    /// <summary>Null when the change has no revert script.</summary>
    public string? RevertScript { get; }

    public string? VerifyScript { get; }

    /// <summary>Content identity: changes when any script body, its metadata, or its dependencies change.</summary>
    public string ScriptHash { get; }

    /// <summary>
    /// Hashes the change's name, dependencies and flags together with its deploy, revert and
    /// verify script bodies.
    /// </summary>
    public static string ComputeScriptHash(PlanChange plan, string deploy, string? revert, string? verify) =>
        ContentHasher.HashParts(
            ("name", plan.Name),
            ("requires", string.Join(',', plan.Requires)),
            ("flags", ((int)plan.Flags).ToString(CultureInfo.InvariantCulture)),
            ("deploy", deploy),
            ("revert", revert),
            ("verify", verify));

    /// <summary>
    /// Identity of this change within this target's timeline: the provider, the change name,
    /// its content hash, and the chain id of the previous change — so every change below a
    /// changed point gets a new chain even when its own script text is identical.
    /// </summary>
    public static string ComputeChainId(string providerId, string name, string scriptHash, string? parentChainId) =>
        ContentHasher.HashParts(
            ("provider", providerId),
            ("name", name),
            ("script", scriptHash),
            ("parent", parentChainId));

    /// <summary>Set after hashing; empty until then.</summary>
    public string ChainId { get; internal set; } = string.Empty;
}

/// <summary>
/// A parsed change project directory: the plan, plus the scripts of every change named in
/// it, in plan order.
/// </summary>
public sealed partial class MigrationProject
{
    public const string ChangesFolder = "changes";
    public const string RepeatableFolder = "repeatable";
    public const string EnvironmentsFolder = "environments";

    public const string DeployFile = "deploy.sql";
    public const string RevertFile = "revert.sql";
    public const string VerifyFile = "verify.sql";

    private MigrationProject(
        string root,
        string providerId,
        PlanFile plan,
        IReadOnlyList<MigrationChange> changes,
        IReadOnlyList<RepeatableScript> repeatables,
        IReadOnlyList<string> problems,
        IReadOnlyList<string> includedFiles)
    {
        IncludedFiles = includedFiles;
        Root = root;
        ProviderId = providerId;
        Plan = plan;
        Changes = changes;
        Repeatables = repeatables;
        Problems = problems;
    }

    /// <summary>Normalized absolute project root.</summary>
    public string Root { get; }

    /// <summary>The provider this project was loaded for — chain ids hash a provider prefix.</summary>
    public string ProviderId { get; }

    public PlanFile Plan { get; }

    public IReadOnlyList<MigrationChange> Changes { get; }

    /// <summary>
    /// Project-level repeatable scripts, in dependency order.
    /// </summary>
    public IReadOnlyList<RepeatableScript> Repeatables { get; }

    /// <summary>Structural problems (missing scripts, folders outside the plan).</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>
    /// Every file any script of this project folded in through an include directive, relative
    /// to the root and sorted ordinally. Empty when no include expander was given.
    /// </summary>
    public IReadOnlyList<string> IncludedFiles { get; }

    /// <summary>
    /// Chain id of the newest change (the head of the project's timeline), or null for an
    /// empty project.
    /// </summary>
    public string? HeadChainId => Changes.Count == 0 ? null : Changes[^1].ChainId;

    /// <summary>
    /// The search is linear and ordinal. It returns the first change with that name, or null.
    /// </summary>
    public MigrationChange? Find(string name) => Changes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));

    /// <param name="root">Directory holding <c>trek.plan</c>.</param>
    /// <param name="providerId">Chain ids fold it in, so the same project against another
    /// provider is a new chain.</param>
    /// <param name="environmentName">
    /// The running deployment environment. Its environment repeatables load too: their
    /// dependencies resolve against the project's own repeatables. When the folder does not
    /// exist nothing is loaded for it.
    /// </param>
    /// <param name="includes">
    /// Expands include directives while loading, so every hash, lint, and
    /// verification sees the folded text. Expansion errors are reported as problems. Null
    /// when the include feature is not installed.
    /// </param>
    public static MigrationProject Load(string root, string providerId, string? environmentName = null, IScriptIncludes? includes = null)
    {
        // Resolving the root first makes Root and every relative path reported below independent
        // of the working directory.
        root = Path.GetFullPath(root);
        var plan = Path.Combine(root, PlanFile.FileName);
        if (!File.Exists(plan))
        {
            throw new MigrationException($"No {PlanFile.FileName} found in '{root}'. Run 'trek init' first.");
        }

        var planFile = PlanFile.Load(plan);
        // This list collects plan validation problems, and the loading steps below keep appending
        // to it.
        var problems = PlanValidator.Validate(planFile).ToList();
        // Every path any project script folds (plan order, then repeatables deps-first).
        var included = new HashSet<string>(StringComparer.Ordinal);
        // Script bodies are read normalized and expanded once each; an include that fails
        // to expand is reported and the unexpanded text is used.
        string ReadBody(string path)
        {
            var text = ContentHasher.ReadNormalized(path);
            if (includes is null)
            {
                return text;
            }
            try
            {
                // Expanded text is normalized again, so included files hash the same as directly
                // read ones.
                return ContentHasher.Normalize(includes.Expand(text, path, root, included));
            }
            catch (MigrationException exception)
            {
                // The path is made root-relative with forward slashes, so messages are the same on
                // every OS.
                problems.Add($"{Path.GetRelativePath(root, path).Replace('\\', '/')}: {exception.Message}");
                // The unexpanded text is still hashed and used, so loading goes on after a failed
                // include.
                return text;
            }
        }

        // A missing optional file gives null, and its text never goes through expansion.
        string? ReadOptional(string path) => File.Exists(path) ? ReadBody(path) : null;
        var changes = new List<MigrationChange>();
        string? parentChainId = null;
        foreach (var entry in planFile.Changes)
        {
            var folder = Path.Combine(root, ChangesFolder, entry.Name);
            var deploy = Path.Combine(folder, DeployFile);
            if (!File.Exists(deploy))
            {
                problems.Add($"change '{entry.Name}' is in the plan but {ChangesFolder}/{entry.Name}/{DeployFile} does not exist.");
                // A change without deploy.sql is skipped entirely. It gets no chain id, and the
                // next change chains to the last one that loaded, not to the skipped one.
                continue;
            }

            var revert = ReadOptional(Path.Combine(folder, RevertFile));
            // A missing revert is reported only as a problem. The change still loads with a null
            // RevertScript.
            if (revert is null && !entry.Flags.HasFlag(ChangeFlags.Irreversible))
            {
                problems.Add($"change '{entry.Name}' has no {RevertFile}. Add one or mark the change !irreversible in the plan.");
            }

            var change = new MigrationChange(entry, ReadBody(deploy), revert, ReadOptional(Path.Combine(folder, VerifyFile)));
            // The parent is null for the first loaded change. Every later chain id folds in the
            // previous one, so editing one change renews the chain ids of all changes after it.
            change.ChainId = MigrationChange.ComputeChainId(providerId, change.Name, change.ScriptHash, parentChainId);
            // The chain advances only here, after a change is actually built, so plan order fixes
            // the chain.
            parentChainId = change.ChainId;
            changes.Add(change);
        }

        var changesRoot = Path.Combine(root, ChangesFolder);
        if (Directory.Exists(changesRoot))
        {
            foreach (var folder in Directory.EnumerateDirectories(changesRoot))
            {
                var name = Path.GetFileName(folder);
                // Folders on disk that the plan does not name are reported but not loaded.
                if (planFile.IndexOf(name) < 0)
                {
                    problems.Add($"folder {ChangesFolder}/{name} is not listed in {PlanFile.FileName}.");
                }
            }
        }

        // Base repeatables take an empty prefix, so their names are plain paths relative to the
        // repeatable folder.
        var repeatables = LoadRepeatables(Path.Combine(root, RepeatableFolder), string.Empty, problems, ReadBody);

        // The environment layer loads after the base set exists: its requires are resolved
        // against it, so a dependency on a base repeatable is an edge like any other.
        if (environmentName is not null)
        {
            // The names are captured before the environment tier is added. An environment script
            // may then require a base script without a prefix.
            var names = repeatables.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
            repeatables.AddRange(LoadRepeatables(
                Path.Combine(root, EnvironmentsFolder, environmentName),
                "@" + environmentName + "/", problems, ReadBody, alreadyApplied: names));
        }

        // Included paths are made relative and ordinally sorted, so IncludedFiles comes out the
        // same regardless of load order.
        var includedFiles = included.Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();
        return new MigrationProject(root, providerId, planFile, changes, repeatables, problems, includedFiles);
    }

    /// <summary>
    /// Loader for one tier of repeatable scripts: every <c>*.sql</c> (recursively) becomes a
    /// script named by its path relative to the tier folder, with a prefix (<c>@environment/</c>,
    /// or empty), and requiring what its <c>trek:requires</c> headers list. A dependency onto a
    /// name neither the same tier nor <paramref name="alreadyApplied"/> defines is a problem.
    /// </summary>
    private static List<RepeatableScript> LoadRepeatables(string dir, string prefix, List<string> problems, Func<string, string> read, IReadOnlySet<string>? alreadyApplied = null)
    {
        if (!Directory.Exists(dir))
        {
            return [];
        }

        return OrderRepeatables(Directory.EnumerateFiles(dir, "*.sql", SearchOption.AllDirectories)
            .Select(path =>
            {
                // The name is the path relative to the tier folder, using forward slashes. For
                // example, views/a.sql in environment prod becomes "@prod/views/a.sql".
                var name = prefix + Path.GetRelativePath(dir, path).Replace('\\', '/');
                var text = read(path);
                return new RepeatableScript(name, text, ContentHasher.Hash(text),
                    RequiresHeader().Matches(text).SelectMany(m => m.Groups[1].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList());
            })
            .ToList(), prefix, problems, alreadyApplied ?? new HashSet<string>());
    }

    /// <summary>Depth-first topological order, reporting cycles and unknown dependencies.</summary>
    private static List<RepeatableScript> OrderRepeatables(List<RepeatableScript> scripts, string prefix, List<string> problems, IReadOnlySet<string> runEarlier)
    {
        // Duplicate names would throw here. Names come from distinct relative paths, so within one
        // tier they do not collide.
        var byName = scripts.ToDictionary(s => s.Name, StringComparer.Ordinal);
        var ordered = new List<RepeatableScript>(scripts.Count);
        // State 1 means the script is on the current visit path, and state 2 means it is finished.
        // Reaching a state-1 script again means a cycle.
        var state = new Dictionary<string, int>(StringComparer.Ordinal);

        void Visit(RepeatableScript script)
        {
            if (state.TryGetValue(script.Name, out var status))
            {
                if (status == 1)
                {
                    problems.Add($"repeatable '{script.Name}' is part of a dependency cycle.");
                }
                // The cycle is reported once per back-edge, and the script is not added a second
                // time. The scripts in the cycle still get ordered.
                return;
            }

            state[script.Name] = 1;
            foreach (var requirement in script.Requires)
            {
                // Requirements are written without the tier prefix. They are looked up in this
                // tier first, then in earlier tiers.
                if (byName.TryGetValue(prefix + requirement, out var dependency))
                {
                    Visit(dependency);
                }
                else if (!runEarlier.Contains(requirement))
                {
                    problems.Add($"repeatable '{script.Name}' requires unknown repeatable '{requirement}'.");
                }
                // Else: supplied by an earlier tier and already applied this run.
            }
            // A script is added only after all its dependencies, so ordered lists dependencies
            // first.
            state[script.Name] = 2;
            ordered.Add(script);
        }

        // Visiting roots in ordinal name order makes the output order deterministic where
        // dependencies leave a choice.
        foreach (var script in scripts.OrderBy(s => s.Name, StringComparer.Ordinal))
        {
            Visit(script);
        }

        return ordered;
    }

    /// <summary>
    /// Multiline lets ^ and $ match at each line, so a header can sit on any line of the file. The
    /// captured list runs to the end of that line.
    /// </summary>
    [GeneratedRegex(@"^\s*--\s*trek:requires\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex RequiresHeader();
}
