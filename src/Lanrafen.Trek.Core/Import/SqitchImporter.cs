using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Reads a Sqitch project (sqitch.conf + sqitch.plan + deploy/revert/verify) as plain files, so Sqitch itself
/// is not needed. A Sqitch change is a deploy script, a verify script and a dependency list, which maps onto a trek change.
///
/// Three things are carried over rather than dropped:
///   - reworked changes: "reprice-order [reprice-order@v1.1]" keeps the same name in every tag, which trek's one-file-
///     per-change layout cannot hold. Each occurrence becomes a change of its own, named &lt;name&gt; for the first and
///     &lt;name&gt;-v&lt;n&gt; after, and name@tag dependencies are pointed at the right one.
///   - engine overrides: sqitch.conf may set the plan file, the script folders and the extension per [engine "pg"] section.
///   - scripts that manage their own transaction: a deploy script that opens its own BEGIN...COMMIT is marked !notx,
///     so trek does not wrap it in a second one.
/// </summary>
public static partial class SqitchImporter
{
    public const string Tool = "Sqitch";

    public static ImportedProject Import(SqitchImportOptions options)
    {
        string folder = Path.GetFullPath(options.Path);

        if (!Directory.Exists(folder))
            throw new MigrationException($"'{options.Path}' is not a folder.");

        var config = File.Exists(Path.Combine(folder, "sqitch.conf"))
            ? ParseConfig(File.ReadAllText(Path.Combine(folder, "sqitch.conf")))
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string? engine = options.Engine ?? Get(config, "core.engine");

        // top_dir/plan_file/deploy_dir/revert_dir/verify_dir/extension can each be overridden per engine section.
        string Setting(string key, string fallback) => (engine == null ? null : Get(config, $"engine.{engine}.{key}")) ?? Get(config, $"core.{key}") ?? fallback;

        string planFile = Path.Combine(folder, Setting("plan_file", Path.Combine(Setting("top_dir", "."), "sqitch.plan")));

        if (!File.Exists(planFile))
            throw new MigrationException($"No Sqitch plan at '{planFile}'. Pass the folder holding sqitch.conf or sqitch.plan.");

        string deployDir = Path.Combine(folder, Setting("deploy_dir", Path.Combine(Setting("top_dir", "."), "deploy")));
        string revertDir = Path.Combine(folder, Setting("revert_dir", Path.Combine(Setting("top_dir", "."), "revert")));
        string verifyDir = Path.Combine(folder, Setting("verify_dir", Path.Combine(Setting("top_dir", "."), "verify")));
        string extension = Setting("extension", "sql");

        var result = new ImportedProject { Tool = Tool, CanBaselineFromJournal = IsPostgres(engine), SourceEngine = engine };

        var plan = ParsePlan(File.ReadAllText(planFile, Encoding.UTF8), planFile);

        // A plan with only tags, or with no entries at all, is rejected here; All is true for an
        // empty list.
        if (plan.Entries.All(e => e.Tag != null))
            throw new MigrationException($"'{planFile}' has no changes.");

        // A change keeps its name the first time it appears and takes -v<n> after that
        // (reprice-order, then reprice-order-v2). Names are kept only while they pass the rules trek enforces.
        var occurrences = new List<(PlanEntry Entry, string TrekName, int Occurrence, string? Tag)>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);

        for (int i = 0; i < plan.Entries.Count; i++)
        {
            var entry = plan.Entries[i];

            if (entry.Tag != null)
                continue;

            // Counts are kept per exact name (ordinal), so "Order" and "order" are separate
            // changes with their own count.
            int occurrence = seen[entry.Name] = seen.GetValueOrDefault(entry.Name) + 1;

            // an entry whose name comes back later in the plan was reworked; its scripts sit under name@tag,
            // named after the last tag before the rework (deploy/reprice-order@v1.1.sql).
            bool reworked = plan.Entries.Skip(i + 1).Any(e => e.Name == entry.Name);
            string? reworkedAs = null;

            if (reworked)
            {
                // The tag is the last one after this entry and before the rework, even past other changes,
                // since Sqitch files the old script under the latest tag before the rework.
                string? reworkTag = plan.Entries.Skip(i + 1).TakeWhile(e => e.Name != entry.Name).LastOrDefault(e => e.Tag != null)?.Tag;

                if (reworkTag == null)
                    throw new MigrationException($"{planFile} line {entry.Line}: '{entry.Name}' is reworked later but no tag follows it.");

                reworkedAs = reworkTag;
            }

            // Invalid names are renamed by UniqueName, so the deploy file below is still looked up
            // under entry.Name, never under the trek name.
            string baseName = PlanFile.IsValidName(entry.Name) ? entry.Name : result.UniqueName(entry.Name, "change");
            string trekName = occurrence == 1 ? baseName : $"{baseName}-v{occurrence}";
            int attempt = occurrence + 1;

            // The -v suffix can collide with a plan name that already ends in -v<n>, or with a
            // renamed invalid name; attempts keep counting up from occurrence + 1 until the name
            // is free. For example, a second "a" next to a real "a-v2" becomes "a-v3".
            while (result.Changes.Any(c => c.Name == trekName) || occurrences.Any(o => o.TrekName == trekName))
                trekName = $"{baseName}-v{attempt++}";

            occurrences.Add((entry, trekName, occurrence, reworkedAs));
        }

        foreach (var (entry, trekName, occurrence, reworkedAs) in occurrences)
        {
            string here = $"{Path.GetFileName(planFile)} line {entry.Line}";
            string file = entry.Name + (reworkedAs == null ? string.Empty : "@" + reworkedAs) + "." + extension;
            string deployFile = Path.Combine(deployDir, file);

            if (!File.Exists(deployFile))
                throw new MigrationException($"{here}: '{entry.Name}' has no deploy script ({Path.GetRelativePath(folder, deployFile)}).");

            var requires = new List<string>();

            foreach (string dependency in entry.Requires)
            {
                if (dependency.StartsWith('!'))
                {
                    result.Warnings.Add($"{here}: '{entry.Name}' conflicts with '{dependency[1..]}'; trek has no conflicts, so this was dropped.");
                    continue;
                }

                // sqitch:some-change, or product:name@tag
                if (dependency.Contains(':', StringComparison.Ordinal) && !dependency.StartsWith($"{plan.Project}:", StringComparison.Ordinal))
                {
                    result.Warnings.Add($"{here}: '{entry.Name}' requires '{dependency}' from another Sqitch project; trek projects cannot depend on each other, so this was dropped.");
                    continue;
                }

                // Only the first ':' splits project from the rest; "proj:name@tag" leaves
                // "name@tag" for Resolve.
                string local = dependency.Contains(':', StringComparison.Ordinal) ? dependency[(dependency.IndexOf(':') + 1)..] : dependency;
                string? target = Resolve(local, entry.Line, here);

                // Duplicate dependencies, including two spellings that resolve to the same change,
                // are stored once.
                if (target != null && !requires.Contains(target))
                    requires.Add(target);
            }

            string deploy = Read(deployFile, result);
            string revertFile = Path.Combine(revertDir, file);
            string verifyFile = Path.Combine(verifyDir, file);

            string? revert = File.Exists(revertFile) ? Read(revertFile, result) : null;
            // A missing revert script makes the change Irreversible; a missing verify script only
            // leaves Verify null.
            var flags = (revert == null ? ChangeFlags.Irreversible : ChangeFlags.None)
                | (OwnsTransaction(deploy) ? ChangeFlags.NoTransaction : ChangeFlags.None);

            // a change takes the tags listed directly after it, up to the next change.
            var tags = new List<string>();
            // IndexOf on the record list relies on value equality of PlanEntry; two entries
            // compare equal only if every field matches, and Line differs for each line, so this
            // finds the entry itself and not an earlier twin.
            int next = plan.Entries.ToList().IndexOf(entry) + 1;

            while (next < plan.Entries.Count && plan.Entries[next].Tag != null)
            {
                string tag = plan.Entries[next].Tag!;

                if (PlanFile.IsValidName(tag))
                    tags.Add(tag);
                else
                    result.Warnings.Add($"{here}: tag @{tag} is not a valid trek tag name; dropped.");

                next++;
            }

            // the comment records the SHA-1 of the deploy script, and which occurrence of the name this is.
            string hash = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(deployFile)));
            // The "#n" suffix appears only for the second and later occurrences; the first keeps
            // the plain Sqitch name.
            string comment = $"sqitch {(plan.Project == null ? string.Empty : plan.Project + ":")}{entry.Name}{(occurrence > 1 ? "#" + occurrence.ToString(CultureInfo.InvariantCulture) : string.Empty)} sha1 {hash}";
            string note = entry.Note is { Length: > 0 } text ? ": " + text.Replace('#', '-') : string.Empty; // a second '#' would start another comment

            result.Changes.Add(new ImportedChange(trekName, deploy, revert, flags, $"{comment}{note}", Path.GetRelativePath(folder, deployFile).Replace('\\', '/'))
            {
                Verify = File.Exists(verifyFile) ? Read(verifyFile, result) : null,
                Requires = requires,
                Tags = tags,
                PlannedAt = entry.PlannedAt,
                Author = entry.Planner is { Length: > 0 } planner ? AuthorRegex().Replace(planner, "_") : null
            });
        }

        if (result.Changes.Any(c => c.Flags.HasFlag(ChangeFlags.NoTransaction)))
            result.Warnings.Add("changes whose deploy script manages its own transaction (BEGIN ... COMMIT, as Sqitch scripts do) are !notx, so trek does not wrap them in a second one.");

        result.Warnings.Add(IsPostgres(engine)
            ? "the scripts were copied as written for PostgreSQL; databases Sqitch deployed can be adopted with 'trek baseline --from sqitch'."
            : $"the scripts were copied as written{(engine == null ? string.Empty : $" for {engine}")}; run them with the provider for that database, or translate them. 'trek plan check' flags what does not parse.");

        if (config.Keys.Any(k => k.Contains("variables", StringComparison.OrdinalIgnoreCase)))
            result.Warnings.Add("sqitch.conf defines variables, which Sqitch hands to the database client; scripts that use them need {name} variables in trek.yaml instead.");

        return result;

        // name@tag resolves to the last occurrence of name before that tag; a bare name (or @HEAD) to the last
        // occurrence before the entry that requires it.
        string? Resolve(string dependency, int beforeLine, string where)
        {
            string name = dependency;
            string? tag = null;
            int at = dependency.IndexOf('@', StringComparison.Ordinal);

            // at > 0 rather than >= 0 keeps a dependency that starts with '@' whole, so it is
            // looked up as a name and not as a tag.
            if (at > 0)
            {
                tag = dependency[(at + 1)..];
                name = dependency[..at];
            }

            int limit = beforeLine;

            // HEAD is treated like no tag at all, so the limit stays at the requiring entry's own
            // line.
            if (tag is not null and not "HEAD")
            {
                var tagged = plan.Entries.FirstOrDefault(e => e.Tag == tag);

                if (tagged is null)
                {
                    result.Warnings.Add($"{where}: dependency '{dependency}' names unknown tag @{tag}; dropped.");
                    return null;
                }

                limit = tagged.Line;
            }

            // Occurrences holds every change of the plan, so this can resolve a name declared
            // later only if its Line is below the limit; a dependency on a change after the
            // requiring entry falls through to the warning.
            var match = occurrences.LastOrDefault(o => o.Entry.Name == name && o.Entry.Line < limit);

            // A default tuple has a null TrekName, which is how LastOrDefault reports that nothing
            // matched; a real match always carries a name.
            if (match.TrekName == null)
            {
                result.Warnings.Add($"{where}: dependency '{dependency}' is not an earlier change in the plan; dropped.");
                return null;
            }

            return match.TrekName;
        }
    }

    public static bool IsPostgres(string? engine) => engine is "pg" or "postgres" or "postgresql";

    public static bool IsSqlite(string? engine) => engine is "sqlite" or "sqlite3";

    private static string Read(string path, ImportedProject result) => result.EscapeLiteral(File.ReadAllText(path, Encoding.UTF8), Path.GetFileName(path));

    // a change owns its transaction when its deploy script opens its own and commits it itself
    private static bool OwnsTransaction(string sql) => OwnTransactionRegex().IsMatch(sql) && CommitRegex().IsMatch(sql);

    private static string? Get(Dictionary<string, string> config, string key) => config.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    /// <summary>
    /// sqitch.conf is git-config style: "[core]" / "[engine "pg"]" sections with key = value lines and ; # comments.
    /// Sections are flattened into "core.engine", "engine.pg.deploy_dir".
    /// </summary>
    public static Dictionary<string, string> ParseConfig(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string section = string.Empty;

        foreach (string raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = raw.Trim();

            // Only whole-line comments are skipped; a ';' or '#' after a value stays part of the
            // value.
            if (line.Length == 0 || line[0] is '#' or ';')
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var match = SectionRegex().Match(line);
                section = match.Groups["sub"].Success
                    ? $"{match.Groups["name"].Value}.{match.Groups["sub"].Value}"
                    : match.Groups["name"].Value;

                continue;
            }

            int equals = line.IndexOf('=', StringComparison.Ordinal);
            // A key with no '=' is a git-config boolean and is stored as "true".
            string key = equals < 0 ? line : line[..equals].Trim();
            string value = equals < 0 ? "true" : line[(equals + 1)..].Trim().Trim('"');

            // Keys before any section header are stored as ".key"; a later duplicate key
            // overwrites the earlier one.
            values[$"{section}.{key}"] = value;
        }

        return values;
    }

    /// <summary>
    /// sqitch.plan: "%project=name" / "%uri=" / "%syntax-version=" pragmas, then one entry per line --
    /// "change_name [dep1 dep2] ts planner_name &lt;planner_email&gt; # note", or "@tagname ts planner # note".
    /// </summary>
    public static SqitchPlan ParsePlan(string text, string source = "sqitch.plan")
    {
        string? project = null;
        var entries = new List<PlanEntry>();

        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();

            if (line.Length == 0 || line[0] == '#')
                continue;

            if (line.StartsWith('%'))
            {
                if (line.StartsWith("%project=", StringComparison.Ordinal))
                    project = line["%project=".Length..].Trim();

                continue;
            }

            var match = EntryRegex().Match(line);

            if (!match.Success)
                throw new MigrationException($"{source} line {index + 1}: cannot read '{line}'.");

            // Without an op the entry counts as a deploy, the same as '+'.
            if (match.Groups["op"].Value == "-")
                throw new MigrationException($"{source} line {index + 1}: '-' (revert) entries are not supported; clean up the plan with Sqitch first.");

            string[] requires = match.Groups["deps"].Success
                ? match.Groups["deps"].Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();

            // Only a UTC "Z" timestamp matches the pattern, so a parse failure leaves PlannedAt
            // null rather than stopping the import.
            DateTimeOffset? plannedAt = DateTimeOffset.TryParse(match.Groups["at"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : null;

            // A missing note is stored as null despite the non-null type; callers test it with a
            // pattern, not Length.
            string note = match.Groups["note"].Success ? match.Groups["note"].Value.Trim() : null!;

            // Tag entries have their dependency list cleared and the name moved into Tag, so a tag
            // never counts as a change.
            entries.Add(match.Groups["tag"].Success
                ? new PlanEntry(index + 1, null, match.Groups["name"].Value, Array.Empty<string>(), plannedAt, match.Groups["planner"].Value.Trim(), note)
                : new PlanEntry(index + 1, match.Groups["name"].Value, null, requires, plannedAt, match.Groups["planner"].Value.Trim(), note));
        }

        return new SqitchPlan(project, entries);
    }

    public sealed record PlanEntry(int Line, string? Name, string? Tag, IReadOnlyList<string> Requires, DateTimeOffset? PlannedAt, string Planner, string Note);

    public sealed record SqitchPlan(string? Project, IReadOnlyList<PlanEntry> Entries);

    /// <summary>
    /// The name cannot start with '@' or ':', which is how a tag line is told apart by the optional
    /// '@' group.
    /// </summary>
    [GeneratedRegex(@"^(?<op>[+-])?(?<tag>@)?(?<name>[^\s\[\]#@:][^\s\[\]#]*?)\s*(?:\[(?<deps>[^\]]*)\])?\s+(?<at>\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ)\s+(?<planner>[^<#]*?)\s*(?:<[^>]*>)?\s*(?:#(?<note>.*))?$")]
    private static partial Regex EntryRegex();

    [GeneratedRegex(@"^\[\s*(?<name>[^\s""\]]+)(?:\s+""(?<sub>[^""]*)"")?\s*\]$")]
    private static partial Regex SectionRegex();

    [GeneratedRegex(@"[^A-Za-z0-9_.\-]+")]
    private static partial Regex AuthorRegex();

    /// <summary>
    /// Multiline makes ^ and $ match per line, so BEGIN must stand alone on its line; "BEGIN
    /// ISOLATION LEVEL ..." does not count.
    /// </summary>
    [GeneratedRegex(@"^\s*BEGIN(\s+TRAN(SACTION)?)?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex OwnTransactionRegex();

    [GeneratedRegex(@"^\s*COMMIT\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex CommitRegex();
}
