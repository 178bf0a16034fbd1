/*
 * Converts a grate migration folder tree into an ImportedProject: one-time scripts become plan
 * changes, the other folders and everytime or environment scripts become repeatables, and the
 * project collects environments, variables and warnings along the way. Import walks the fixed
 * folder table and lists each folder's .sql files through Scripts in grate's case-insensitive
 * order. Each script's text passes through a single Tokens instance, which rewrites {{token}} into
 * trek {variable} syntax and records user tokens. After every script is read, Import calls Warn
 * and then Tokens.Finish, which turns the recorded user tokens into defined or undefined
 * variables. HashMatches stands apart and compares a script with a hash grate stored.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

/// <summary>What to read, and how grate's tokens line up with trek's.</summary>
public sealed record GrateImportOptions
{
    /// <summary>The folder holding grate's up/, views/, sprocs/ ...</summary>
    public required string Path { get; init; }

    /// <summary>grate folder name (up, sprocs, ...) to the local folder to read.</summary>
    public IReadOnlyDictionary<string, string> Folders { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Tokens that have a value at apply time, as name to value. These become variables
    /// again.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tokens { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The known environments; with none, environment names are guessed from the ALLCAPS
    /// parts of *.ENV.* file names.
    /// </summary>
    public IReadOnlyList<string> Environments { get; init; } = [];

    /// <summary>Order scripts by their file name alone, whatever subfolder holds them.</summary>
    public bool IgnoreDirectoryNames { get; init; }

    /// <summary>Leave {{tokens}} in the scripts as they are.</summary>
    public bool TokenReplacementDisabled { get; init; }
}

/// <summary>
/// Reads grate's folder layout into a migration project: one-time scripts into the plan,
/// repeatables into ordered folders, everytime folders into repeatables.
/// </summary>
public static partial class GrateImporter
{
    /// <summary>
    /// Set as the project's Tool and passed to ImportedProject.VariableName when naming user-token
    /// variables.
    /// </summary>
    public const string Tool = "grate";

    /// <summary>
    /// Throws MigrationException if the path is not a folder, or if no .sql file turns up in any
    /// known folder.
    /// </summary>
    public static ImportedProject Import(GrateImportOptions options)
    {
        string root = System.IO.Path.GetFullPath(options.Path);
        if (!Directory.Exists(root)) {
            throw new MigrationException($"'{options.Path}' is not a folder.");
        }

        var result = new ImportedProject { Tool = Tool };
        Tokens tokens = new Tokens(options, result);
        // Seeded with the given environments and compared case-insensitively, so PROD and Prod
        // collapse into one entry; the sorted order keeps the created environments and the warning
        // text in a stable order.
        SortedSet<string> environments = new SortedSet<string>(options.Environments, StringComparer.OrdinalIgnoreCase);
        List<ImportedChange> schemaChanges = [];
        int total = 0;

        // The sort key is 1 for up and 0 for all others; OrderBy is stable, so the other folders
        // keep table order and up is read last.
        foreach ((string key, Kind kind, string apply) in Folders.OrderBy(f => f.Folder == "up" ? 1 : 0)) {
            // Folders in the options map a grate folder name to a local one; an unmapped key is
            // read under its own name.
            string folder = options.Folders.TryGetValue(key, out string? name) ? name : key;
            string dir = System.IO.Path.Combine(root, folder);
            if (!Directory.Exists(dir)) {
                continue;
            }

            // Rank is the position in the table, not the reading order, so up keeps rank 4
            // although it is read last; for example a view gets the prefix 07-views.
            int rank = Array.FindIndex(Folders, f => f.Folder == key);
            foreach ((string path, string relative, string identity) in Scripts(dir, options.IgnoreDirectoryNames, result)) {
                total++;
                string sql = File.ReadAllText(path, Encoding.UTF8);
                string source = $"{folder}/{relative}";
                string body = tokens.Convert(sql, source);

                // This check comes before the Kind check, so an ENV file in up/ becomes one
                // repeatable per environment rather than a change.
                if (IsEnvironmentFile(relative)) {
                    // For seed.ENV.PROD.sql with no known list the parts are seed, ENV and PROD,
                    // and only PROD counts; with a known list of Prod and Test the match is Prod,
                    // spelled as given.
                    List<string> hit = EnvironmentsOf(relative, options.Environments).ToList();
                    if (hit.Count == 0) {
                        result.Warnings.Add($"{source}: no environment name recognised in the file name; not imported. Pass --environment names.");
                        continue;
                    }

                    foreach (string environment in hit) {
                        environments.Add(environment);
                        result.Repeatables.Add(new ImportedRepeatable(
                            $"@env:{environment}/{rank:00}-{key}/{relative}", body, source));
                    }

                    // Only files from the change folders (alterDatabase, runAfterCreateDatabase,
                    // up) reach this warning, which quotes their run text.
                    if (kind != Kind.Repeatable) {
                        result.Warnings.Add($"{source}: an environment-specific {apply} script became an environment script, which trek runs again when it changes.");
                    }

                    continue;
                }

                // A file named everytime.* or *.everytime.* becomes a repeatable even inside a
                // change folder.
                if (kind == Kind.Repeatable || IsEverytimeFile(relative)) {
                    result.Repeatables.Add(new ImportedRepeatable($"{rank:00}-{key}/{relative}", body, source));
                    continue;
                }

                // The id is the relative path without its extension and with slashes turned into
                // dashes, so tables/001_init.sql yields tables-001_init before UniqueName sees it.
                string changeId = result.UniqueName(
                    System.IO.Path.ChangeExtension(relative, null).Replace('/', '-'), "script", key.ToLowerInvariant());
                // Every change is Irreversible; NoTransaction is added for alterDatabase scripts
                // or when the converted body opens its own transaction.
                var flags = ChangeFlags.Irreversible | (kind == Kind.NoTransactionChange || OwnsTransaction(body) ? ChangeFlags.NoTransaction : 0);
                // The description holds the folder key and the identity, which is the bare file
                // name when directory names are ignored.
                var change = new ImportedChange(changeId, body, Revert: null, flags, $"grate {key}/{identity}", source);

                // Changes from up keep their order; alterDatabase and runAfterCreateDatabase
                // changes are held back so they can go first.
                if (key == "up") {
                    result.Changes.Add(change);
                }
                else {
                    schemaChanges.Add(change);
                }
            }
        }

        // Total counts every .sql file read, including ENV files skipped for lacking an
        // environment name.
        if (total == 0) {
            throw new MigrationException($"No grate scripts found under '{options.Path}'. Pass the folder holding up/, views/, sprocs/ ...");
        }

        // The held-back changes go ahead of all up changes, alterDatabase before
        // runAfterCreateDatabase as the table orders them.
        result.Changes.InsertRange(0, schemaChanges);
        if (schemaChanges.Count > 0) {
            result.Warnings.Add($"{schemaChanges.Count} runAfterCreateDatabase/alterDatabase script(s) became the first changes: they run once per database, not again when edited.");
        }

        // Warn must run after the loop because it inspects the filled Changes and Repeatables.
        Warn(result, root, options);

        // Each environment, whether passed in or found in a file name, gets an empty JSON settings
        // object.
        foreach (string environment in environments) {
            result.Environments.Add(new ImportedEnvironment(environment, new System.Text.Json.Nodes.JsonObject()));
        }

        if (environments.Count > 0) {
            result.Warnings.Add($"environments {string.Join(", ", environments)} were created for the *.ENV.* scripts; add their connection settings to trek.yaml.");
        }

        // Finish comes last so that every script's user tokens are already recorded.
        tokens.Finish();
        return result;
    }

    // Whether a hash grate recorded matches the script, with its line endings as written or
    // converted to LF, CRLF or CR.
    public static bool HashMatches(string renderedScript, string? storedHash)
    {
        // Single quotes are doubled before the MD5 hash of the UTF-8 bytes is Base64-encoded.
        static string Hash(string text) => Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text.Replace("'", "''", StringComparison.Ordinal))));

        if (string.IsNullOrEmpty(storedHash)) {
            return false;
        }

        // CRLF is folded first and then each lone CR, so a\r\nb\rc becomes a\nb\nc; the four
        // comparisons then try LF, the text as given, CRLF and CR.
        string lf = renderedScript.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return Hash(lf) == storedHash || Hash(renderedScript) == storedHash
            || Hash(lf.Replace("\n", "\r\n", StringComparison.Ordinal)) == storedHash
            || Hash(lf.Replace('\n', '\r')) == storedHash;
    }

    /// <summary>
    /// Kind decides whether a folder's scripts become changes or repeatables, and the run text only
    /// appears in warnings; the position in this array is grate's run order and gives each folder
    /// its rank.
    /// </summary>
    private static readonly (string Folder, Kind Kind, string Run)[] Folders =
    [
        ("beforeMigration", Kind.Repeatable, "everytime"),
        ("alterDatabase", Kind.NoTransactionChange, "anytime"),
        ("runAfterCreateDatabase", Kind.Change, "anytime"),
        ("runBeforeUp", Kind.Repeatable, "anytime"),
        ("up", Kind.Change, "once"),
        ("runFirstAfterUp", Kind.Repeatable, "anytime"),
        // The state folders: each re-applied only when its content changes.
        ("functions", Kind.Repeatable, "anytime"),
        ("views", Kind.Repeatable, "anytime"),
        ("sprocs", Kind.Repeatable, "anytime"),
        ("triggers", Kind.Repeatable, "anytime"),
        ("indexes", Kind.Repeatable, "anytime"),
        ("runAfterOtherAnyTimeScripts", Kind.Repeatable, "anytime"),
        ("permissions", Kind.Repeatable, "everytime"),
        ("afterMigration", Kind.Repeatable, "everytime"),
    ];

    /// <summary>
    /// Lists every .sql file below the folder with a forward-slash relative path and returns them
    /// in grate's order, warning when the plan's ordinal path order differs.
    /// </summary>
    private static IEnumerable<(string Path, string Relative, string Identity)> Scripts(string dir, bool ignoreDirectoryNames, ImportedProject result)
    {
        List<(string Path, string Relative)> files = [.. Directory.EnumerateFiles(dir, "*.sql", SearchOption.AllDirectories)
            .Select(path => (Path: path, Relative: System.IO.Path.GetRelativePath(dir, path).Replace('\\', '/')))];

        // grate orders scripts ignoring case; the plan orders paths ordinally, and the two
        // can disagree.
        Func<(string Path, string Relative), string> name = ignoreDirectoryNames
            ? f => System.IO.Path.GetFileNameWithoutExtension(f.Path)
            : f => System.IO.Path.ChangeExtension(f.Relative, null);

        // With directory names ignored the key is the bare file name, so z/001.sql comes before
        // a/002.sql, which the ordinal path comparison below then reports.
        List<(string Path, string Relative)> grate = [.. files.OrderBy(name, StringComparer.InvariantCultureIgnoreCase)];
        // Ordinal order puts B.sql before a.sql, since capitals sort first, while the
        // case-insensitive order puts a.sql first, so such a pair raises the warning.
        List<(string Path, string Relative)> plan = [.. files.OrderBy(f => f.Relative, StringComparer.Ordinal)];
        if (!grate.Select(f => f.Relative).SequenceEqual(plan.Select(f => f.Relative))) {
            result.Warnings.Add($"{System.IO.Path.GetFileName(dir)}/: grate orders these scripts ignoring case; check the order in trek.plan (repeatables run in path order).");
        }

        return grate.Select(f => (f.Path, f.Relative, identity: ignoreDirectoryNames ? System.IO.Path.GetFileName(f.Path) : f.Relative));
    }

    /// <summary>
    /// The match is on the file name alone and ignores case, so x.env.sql counts too.
    /// </summary>
    private static bool IsEnvironmentFile(string name) => System.IO.Path.GetFileName(name).Contains(".ENV.", StringComparison.InvariantCultureIgnoreCase);

    private static bool IsEverytimeFile(string name)
    {
        string leaf = System.IO.Path.GetFileName(name);
        return leaf.StartsWith("everytime.", StringComparison.InvariantCultureIgnoreCase)
            || leaf.Contains(".everytime.", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Known names are returned in their given spelling when any dot-separated part matches them
    /// ignoring case; guessed names are kept as written and deduplicated ordinally.
    /// </summary>
    private static IEnumerable<string> EnvironmentsOf(string relative, IReadOnlyList<string> known)
    {
        string[] parts = System.IO.Path.GetFileNameWithoutExtension(relative).Split('.');

        // With no environment list, guess from the name: ALLCAPS parts that are not .ENV.
        return known.Count == 0
            ? parts.Where(p => !p.Equals("ENV", StringComparison.InvariantCultureIgnoreCase) && UpperRegex().IsMatch(p)).Distinct(StringComparer.Ordinal)
            : known.Where(e => parts.Contains(e, StringComparer.InvariantCultureIgnoreCase));
    }

    // A script that opens its own transaction is not run inside one.
    private static bool OwnsTransaction(string sql) => BeginTransactionRegex().IsMatch(sql);

    /// <summary>
    /// Adds warnings for unknown top-level folders and for behaviour trek handles differently from
    /// grate.
    /// </summary>
    private static void Warn(ImportedProject result, string root, GrateImportOptions options)
    {
        // Mapped names stand in for grate's names, so a renamed folder is not reported as unknown.
        HashSet<string> known = Folders.Select(f => options.Folders.TryGetValue(f.Folder, out string? name) ? name : f.Folder).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Directories that are neither grate's folders nor mapped onto one.
        foreach (string directory in Directory.EnumerateDirectories(root).Select(Path.GetFileName).Where(d => !known.Contains(d!)).OrderBy(d => d, StringComparer.Ordinal)) {
            result.Warnings.Add(directory is "createDatabase" or "dropDatabase"
                ? $"{directory}/: trek does not create or drop databases; not imported."
                : $"{directory}/: not a grate folder; not imported (use --folder key=name if it is a renamed one).");
        }

        if (result.Changes.Count > 0) {
            result.Warnings.Add("grate has no down scripts, so every change is !irreversible. To add a revert, write revert.sql and remove the flag before baselining existing databases; afterwards use 'trek repair'.");
        }

        // The rank prefix puts a dash before each folder name in repeatable paths, so these
        // segment tests find those folders, including their @env copies.
        if (result.Repeatables.Any(r => r.Path.Contains("-beforeMigration/", StringComparison.Ordinal)
                                        || r.Path.Contains("-permissions/", StringComparison.Ordinal)
                                        || r.Path.Contains("-afterMigration/", StringComparison.Ordinal)
                                        || IsEverytimeFile(r.Path))) {
            result.Warnings.Add("everytime scripts (beforeMigration/, permissions/, afterMigration/, everytime.*) became repeatables: trek runs them when they change, not on every deploy.");
        }

        if (result.Repeatables.Any(r => r.Path.Contains("-runBeforeUp/", StringComparison.Ordinal))) {
            result.Warnings.Add("runBeforeUp/ scripts became repeatables, which run after the changes; if one must run before them, turn it into a change.");
        }
    }

    /// <summary>
    /// One ALLCAPS part: an uppercase letter, then uppercase letters, digits, underscores or
    /// hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z][A-Z0-9_\\-]*$")]
    private static partial Regex UpperRegex();

    /// <summary>
    /// Matches BEGIN TRAN or BEGIN TRANSACTION at the start of any line in any case, but not BEGIN
    /// TRANS, because the word boundary fails before the S.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*BEGIN\s+TRAN(SACTION)?\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex BeginTransactionRegex();

    private sealed partial class Tokens
    {
        /// <summary>
        /// Holds the options and the project for the whole import, so variables and warnings from
        /// all scripts accumulate in one place.
        /// </summary>
        public Tokens(GrateImportOptions options, ImportedProject result)
        {
            this.options = options;
            this.result = result;
        }

        private readonly GrateImportOptions options;
        private readonly ImportedProject result;
        /// <summary>
        /// User tokens seen so far, ignoring case, so {{Foo}} and {{foo}} count once and the first
        /// spelling is kept.
        /// </summary>
        private readonly SortedSet<string> used = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Splits the text around each {{word}} match: the literal pieces go through EscapeLiteral
        /// and each token becomes {name} as Map returns it, so USE {{DatabaseName}}; becomes the
        /// escaped USE , then {db}, then the escaped semicolon.
        /// </summary>
        public string Convert(string text, string source)
        {
            // With token replacement disabled, the text is kept as it stands.
            if (options.TokenReplacementDisabled) {
                return result.EscapeLiteral(text, source);
            }

            var sb = new StringBuilder(text.Length);
            int last = 0;
            foreach (Match match in TokenRegex().Matches(text)) {
                sb.Append(result.EscapeLiteral(text[last..match.Index], source));
                sb.Append('{').Append(Map(match.Groups["key"].Value, source)).Append('}');
                // Last marks the end of the previous match, so the tail after the final token is
                // appended below.
                last = match.Index + match.Length;
            }

            sb.Append(result.EscapeLiteral(text[last..], source));
            return sb.ToString();
        }

        // A user token with a value becomes that variable's value; one without is declared
        // and reported undefined.
        public void Finish()
        {
            foreach (string token in used) {
                string variable = ImportedProject.VariableName(token, Tool);
                // The lookup ignores case; with no match FirstOrDefault yields a pair whose Key is
                // null.
                KeyValuePair<string, string> value = options.Tokens.FirstOrDefault(t => string.Equals(t.Key, token, StringComparison.OrdinalIgnoreCase));
                if (value.Key is not null) {
                    result.Variables[variable] = result.EscapeLiteral(value.Value, $"token {token}");
                }
                else {
                    result.UndefinedVariables.Add(variable);
                }
            }

            // The list also holds the connection-string and setting variables that Map added.
            if (result.UndefinedVariables.Count > 0) {
                result.Warnings.Add("grate takes user tokens on the command line (--ut), so their values are unknown: " + string.Join(", ", result.UndefinedVariables) + ". Define them in trek.yaml, or import with --var name=value.");
            }
        }

        private string Map(string token, string source)
        {
            // Matching is on the lowercased token, so {{DATABASENAME}} and {{DatabaseName}} both
            // map to db.
            switch (token.ToLowerInvariant()) {
                case "databasename":
                    return "db";

                case "servername":
                    return "db.host";

                case "environmentname":
                case "environmentnames":
                    return "env";

                case "schemaname":
                    result.Variables["grate.SchemaName"] = ForeignJournal.GrateDefaultSchema;
                    return "grate.SchemaName";

                // Names grate's own tables.
                case "versiontablename":
                case "scriptsruntablename":
                case "scriptsrunerrorstablename":
                {
                    // For {{ScriptsRunTableName}} the variable grate.ScriptsRunTableName gets the
                    // value grate.ScriptsRun; the variable name keeps the token's own spelling.
                    string name = token.ToLowerInvariant() switch
                    {
                        "scriptsruntablename" => "ScriptsRun",
                        "scriptsrunerrorstablename" => "ScriptsRunErrors",
                        _ => "Version",
                    };
                    result.Variables["grate." + token] = "grate." + name;
                    return "grate." + token;
                }

                case "connectionstring":
                case "connectionstringadmin":
                    result.UndefinedVariables.Add("grate." + token);
                    // Note keeps one copy of each message, so a token repeated in one file is
                    // reported once for that file.
                    Note($"{source}: {{{{{token}}}}} became {{grate.{token}}}; trek never puts connection strings into scripts, so set a value yourself if you really need it.");
                    return "grate." + token;
            }

            // {upFolderName} and friends name the folder the scripts were read from.
            if (token.EndsWith("FolderName", StringComparison.OrdinalIgnoreCase)) {
                // upFolderName gives the key up and the value of its mapped folder or up itself;
                // ViewsFolderName matches views ignoring case, and an unknown prefix is used as
                // written.
                string key = token[..^"FolderName".Length];
                string folder = Folders.FirstOrDefault(f => f.Folder.Equals(key, StringComparison.OrdinalIgnoreCase)).Folder ?? key;
                result.Variables["grate." + token] = options.Folders.TryGetValue(folder, out string? mapped) ? mapped : folder;
                return "grate." + token;
            }

            // Tokens naming grate's own settings have no value here and are reported undefined.
            if (BuiltInSettingRegex().IsMatch(token)) {
                result.UndefinedVariables.Add("grate." + token);
                Note($"{source}: grate setting token {{{{{token}}}}} became {{grate.{token}}}, which you must define.");
                return "grate." + token;
            }

            // Any other token is a user token, resolved in Finish once all scripts are read.
            used.Add(token);
            return ImportedProject.VariableName(token, Tool);
        }

        private void Note(string message)
        {
            if (!result.Warnings.Contains(message)) {
                result.Warnings.Add(message);
            }
        }

        /// <summary>
        /// Only word characters between the braces match, so {{ name }} with spaces is left as
        /// literal text.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"\{\{(?<key>\w+)\}\}")]
        private static partial Regex TokenRegex();

        [System.Text.RegularExpressions.GeneratedRegex(@"^(Baseline|CommandTimeout|CommandTimeoutAdmin|DatabaseType|DisableTokenReplacement|DoNotAlterDatabase|DoNotCreateDatabase|DoNotStoreScriptsRunText|Drop|DryRun|OutputPath|RepositoryPath|Restore|RunAllAnyTimeScripts|Silent|SqlFilesDirectory|Version|WarnAndIgnoreOnOneTimeScriptChanges|WarnOnOneTimeScriptChanges|WithTransaction)$", RegexOptions.IgnoreCase)]
        private static partial Regex BuiltInSettingRegex();
    }

    private enum Kind
    {
        Change,
        NoTransactionChange,
        Repeatable,
    }
}
