/*
 * Command handlers for inspecting and provisioning an environment's resources and for forgetting
 * saved Entra sign-ins, plus the helpers the other command files share. An engine command calls
 * Connect, which opens the workspace through Open (a folder, or a bundle extracted once per
 * process and cached by path), loads trek.yaml, resolves and validates the environment, loads the
 * project, opens any SSH tunnel and token sources through Prepare, opens a session and wraps it in
 * a MigrationEngine. The returned context is disposed by the caller with await using. Confirm
 * gates changes by environment protection and --yes, and AddChange writes a change folder before
 * appending its plan line.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrafen.Trek.Connectivity;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Bundles;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Conversion;
using Lanrafen.Trek.Core.Engine;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Cli;

/// <summary>The commands: engine commands go through a connected project, the rest operate on files only.</summary>
public static partial class Commands
{
    /// <summary>Shows the recorded environment and the resource changes the target needs.</summary>
    public static async Task<int> EnvStatus(GlobalOptions g, CancellationToken ct)
    {
        // Opens the project, configuration, tunnel and session together; disposing the context at
        // the end of the method releases them.
        await using var ctx = await Connect(g, ct);
        var recorded = await ctx.Engine.GetRecordedEnvironmentAsync(ct);
        var actions = await ctx.Engine.PlanResourcesAsync(ct);

        // The JSON branch returns Ok whatever the plan holds, so conflicts appear only as entries
        // whose action is "conflict".
        if (g.Out.Json)
        {
            g.Out.WriteJson(new
            {
                environment = ctx.Environment.Name,
                recorded,
                changes = actions.Select(a => new { action = a.Kind.ToString().ToLowerInvariant(), type = a.ResourceType, name = a.Name, description = a.Description })
            });
            return Ok;
        }

        g.Out.Line("environment", ctx.Environment.Name);
        g.Out.Line("recorded env", recorded ?? "(not yet deployed)");
        g.Out.Line("target", ctx.Session.Description);
        PrintResources(g, actions);
        // In text mode a single Conflict action makes the exit code Failed, so scripts can stop
        // before provisioning.
        return actions.Any(a => a.Kind == ResourceActionKind.Conflict) ? Failed : Ok;
    }

    /// <summary>Brings the target's environment resources up to date: additive by default, destructive only on request.</summary>
    public static async Task<int> EnvProvision(GlobalOptions g, bool dryRun, bool allowDestructive, bool yes, CancellationToken ct)
    {
        // The plan is computed here only to size the confirmation prompt; ProvisionAsync below
        // recomputes and applies changes itself using the same dryRun and allowDestructive flags.
        await using var ctx = await Connect(g, ct);
        // Only Apply actions count, plus Destructive ones when they were requested; InSync and
        // Conflict actions are never counted or announced.
        var changes = (await ctx.Engine.PlanResourcesAsync(ct))
            .Where(a => a.Kind == ResourceActionKind.Apply || (allowDestructive && a.Kind == ResourceActionKind.Destructive))
            .ToList();
        // A dry run or an empty plan never prompts.
        if (!dryRun && changes.Count > 0)
        {
            var destructive = changes.Count(a => a.Kind == ResourceActionKind.Destructive);
            // Purely additive changes to an unprotected environment go ahead without asking;
            // otherwise Confirm is called with force set when anything is destructive, which makes
            // it demand the typed environment name even if the environment is not marked
            // protected. Example: 3 Apply and 1 Destructive ask "Apply 4 resource change(s) to
            // 'prod', 1 destructive?".
            if (destructive > 0 || ctx.Environment.Protected)
                Confirm(g, yes, ctx.Environment,
                    $"Apply {changes.Count} resource change(s) to '{ctx.Environment.Name}'{(destructive > 0 ? $", {destructive} destructive" : string.Empty)}?", destructive > 0);
        }
        var applied = await ctx.Engine.ProvisionAsync(dryRun, allowDestructive, ct);
        g.Out.Success(applied.Count == 0 ? "environment resources are up to date." : $"{(dryRun ? "would apply" : "applied")} {applied.Count} resource change(s).");
        return Ok;
    }

    /// <summary>Forgets the saved Entra sign-ins so the next run signs in again. Nothing else is touched.</summary>
    public static int AuthClear(GlobalOptions g)
    {
        // The count returned by ClearSavedSignIns is reported as is, so zero is a normal outcome.
        int cleared = EntraTokenProvider.ClearSavedSignIns();
        g.Out.Success($"forgot {cleared} saved Entra sign-in(s). Cached tokens are no longer used; the next run signs in again.");
        return Ok;
    }

    static void PrintResources(GlobalOptions g, IReadOnlyList<ResourceAction> actions)
    {
        foreach (var action in actions)
        {
            // Each action kind maps to a one-character marker and an ANSI color escape: green "=",
            // yellow "+", red "-" and "!", gray blank for any other kind.
            var (glyph, color) = action.Kind switch
            {
                ResourceActionKind.InSync => ("=", "\x1b[32m"),
                ResourceActionKind.Apply => ("+", "\x1b[33m"),
                ResourceActionKind.Destructive => ("-", "\x1b[31m"),
                ResourceActionKind.Conflict => ("!", "\x1b[31m"),
                _ => (" ", "\x1b[90m"),
            };
            // Written straight to standard output rather than through g.Out, so these lines follow
            // the three labelled lines printed by EnvStatus.
            Console.WriteLine($"  {g.Out.Paint(glyph, color)} {action.ResourceType} {action.Name}: {action.Description}");
        }
    }

    /// <summary>Masks password-bearing entries anywhere in a JSON document (trek env show).</summary>
    static void Mask(JsonNode node)
    {
        // Walks objects and arrays recursively; a scalar or a null node matches no case and is
        // left as is.
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied to a list first because the loop assigns obj[key], and
                // changing a JsonObject while enumerating it directly would throw.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    var lower = key.ToLowerInvariant();
                    // Matching is by lowercase suffix, so "DbPassword", "clientSecret" and
                    // "sshPassphrase" are masked; only scalar values are replaced, and an object
                    // or array under such a key is descended into instead.
                    if (obj[key] is JsonValue && (lower.EndsWith("password", StringComparison.Ordinal) || lower.EndsWith("secret", StringComparison.Ordinal)
                                                  || lower.EndsWith("accesstoken", StringComparison.Ordinal) || lower.EndsWith("passphrase", StringComparison.Ordinal)))
                    {
                        obj[key] = "********";
                        continue;
                    }
                    // A connection string keeps its other settings and only has its password
                    // masked.
                    if (lower == "connectionstring")
                    {
                        var cs = obj[key]?.ToString();
                        if (cs is not null)
                        {
                            // Each password or pwd setting has its value up to the next ';'
                            // replaced, keeping the key as written: "Server=x;Pwd=abc;Database=d"
                            // becomes "Server=x;Pwd=********;Database=d".
                            obj[key] = Regex.Replace(cs, @"(?i)(password|pwd)\s*=\s*[^;]*", "$1=********");
                            continue;
                        }
                    }
                    // A null connection string value falls through to here and is left unchanged.
                    Mask(obj[key]!);
                }
                break;
            case JsonArray arr:
                foreach (var item in arr)
                    Mask(item!);
                break;
        }
    }

    /// <summary>
    /// Loads the project without an environment name, for commands that only read or write files
    /// and never open a session.
    /// </summary>
    static (MigrationProject Project, IDatabaseProvider Provider) LoadProject(GlobalOptions g)
    {
        var ws = Open(g);
        var provider = TrekConfig.Load(ws.ConfigDir).CreateProvider();
        return (MigrationProject.Load(ws.ProjectDir, provider.Id, includes: provider.Includes), provider);
    }

    /// <summary>
    /// The project, whether it is a folder or a bundle. A working copy is used as it is; a bundle is unpacked
    /// and verified, once, and the work happens against that copy.
    /// </summary>
    static Workspace Open(GlobalOptions g)
    {
        var dir = Path.GetFullPath(g.ProjectDir);
        // Without --bundle the -C folder serves as content, configuration and base directory
        // alike.
        if (g.Bundle is null)
            return new Workspace(dir, dir, dir, null);

        var file = Path.GetFullPath(g.Bundle);
        // Several helpers call Open within one command, so caching by full path means a bundle is
        // extracted and verified only once per process.
        if (OpenedBundles.TryGetValue(file, out var cached))
            return cached;

        // A fresh GUID-named temporary folder keeps concurrent runs from sharing or clobbering an
        // extraction.
        var extracted = Path.Combine(Path.GetTempPath(), "trek-bundle-" + Guid.NewGuid().ToString("N"));
        // Cleanup is registered before extraction so a bundle that fails to extract or verify
        // still has its partial folder removed at exit; IO and permission errors during deletion
        // are swallowed so exit is not disrupted.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(extracted, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        };

        // The callback gives the extractor each provider id's include list, so the bundle's
        // contents can be checked against what that provider reads.
        var manifest = ProjectBundle.Extract(file, extracted, id => Providers.Resolve(id).Includes);
        // A bundle carries trek.yaml only when the producer used the default; one deliberately without it
        // takes the provider and base directory from -C, like a folder does.
        if (!manifest.IncludesConfig && !File.Exists(Path.Combine(dir, TrekConfig.FileName)))
            throw new MigrationException($"The bundle has no {TrekConfig.FileName} and there is none in '{dir}'. Pass --project <dir with {TrekConfig.FileName}>.");
        // Printed before the workspace is cached, so this line appears once per bundle per
        // process.
        g.Out.Muted($"bundle {Short(manifest.ContentHash)}: {manifest.Changes} change(s), plan head {Short(manifest.PlanHead)}, verified");
        // Project files come from the extracted copy; trek.yaml comes from it only when the
        // manifest says it is included, otherwise from the -C folder, whose file the check above
        // guarantees exists.
        var opened = new Workspace(extracted, manifest.IncludesConfig ? extracted : dir, dir, manifest);
        OpenedBundles[file] = opened;
        return opened;
    }

    /// <summary>A bundle is what prod is prepared with; changing one in place advertises a plan it does not have.</summary>
    static void RequireWorkingCopy(GlobalOptions g, string command)
    {
        // Called by file-changing commands before they touch anything, so a bundle is never
        // altered in place.
        if (g.Bundle is not null)
            throw new MigrationException($"'trek {command}' changes project files and cannot be used with --bundle.");
    }

    static async Task<ConnectedContext> Connect(GlobalOptions g, CancellationToken ct)
    {
        var ws = Open(g);
        var projectDir = ws.ProjectDir;
        var config = TrekConfig.Load(ws.ConfigDir);
        var provider = config.CreateProvider();
        // --connection-string, when given, is handed to environment resolution alongside the -e
        // name.
        var environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);
        var problems = provider.ValidateEnvironment(environment);
        // All validation problems are reported together, one per line, before the project is
        // loaded or a network connection is made.
        if (problems.Count > 0)
            throw new MigrationException(string.Join("\n", problems));

        // Unlike LoadProject, this load passes the environment name so environment-specific
        // content is selected.
        var project = MigrationProject.Load(projectDir, provider.Id, environment.Name, provider.Includes);
        // The tunnel is opened before the session so the session can connect through its local
        // endpoint.
        var (context, tunnel) = Prepare(g, provider, environment, ws.BaseDir);
        try
        {
            var session = await provider.OpenSessionAsync(environment, context, ct);
            session.Message += g.Out.Detail;
            // The command timeout is only overridden when the environment sets one; otherwise the
            // session keeps its own default.
            if (environment.CommandTimeoutSeconds is { } seconds) session.CommandTimeout = TimeSpan.FromSeconds(seconds);
            var engine = new MigrationEngine(project, provider, environment, session, Actor.Current(ToolVersion), g.Out, ParseVariables(g.Variables))
            {
                AllowEnvironmentMismatch = g.ClaimEnvironment,
                Preprocessing = config.Preprocessor,
            };
            // From here on the context owns the tunnel and session; before this point a failure
            // must release the tunnel itself.
            return new ConnectedContext(environment, provider, session, engine, tunnel) { Context = context, Config = config };
        }
        catch
        {
            // If opening the session or building the engine throws, the tunnel would otherwise
            // stay open with nothing to dispose it.
            tunnel?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the tunnel when the environment needs one and wires the token sources: one for the database and
    /// a factory for each Key Vault credential's profile. Sign-in prompts go to standard error so they stay out
    /// of --json and of server conversations.
    /// </summary>
    static (SessionContext Context, SshTunnel? Tunnel) Prepare(GlobalOptions g, IDatabaseProvider provider, DeploymentEnvironment environment, string baseDir)
    {
        SshTunnel? tunnel = null;
        if (environment.Ssh is { } ssh)
        {
            // The remote endpoint is the database address the provider resolves from the
            // environment; the session is then pointed at the tunnel's local end instead.
            tunnel = SshTunnel.Open(ssh, provider.ResolveEndpoint(environment), g.Out.Warn);
            g.Out.Detail($"ssh tunnel {ssh.User}@{ssh.Host} -> {tunnel.LocalEndpoint.Host}:{tunnel.LocalEndpoint.Port}");
        }

        // Sign-ins are stated explicitly, never mixed into other output.
        var prompt = (string message) => Console.Error.WriteLine(message);
        // Key Vault credentials get their own token providers under the environment name plus
        // ":keyvault", kept apart from the database sign-in while still using the same stderr
        // prompt.
        var context = new SessionContext
        {
            EndpointOverride = tunnel?.LocalEndpoint,
            Tokens = EntraTokenProvider.Create(environment.Authentication, environment.Entra, environment.Name, prompt),
            CreateTokenProvider = (kind, options) => EntraTokenProvider.Create(kind, options, environment.Name + ":keyvault", prompt),
            Warn = g.Out.Warn,
            BaseDirectory = baseDir,
        };
        return (context, tunnel);
    }

    /// <summary>Splits a journal name into its database or schema and the table (journals are two-part where the engine has schemas).</summary>
    static (string Container, string Name) SplitTable(string? journal, string tool, string defaultSchema)
    {
        // The tool name picks the default journal container and table, compared
        // case-insensitively; any unknown tool falls back to the default schema and
        // "flyway_schema_history".
        var (container, table) = tool.ToLowerInvariant() switch
        {
            "dbup" => (defaultSchema, "SchemaVersions"),
            "ef" => (defaultSchema, "__EFMigrationsHistory"),
            "grate" => ("grate", "ScriptsRun"),
            "roundhouse" => ("RoundhousE", "ScriptsRun"),
            "sqitch" => ("sqitch", "changes"),
            _ => (defaultSchema, "flyway_schema_history"),
        };
        // With no journal given, the tool's defaults are used; for example "grate" yields
        // ("grate", "ScriptsRun").
        if (string.IsNullOrWhiteSpace(journal))
            return (container, table);
        // Splitting at the last dot keeps multi-part prefixes together: "audit.history" gives
        // ("audit", "history"), "db.dbo.log" gives ("db.dbo", "log"), and "log" alone keeps the
        // tool's container.
        var dot = journal.LastIndexOf('.');
        return dot >= 0
            ? (journal[..dot], journal[(dot + 1)..])
            : (container, journal);
    }

    static Dictionary<string, string> ParseVariables(string[] values)
    {
        // Names compare case-insensitively and a repeated name overwrites the earlier value, so
        // "--var Env=a --var env=b" leaves one entry with "b".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            var split = value.IndexOf('=');
            // An index of zero or below means either no '=' or an empty name, and both are
            // rejected.
            if (split <= 0) throw new MigrationException($"--var expects name=value, got '{value}'.");
            // Only the first '=' splits, so "conn=a=b" gives name "conn" and value "a=b"; "x="
            // gives an empty value.
            result[value[..split]] = value[(split + 1)..];
        }
        return result;
    }

    static void Confirm(GlobalOptions g, bool yes, DeploymentEnvironment environment, string question, bool force = false)
    {
        // force raises the prompt to the protected form even for an unprotected environment.
        bool protectedEnv = environment.Protected || force;
        // --yes always skips the prompt; an unprotected environment also skips it for questions
        // beginning "Deploy", while other questions still ask y/N.
        if (yes || (!protectedEnv && question.StartsWith("Deploy", StringComparison.Ordinal)))
            return;
        // With no terminal to answer, or with --json output that a prompt would corrupt, the run
        // fails with instructions instead of blocking.
        if (Console.IsInputRedirected || g.Out.Json)
            throw new MigrationException($"{question} Pass --yes to confirm in non-interactive runs.");
        if (protectedEnv)
        {
            Console.Write($"{question}\nType the environment name ({environment.Name}) to continue: ");
            // The typed name must match exactly after trimming, case included; end of input gives
            // null and aborts.
            if (!string.Equals(Console.ReadLine()?.Trim(), environment.Name, StringComparison.Ordinal))
                throw new MigrationException("aborted.");
        }
        else
        {
            Console.Write($"{question} [y/N] ");
            var answer = Console.ReadLine()?.Trim();
            // Only "y" or "yes" in any case proceed; an empty answer aborts, as the capital N in
            // [y/N] indicates.
            if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase) && !string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
                throw new MigrationException("aborted.");
        }
    }

    static void AppendLine(string path, string line)
    {
        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // If the file does not end with a newline, one is inserted first so the new line never
        // joins the last line: existing "a" becomes "a\nline\n".
        var gap = existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty;
        File.AppendAllText(path, gap + line + "\n", Utf8NoBom);
    }

    static void WriteIfMissing(string path, string content)
    {
        // Existing files are never overwritten; new content is written with LF line endings and no
        // byte-order mark.
        if (!File.Exists(path))
            File.WriteAllText(path, content.ReplaceLineEndings("\n"), Utf8NoBom);
    }

    /// <summary>
    /// Shows the first 12 characters of a hash, the whole hash if shorter, or "(none)" for null.
    /// </summary>
    static string Short(string? hash) => hash is null ? "(none)" : hash.Length <= 12 ? hash : hash[..12];

    /// <summary>
    /// The database to convert from: the project's current configuration when one is there, so it can target another
    /// database type or server, otherwise the provider and connection string given on the command line.
    /// </summary>
    static async Task<Source> OpenSource(GlobalOptions g, string? fromProvider, CancellationToken ct)
    {
        var projectFile = Path.Combine(Path.GetFullPath(g.ProjectDir), TrekConfig.FileName);
        string baseDir;
        IDatabaseProvider provider;
        DeploymentEnvironment environment;
        // The project's configuration is used only when no --from-provider is given and trek.yaml
        // exists in the -C folder; naming a provider always switches to the command-line source.
        if (fromProvider is null && File.Exists(projectFile))
        {
            var ws = Open(g);
            var config = TrekConfig.Load(ws.ConfigDir);
            provider = config.CreateProvider();
            environment = config.ResolveEnvironment(g.Environment, g.ConnectionString);
            baseDir = ws.BaseDir;
        }
        else
        {
            // The ad hoc source needs both a provider and a connection string; it gets the
            // environment name "source" and resolves relative paths from the current directory.
            if (fromProvider is null || g.ConnectionString is null)
                throw new MigrationException($"No {TrekConfig.FileName} in {Path.GetFullPath(g.ProjectDir)}: pass --from-provider and --connection-string for the source database, or -C <project> -e <environment>.");
            provider = Providers.Resolve(fromProvider);
            environment = new DeploymentEnvironment { Name = "source", ConnectionString = g.ConnectionString };
            baseDir = Directory.GetCurrentDirectory();
        }
        var problems = provider.ValidateEnvironment(environment);
        if (problems.Count > 0)
            throw new MigrationException(string.Join("\n", problems));

        // Same ownership rule as Connect: the tunnel passes to the returned Source on success and
        // is disposed here on failure.
        var (context, tunnel) = Prepare(g, provider, environment, baseDir);
        try
        {
            var session = await provider.OpenSessionAsync(environment, context, ct);
            return new Source(provider, environment, session, tunnel);
        }
        catch
        {
            tunnel?.Dispose();
            throw;
        }
    }

    /// <summary>Name patterns (shell globs, case-insensitive) from --tables and --exclude.</summary>
    static Func<PortableName, bool> Globs(IEnumerable<string> patterns)
    {
        // Each pattern is escaped, then its escaped '*' and '?' become ".*" and "."; anchored at
        // both ends, "dbo.Order*" matches "DBO.orderlines" but not "x.dbo.Orders".
        var regexes = patterns.Select(p => new Regex(
            "^" + Regex.Escape(p).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToList();
        // A name is tested as "schema.name", and an empty pattern list matches no name.
        return name => regexes.Any(r => r.IsMatch(name.Schema + "." + name.Name));
    }

    /// <summary>
    /// Resolves a relative SQLite database file of the target environment: the one from the working directory when
    /// it exists, otherwise the one in the target project.
    /// </summary>
    public static DeploymentEnvironment SqliteTargetFile(DeploymentEnvironment environment, string targetDir, string workingDirectory)
    {
        var database = environment.Database;
        // Absolute paths, home-relative paths, in-memory databases, file: URIs, an explicit
        // connection string or no database at all are returned unchanged.
        if (string.IsNullOrEmpty(database) || environment.ConnectionString is not null
            || Path.IsPathRooted(database) || database.StartsWith('~') || database == ":memory:"
            || database.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return environment;

        // Example: working directory /w, target "out", database "app.db" gives /w/app.db and
        // /w/out/app.db; a target of "." makes both the same path.
        var inWorkingDirectory = Path.GetFullPath(Path.Combine(workingDirectory, database));
        var inTarget = Path.GetFullPath(Path.Combine(workingDirectory, targetDir, database));
        // Paths compare case-insensitively on Windows and ordinally elsewhere.
        var same = string.Equals(inWorkingDirectory, inTarget, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        var hasWorkingDirectoryFile = File.Exists(inWorkingDirectory);
        var hasTargetFile = File.Exists(inTarget);

        // The working-directory file wins when it is the only candidate or both paths name one
        // file; two distinct existing files are ambiguous and fail below.
        if (hasWorkingDirectoryFile && (same || !hasTargetFile))
            return environment with { Database = inWorkingDirectory };
        if (hasWorkingDirectoryFile)
            throw new MigrationException($"Environment '{environment.Name}' has a relative 'database: {database}', and two such files exist: {inWorkingDirectory} (from the working directory) and {inTarget} (from the target project). Run 'trek convert data' from the folder you deployed the target from, or make 'database' an absolute path.");
        if (hasTargetFile)
            return environment with { Database = inTarget };

        throw new MigrationException($"The target database does not exist: {(same ? inTarget : "neither " + inWorkingDirectory + " nor " + inTarget)}. Deploy the converted project first (trek deploy -C {targetDir}), then copy the data.");
    }

    /// <summary>
    /// Adds a change to the project: its folder with deploy, revert and verify stubs, and its line in the plan.
    /// With <paramref name="deploy"/>, <paramref name="revert"/>, or <paramref name="verify"/> (text given on the
    /// command line or piped to <c>trek add</c>) the named file is written instead of the stub and no editor opens:
    /// the scripted path for CI and agents, where a template's own header comment would otherwise end up in the
    /// migration as though an author had written it.
    /// </summary>
    public static AddedChange AddChange(string projectDir, string name, string[] requires, string? note,
        bool noTx, bool irreversible, string? deploy = null, string? revert = null, string? verify = null, string? author = null)
    {
        // trek.yaml is read first so the stub comments use the provider's comment syntax, and a
        // folder without it fails before anything is written.
        var dir = Path.GetFullPath(projectDir);
        var provider = TrekConfig.Load(dir).CreateProvider();
        if (!PlanFile.IsValidName(name))
            throw new MigrationException($"Invalid change name '{name}'. Use letters, digits, '-', '_' or '.'.");
        // All checks on the name, the flags, the plan and the folder run before any file is
        // created.
        if (irreversible && revert is not null)
            throw new MigrationException($"'{name}' is irreversible, so it has no revert script.");

        var planPath = Path.Combine(dir, PlanFile.FileName);
        var plan = PlanFile.Load(planPath);
        if (plan.IndexOf(name) >= 0)
            throw new MigrationException($"Change '{name}' already exists in the plan.");
        // Every required change must already be in the plan, which keeps requirements pointing
        // only to earlier changes.
        foreach (var req in requires)
            if (plan.IndexOf(req) < 0)
                throw new MigrationException($"Required change '{req}' is not in the plan.");

        var changeDir = Path.Combine(dir, "changes", name);
        if (Directory.Exists(changeDir))
            throw new MigrationException($"Folder changes/{name} already exists.");

        // With no script text given, all stubs are written; once any text is given, only deploy
        // and the scripts actually supplied are written.
        bool defaults = deploy is null && revert is null && verify is null;
        var files = new List<string>();
        void Write(string file, string text)
        {
            // Each file is normalized and recorded by its project-relative path for the returned
            // AddedChange.
            File.WriteAllText(Path.Combine(changeDir, file), NormalizeScript(text), Utf8NoBom);
            files.Add($"changes/{name}/{file}");
        }
        Directory.CreateDirectory(changeDir);
        Write(MigrationProject.DeployFile, deploy ?? provider.FormatComment($"Deploy {name}") + "\n\n");
        // An irreversible change never gets a revert file, even as a stub.
        if (!irreversible && (defaults || revert is not null))
            Write(MigrationProject.RevertFile, revert ?? provider.FormatComment($"Revert {name}: undo everything {MigrationProject.DeployFile} does") + "\n\n");
        if (defaults || verify is not null)
            Write(MigrationProject.VerifyFile, verify ?? provider.FormatComment($"Verify {name}: raise an error if the deploy did not take effect (optional; delete if unused)") + "\n\n");

        var flags = (noTx ? ChangeFlags.NoTransaction : default) | (irreversible ? ChangeFlags.Irreversible : default);
        // The plan line is stamped with the current UTC time and the resolved author, combining
        // the no-transaction and irreversible flags as requested.
        var line = PlanFile.FormatChange(new PlanChange(name, requires, flags, DateTimeOffset.UtcNow, Author(dir, author), note, 0));
        // The plan is appended only after the folder and scripts exist, so a failed write leaves
        // the plan without the new change.
        AppendLine(planPath, line);
        return new AddedChange(name, files, line);
    }
}
