/*
 * Converts a Flyway migration folder into an ImportedProject. It reads an optional Flyway
 * configuration, collects script files from the configured or guessed locations, and sorts each
 * file by name into versioned, undo, repeatable or baseline scripts, or ignores it. Versioned
 * scripts become changes in version order, each paired with its undo script as a revert, and
 * repeatables are added by description. Script text passes through Placeholders, which rewrites
 * placeholders into trek variables and records which names were used; Finish and the environment
 * overlays read that record, so they run only after every script is converted. Problems that do
 * not stop the import are collected as warnings.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Plan;

namespace Lanrafen.Trek.Core.Import;

public static partial class FlywayImporter
{
    public const string Tool = "Flyway";

    public static ImportedProject Import(FlywayImportOptions options)
    {
        var root = Path.GetFullPath(options.Path);
        if (!Directory.Exists(root))
        {
            throw new MigrationException("'" + options.Path + "' is not a folder.");
        }

        // An explicit config file wins over the search; with none found, the import continues on
        // FlywayConfig.Empty and the fallbacks passed to each Get below.
        var configPath = options.ConfigFile ?? FindConfig(root);
        var config = configPath is null ? FlywayConfig.Empty : FlywayConfig.Load(configPath);
        var result = new ImportedProject { Tool = Tool };
        if (configPath is not null)
        {
            result.Warnings.Add("read settings from " + Path.GetRelativePath(Environment.CurrentDirectory, configPath) + ".");
        }

        // Prefixes, separator and suffixes fall back to V, U, R, B, '__' and '.sql'; a missing or
        // empty suffix list also gives '.sql'.
        var syntax = new Syntax(
            config.Get("flyway.sqlMigrationPrefix", "V"),
            config.Get("flyway.undoSqlMigrationPrefix", "U"),
            config.Get("flyway.repeatableSqlMigrationPrefix", "R"),
            config.Get("flyway.baselineMigrationPrefix", "B"),
            config.Get("flyway.sqlMigrationSeparator", "__"),
            config.GetList("flyway.sqlMigrationSuffixes") is { Count: > 0 } suffixes ? suffixes : [".sql"]);

        // Locations given in the options replace the configured ones entirely rather than adding
        // to them.
        var locations = options.Locations.Count > 0 ? options.Locations : config.GetList("flyway.locations");
        // Folders are enumerated recursively, and Distinct drops repeated path strings: when root
        // and root/sql are both locations, the files under sql appear twice, and without it one
        // file would clash with itself as a duplicate version.
        var files = Locations(root, locations, result)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
            .Where(f => syntax.Suffixes.Any(s => f.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Keyed by Version, so changes come out in numeric version order whatever the enumeration
        // order; Version equality pads with zeros, so V1 and V1.0 share a key.
        var versioned = new SortedDictionary<Version, Script>();
        var undos = new Dictionary<Version, Script>();
        var repeatables = new SortedDictionary<string, Script>(StringComparer.Ordinal);
        var ignored = new List<string>();
        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            // The first suffix in list order that matches is stripped; with suffixes '.sql' and
            // '.pg.sql', 'V1__a.pg.sql' keeps the stem 'V1__a.pg'.
            var suffix = syntax.Suffixes.First(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
            var stem = name[..^suffix.Length];
            var script = new Script(path, name);

            // Prefixes are tried as versioned, undo, repeatable, then baseline, so a name fitting
            // several custom prefixes takes the first; a versioned-looking name with a non-numeric
            // version, such as 'V1a__x', fails every test and is ignored.
            if (TryVersioned(stem, syntax.Versioned, syntax.Separator, out var version, out var description))
            {
                // Equal versions in different spellings clash too: V1__a and V1.0__b throw here.
                if (versioned.TryGetValue(version, out var clash))
                {
                    throw new MigrationException($"Flyway version {version} is used by both {clash.FileName} and {name}.");
                }

                versioned[version] = script with { Description = description };
            }
            else if (TryVersioned(stem, syntax.Undo, syntax.Separator, out version, out description))
            {
                undos[version] = script with { Description = description };
            }
            else if (stem.StartsWith(syntax.Repeatable + syntax.Separator, StringComparison.Ordinal))
            {
                // The description is all text after the repeatable prefix and separator, so
                // 'R__views' gives 'views'; it also keys the sorted map, so repeatables come out
                // in ordinal description order.
                var desc = stem[(syntax.Repeatable.Length + syntax.Separator.Length)..];
                if (!repeatables.TryAdd(desc, script with { Description = desc }))
                {
                    throw new MigrationException("Two repeatable migrations have the description '" + desc + "'.");
                }
            }
            else if (TryVersioned(stem, syntax.Baseline, syntax.Separator, out var baselineAt, out _))
            {
                // A baseline script is matched only to warn about it; nothing from it is imported.
                result.Warnings.Add(name + ": baseline migrations are not imported. New databases get the V scripts it replaces;"
                    + " adopt existing databases with 'trek baseline --from flyway'.");
            }
            else
            {
                ignored.Add(name);
            }
        }

        if (ignored.Count > 0)
        {
            // Ignored names are sorted ordinally so the warning reads the same whatever the
            // enumeration order.
            result.Warnings.Add("not imported (callbacks or other files): " + string.Join(", ", ignored.Order(StringComparer.Ordinal))
                + ". trek has no callbacks; turn scripts that must run on every deploy into repeatables.");
        }

        // Undo scripts alone do not count, since an undo is imported only alongside its versioned
        // partner.
        if (versioned.Count == 0 && repeatables.Count == 0)
        {
            throw new MigrationException("No Flyway migrations found under '" + options.Path + "'. Pass the folder holding V1__*.sql files, or --location.");
        }

        var placeholders = new Placeholders(config, result);
        foreach (var (version, script) in versioned)
        {
            var text = Read(script.Path);
            var flags = ChangeFlags.None;
            // Only versioned scripts are checked for a '.conf' sidecar; executeInTransaction
            // defaults to true, so only an explicit false marks the change NoTransaction.
            var sidecar = ScriptConfig(script.Path, result);
            if (sidecar is not null && !sidecar.GetBool("executeInTransaction", true))
            {
                flags |= ChangeFlags.NoTransaction;
            }

            string? revert = null;
            // Remove finds the undo by Version equality and consumes it, so whatever remains in
            // undos afterwards has no versioned partner and is warned about below; no undo means
            // the change is marked Irreversible.
            if (undos.Remove(version, out var undo))
            {
                revert = placeholders.Convert(Read(undo.Path), undo.FileName);
            }
            else
            {
                flags |= ChangeFlags.Irreversible;
            }

            // Underscores in the description become spaces, so 'Add_dogs' is proposed as the name
            // 'Add dogs'.
            var name = result.UniqueName(script.Description.Replace('_', ' '), "v" + version, "v" + version);
            // The checksum is taken from the raw file text before placeholder conversion, and the
            // label prints the parsed version, so 'V1_2' is labelled 'flyway V1.2'.
            result.Changes.Add(new ImportedChange(name, placeholders.Convert(text, script.FileName), revert, flags,
                "flyway V" + version + " checksum " + Crc32.Flyway(text).ToString(System.Globalization.CultureInfo.InvariantCulture), script.FileName));
        }

        foreach (var undo in undos.Values)
        {
            result.Warnings.Add(undo.FileName + ": undo migration without a matching versioned migration; not imported.");
        }

        foreach (var (name, script) in repeatables)
        {
            // Each repeatable is named by its description plus '.sql'.
            result.Repeatables.Add(new ImportedRepeatable(name + ".sql", placeholders.Convert(Read(script.Path), script.FileName), script.FileName));
        }

        if (repeatables.Count > 0)
        {
            result.Warnings.Add("'trek baseline --from flyway' records the repeatable migrations Flyway already applied with the same text;"
                + " any others run on the first trek deploy.");
        }

        var irreversible = result.Changes.Count(c => c.Flags.HasFlag(ChangeFlags.Irreversible));
        if (irreversible > 0)
        {
            result.Warnings.Add($"{irreversible} of {result.Changes.Count} change(s) had no undo migration and are marked !irreversible."
                + " To add a revert later, write revert.sql and remove the flag before baselining existing databases; afterwards use 'trek repair'.");
        }

        // Finish and Environments read the placeholder names and user flag gathered by every
        // Convert call above, so they must come after all scripts are converted.
        placeholders.Finish();
        Environments(config, placeholders, options.MapConnection, result);
        return result;
    }

    /// <summary>
    /// Candidates are checked in this order and the first existing file wins, so a root flyway.toml
    /// beats any file under conf.
    /// </summary>
    private static string? FindConfig(string root) =>
        new[] { "flyway.toml", "flyway.conf", "conf/flyway.toml", "conf/flyway.conf" }.Select(f => Path.Combine(root, f)).FirstOrDefault(File.Exists);

    /// <summary>
    /// Resolves each configured location to an existing folder: 'classpath:' maps under
    /// src/main/resources of the root, 'filesystem:' or a bare path is taken as given or relative
    /// to the root, and a missing folder only adds a warning.
    /// </summary>
    private static IEnumerable<string> Locations(string root, IReadOnlyList<string> configured, ImportedProject result)
    {
        var folders = new List<string>();
        foreach (var location in configured)
        {
            if (location.StartsWith("classpath:", StringComparison.OrdinalIgnoreCase))
            {
                var resource = Path.Combine(root, "src", "main", "resources", location["classpath:".Length..].TrimStart('/'));
                if (Directory.Exists(resource))
                {
                    folders.Add(resource);
                }
                else
                {
                    result.Warnings.Add("location '" + location + "' is on the Java classpath; pass the folder with --location.");
                }
            }
            else
            {
                var folder = location.StartsWith("filesystem:", StringComparison.OrdinalIgnoreCase) ? location["filesystem:".Length..] : location;
                folder = Path.GetFullPath(Path.IsPathRooted(folder) ? folder : Path.Combine(root, folder));
                if (Directory.Exists(folder))
                {
                    folders.Add(folder);
                }
                else
                {
                    result.Warnings.Add("location '" + location + "' does not exist; skipped.");
                }
            }
        }

        // The guessed folders are tried only when no location was configured at all; if locations
        // were configured but none exist, the list stays empty and Import fails for lack of
        // migrations.
        if (folders.Count == 0 && configured.Count == 0)
        {
            // The first candidate that exists wins and the rest are skipped; with none, the root
            // itself is searched recursively.
            foreach (var candidate in new[] { "sql", Path.Combine("src", "main", "resources", "db", "migration"), Path.Combine("db", "migration") })
            {
                var folder = Path.Combine(root, candidate);
                if (Directory.Exists(folder))
                {
                    folders.Add(folder);
                    break;
                }
            }

            if (folders.Count == 0)
            {
                folders.Add(root);
            }
        }

        return folders;
    }

    /// <summary>Splits "V1_2__Add_dogs" into version 1.2 and description "Add_dogs"; false when the prefix, separator or version does not fit.</summary>
    private static bool TryVersioned(string stem, string prefix, string separator, out Version version, out string description)
    {
        version = default;
        description = string.Empty;
        if (!stem.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The first separator after the prefix ends the version, so 'V1__2__x' gives version 1 and
        // description '2__x', while the single underscore in 'V1_2__x' is not taken for the
        // separator.
        var split = stem.IndexOf(separator, prefix.Length, StringComparison.Ordinal);
        if (split < 0)
        {
            return false;
        }

        var number = stem[prefix.Length..split];
        // Only digit groups joined by dots or underscores pass, so Version.Parse below cannot fail
        // on them; an empty version, as in 'V__x', is rejected.
        if (!VersionRegex().IsMatch(number))
        {
            return false;
        }

        version = Version.Parse(number);
        description = stem[(split + separator.Length)..];
        return true;
    }

    private static FlywayConfig? ScriptConfig(string scriptPath, ImportedProject result)
    {
        // The sidecar path is the script's full path plus '.conf', e.g. 'V1__a.sql.conf'.
        var sidecar = scriptPath + ".conf";
        if (!File.Exists(sidecar))
        {
            return null;
        }

        var values = FlywayConfig.ParseConf(File.ReadAllText(sidecar, System.Text.Encoding.UTF8));
        // Each key from WithPrefix(string.Empty) other than executeInTransaction, compared
        // case-insensitively, gets its own warning; the settings are still returned.
        foreach (var key in values.WithPrefix(string.Empty).Select(kv => kv.Key)
            .Where(k => !string.Equals(k, "executeInTransaction", StringComparison.OrdinalIgnoreCase)))
        {
            result.Warnings.Add(Path.GetFileName(sidecar) + ": setting '" + key + "' has no trek equivalent; ignored.");
        }

        return values;
    }

    private static string Read(string path) => File.ReadAllText(path, System.Text.Encoding.UTF8);

    private static void Environments(FlywayConfig config, Placeholders placeholders, ConnectionMapper? map, ImportedProject result)
    {
        // Named environments take precedence; a bare flyway.url yields one environment called
        // 'default' read from the 'flyway.' keys, and with neither no environment is added and
        // DefaultEnvironment ends up null.
        var named = config.EnvironmentNames;
        var sources = new List<(string Name, string Prefix)>();
        if (named.Count > 0)
        {
            sources.AddRange(named.Select(n => (n, "environments." + n + ".")));
        }
        else if (config["flyway.url"] is not null)
        {
            sources.Add(("default", "flyway."));
        }

        foreach (var (environmentName, prefix) in sources)
        {
            var connection = new JsonObject();
            var url = config[prefix + "url"];
            // Only a non-empty URL is mapped; without one the connection holds at most the
            // placeholder variables.
            if (url is { Length: > 0 })
            {
                if (map is null)
                {
                    result.Warnings.Add("environment '" + environmentName + "': no connection mapping available; set host and database by hand.");
                }
                else
                {
                    var mapped = map(new ConnectionToImport(environmentName, url, config[prefix + "user"], config[prefix + "password"]), result.Warnings);
                    if (mapped is not null)
                    {
                        foreach (var (key, value) in mapped)
                        {
                            // The mapper's nodes are deep-cloned because a JsonNode can have only
                            // one parent, and attaching an already parented node would throw.
                            connection[key] = value?.DeepClone();
                        }
                    }
                }
            }

            var variables = placeholders.EnvironmentVariables(environmentName, prefix);
            if (variables is { Count: > 0 })
            {
                connection["variables"] = variables;
            }

            result.Environments.Add(new ImportedEnvironment(ValidEnvironmentName(environmentName), connection));
        }

        // flyway.environment is used only when it equals a stored name, which is already
        // underscore-trimmed; otherwise the first environment becomes the default.
        var selected = config["flyway.environment"];
        result.DefaultEnvironment = selected is not null && result.Environments.Any(e => e.Name == selected)
            ? selected
            : result.Environments.FirstOrDefault()?.Name;
    }

    private static string ValidEnvironmentName(string name)
    {
        // Flyway permits a leading underscore, which trek reserves.
        var trimmed = name.TrimStart('_');
        // A name made only of underscores, such as '__', trims to empty and becomes 'default'.
        return trimmed.Length > 0 ? trimmed : "default";
    }

    [GeneratedRegex(@"^[0-9]+([._][0-9]+)*$")]
    private static partial Regex VersionRegex();

    /// <summary>A custom migration syntax from flyway.conf; versions must be numeric so order is defined.</summary>
    private sealed record Syntax(string Versioned, string Undo, string Repeatable, string Baseline, string Separator, IReadOnlyList<string> Suffixes);

    private sealed record Script(string Path, string FileName) { public string Description { get; init; } = string.Empty; }

    /// <summary>A version made of dot- or underscore-separated numbers, compared part by part as Flyway does ('8.15' before '9.5').</summary>
    public readonly record struct Version(BigInteger[] Parts) : IComparable<Version>
    {
        /// <summary>
        /// Both separators split parts, so '1_2' and '1.2' parse to the same parts [1, 2];
        /// BigInteger keeps very long numeric versions from overflowing.
        /// </summary>
        public static Version Parse(string text) => new(text.Split('.', '_').Select(p => BigInteger.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray());

        public int CompareTo(Version other)
        {
            // Missing trailing parts count as zero, so 1.0 equals 1, and 1.10 sorts after 1.9
            // because 10 > 9.
            for (var i = 0; i < Math.Max(Parts.Length, other.Parts.Length); i++)
            {
                var compared = (i < Parts.Length ? Parts[i] : BigInteger.Zero).CompareTo(i < other.Parts.Length ? other.Parts[i] : BigInteger.Zero);
                if (compared != 0)
                {
                    return compared;
                }
            }

            return 0;
        }

        /// <summary>
        /// Equality follows CompareTo instead of the record default, which would compare the array
        /// references.
        /// </summary>
        public bool Equals(Version other) => CompareTo(other) == 0;

        /// <summary>
        /// Hashing the parts with trailing zeros removed keeps equal versions equal in hash, so the
        /// undo dictionary finds U1's script when looked up with V1.0.
        /// </summary>
        public override int GetHashCode() => string.Join('.', Trimmed()).GetHashCode(StringComparison.Ordinal);

        /// <summary>
        /// Every part is printed as parsed, so 1.0 prints as '1.0' even though it equals 1.
        /// </summary>
        public override string ToString() => string.Join('.', Parts.Select(p => p.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        private IEnumerable<BigInteger> Trimmed()
        {
            var last = Parts.Length - 1;
            // The loop stops at the first part so at least one remains: [0, 0] trims to [0] and
            // [1, 2, 0] to [1, 2].
            while (last > 0 && Parts[last].IsZero)
            {
                last--;
            }

            return Parts.Take(last + 1);
        }
    }

    /// <summary>
    /// Turns Flyway's placeholders into trek variables; the literal text around them is escaped.
    /// Replacements come from the configuration only; nothing is read from the disk.
    /// </summary>
    private sealed class Placeholders
    {
        private readonly FlywayConfig config;
        private readonly ImportedProject result;
        private readonly bool enabled;
        private readonly Regex token;
        private readonly Dictionary<string, string> global = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-builtin placeholder names met by Map, case-insensitive; Finish and
        /// EnvironmentVariables define values only for these.
        /// </summary>
        private readonly HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Map when any script uses ${flyway:user}.
        /// </summary>
        private bool usesUser;

        public Placeholders(FlywayConfig config, ImportedProject result)
        {
            this.config = config;
            this.result = result;
            enabled = config.GetBool("flyway.placeholderReplacement", true);
            // The name is the shortest run without line breaks between prefix and suffix, so
            // '${a}${b}' yields 'a' and 'b', and no placeholder spans lines.
            token = new(
                Regex.Escape(config.Get("flyway.placeholderPrefix", "${")) + "(?<name>[^\r\n]+?)" + Regex.Escape(config.Get("flyway.placeholderSuffix", "}")),
                RegexOptions.CultureInvariant);

            // Global values come from each flyway.placeholders.<name> key and are looked up
            // case-insensitively.
            foreach (var (name, value) in config.WithPrefix("flyway.placeholders."))
            {
                global[name] = value;
            }

            if (!enabled)
            {
                result.Warnings.Add("flyway.placeholderReplacement is false: placeholders were left as text.");
            }
        }

        public string Convert(string text, string source)
        {
            // With replacement off, the whole text is escaped, so placeholders stay literal, Map
            // never runs and used stays empty.
            if (!enabled)
            {
                return result.EscapeLiteral(text, source);
            }

            var builder = new System.Text.StringBuilder(text.Length);
            var at = 0;
            // Text between matches is escaped and each match becomes the name from Map in braces;
            // 'USE ${db}' gives the escaped 'USE ' followed by Map's name for 'db' in braces.
            foreach (Match match in token.Matches(text))
            {
                builder.Append(result.EscapeLiteral(text[at..match.Index], source));
                builder.Append('{').Append(Map(match.Groups["name"].Value, source)).Append('}');
                at = match.Index + match.Length;
            }

            // The tail after the last match, or the whole text when nothing matched, is escaped
            // last.
            builder.Append(result.EscapeLiteral(text[at..], source));
            return builder.ToString();
        }

        /// <summary>Adds the variables this import used: global values and builtins now, per-environment ones in each overlay.</summary>
        public void Finish()
        {
            // A used name with a global value becomes a project variable; without one it is left
            // to the overlays only when there is at least one named environment and each defines
            // it. With dev and prod, a value in both stays per-environment, while a value in dev
            // alone makes it undefined.
            foreach (var name in used)
            {
                var variable = ImportedProject.VariableName(name, "flyway");
                if (global.TryGetValue(name, out var value))
                {
                    result.Variables[variable] = result.EscapeLiteral(value, "placeholder " + name);
                }
                else if (!config.EnvironmentNames.All(e => EnvironmentValue(e, name) is not null) || config.EnvironmentNames.Count == 0)
                {
                    result.UndefinedVariables.Add(variable);
                }
            }

            if (usesUser)
            {
                // A shared flyway.user becomes a project variable; otherwise the name is undefined
                // unless every named environment sets its own user.
                var shared = config["flyway.user"];
                if (shared is not null)
                {
                    result.Variables["flyway.user"] = shared;
                }
                else if (config.EnvironmentNames.Count == 0 || config.EnvironmentNames.Any(e => config["environments." + e + ".user"] is null))
                {
                    result.UndefinedVariables.Add("flyway.user");
                    Note("${flyway:user} became {flyway.user}; set it to the database user in trek.yaml.");
                }
            }

            // Global placeholders that no script used are reported and dropped.
            foreach (var (name, _) in global.Where(kv => !used.Contains(kv.Key)))
            {
                result.Warnings.Add("placeholder '" + name + "' is defined but no script uses it; not imported.");
            }
        }

        /// <summary>The per-environment placeholder values and user for one overlay.</summary>
        public JsonObject? EnvironmentVariables(string environment, string prefix)
        {
            // Returns an empty object, not null, when nothing applies; the caller skips it by its
            // Count check.
            var variables = new JsonObject();
            foreach (var name in used)
            {
                var value = EnvironmentValue(environment, name);
                if (value is not null)
                {
                    variables[ImportedProject.VariableName(name, "flyway")] = result.EscapeLiteral(value, "placeholder " + name);
                }
            }

            // The 'default' environment built from the 'flyway.' keys is skipped because its user
            // is the shared flyway.user that Finish handles.
            if (usesUser && prefix != "flyway.")
            {
                var user = config[prefix + "user"];
                if (user is not null)
                {
                    variables["flyway.user"] = user;
                }
            }

            return variables;
        }

        /// <summary>
        /// The flyway.placeholders form under the environment is tried first, then the shorter
        /// placeholders form.
        /// </summary>
        private string? EnvironmentValue(string environment, string name) =>
            config["environments." + environment + ".flyway.placeholders." + name]
            ?? config["environments." + environment + ".placeholders." + name];

        private string Map(string name, string source)
        {
            // Names without the 'flyway:' prefix are user placeholders, recorded for Finish and
            // the overlays and renamed by VariableName.
            if (!name.StartsWith("flyway:", StringComparison.OrdinalIgnoreCase))
            {
                used.Add(name);
                return ImportedProject.VariableName(name, "flyway");
            }

            // The builtin name after 'flyway:' is matched case-insensitively; some builtins also
            // set a project variable or leave a note.
            switch (name["flyway:".Length..].ToLowerInvariant())
            {
                case "database": return "db";
                case "environment": return "env";
                case "timestamp":
                    Note("${flyway:timestamp} became {deploy.utc} (ISO 8601 UTC, e.g. 2026-11-03T14:10:00Z; Flyway wrote local 'yyyy-MM-dd HH:mm:ss').");
                    return "deploy.utc";
                case "filename":
                    Note("${flyway:filename} became {change}, the trek change or repeatable name, not the original file name.");
                    return "change";
                case "defaultschema":
                    // The default schema is flyway.defaultSchema, else the first of
                    // flyway.schemas, else 'dbo'.
                    result.Variables["flyway.defaultSchema"] = config["flyway.defaultSchema"] ?? config.GetList("flyway.schemas").FirstOrDefault() ?? "dbo";
                    return "flyway.defaultSchema";
                case "table":
                    result.Variables["flyway.table"] = config.Get("flyway.table", "flyway_schema_history");
                    return "flyway.table";
                case "user":
                    usesUser = true;
                    return "flyway.user";
                case "workingdirectory":
                    result.Variables["flyway.workingDirectory"] = ".";
                    Note("${flyway:workingDirectory} became {flyway.workingDirectory} (set to '.'); check its value.");
                    return "flyway.workingDirectory";
                default:
                    // Unknown builtins become undefined variables with ':' turned into '.'; the
                    // note names the script, so each script using one gets its own note.
                    var variable = ImportedProject.VariableName(name.Replace(':', '.'), "flyway");
                    result.UndefinedVariables.Add(variable);
                    Note(source + ": ${" + name + "} has no trek equivalent; it became {" + variable + "}, which you must define.");
                    return variable;
            }
        }

        private void Note(string message)
        {
            // Identical messages are added once, so a builtin used in many scripts is noted a
            // single time.
            if (!result.Warnings.Contains(message))
            {
                result.Warnings.Add(message);
            }
        }
    }
}
