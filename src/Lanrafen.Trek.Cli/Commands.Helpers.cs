using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Lanrafen.Trek.Connectivity;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Configuration;
using Lanrafen.Trek.Core.Engine;
using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Preprocessing;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql;
using Lanrafen.Trek.Providers.PostgreSql;
using Lanrafen.Trek.Providers.Sqlite;
using Lanrafen.Trek.Providers.SqlServer;

namespace Lanrafen.Trek.Cli;

/// <summary>Command implementations.</summary>
public static partial class Commands
{
    /// <summary>The embedded guide for AI coding agents.</summary>
    public static string AiGuide => ReadResource("ai-guide.md");

    /// <summary>Reads an embedded resource of this assembly as text with <c>\n</c> line endings.</summary>
    private static string ReadResource(string name)
    {
        using var stream = typeof(Commands).Assembly.GetManifestResourceStream("Lanrafen.Trek.Cli." + name)
            ?? throw new InvalidOperationException("Missing embedded resource " + name + ".");
        using var reader = new StreamReader(stream);
        // Line endings are normalized so the generated files are the same whatever line endings
        // the resource was built with.
        return reader.ReadToEnd().ReplaceLineEndings("\n");
    }

    /// <summary>Writes the project's agent instructions, filled in for the provider's dialect. Never overwrites an existing file; returns whether it wrote one.</summary>
    public static bool WriteAgentsFile(string projectDir, IDatabaseProvider provider)
    {
        var path = Path.Combine(Path.GetFullPath(projectDir), AgentsFile.FileName);
        // An existing file is kept as it is, so instructions edited by hand are never replaced,
        // even when the provider changes.
        if (File.Exists(path))
        {
            return false;
        }
        // Exactly one dialect text is chosen. A provider that is none of PostgreSQL, the MySQL
        // family or SQLite gets the SQL Server wording.
        var pg = provider.Id == PostgreSqlProvider.ProviderId;
        var sqlite = provider.Id == SqliteProvider.ProviderId;
        var mysql = MySqlProvider.IsMySqlFamily(provider.Id);
        var content = ReadResource(AgentsFile.FileName)
            .Replace("{{provider}}", provider.DisplayName, StringComparison.Ordinal)
            .Replace("{{repeatable}}", pg ? "`CREATE OR REPLACE`" : mysql ? "`CREATE OR REPLACE VIEW`, or `DROP PROCEDURE/FUNCTION/TRIGGER IF EXISTS` then `CREATE`" : sqlite ? "`DROP VIEW/TRIGGER IF EXISTS` then `CREATE`" : "`CREATE OR ALTER`", StringComparison.Ordinal)
            .Replace("{{dialect}}", pg
                ? "PostgreSQL: statements end with `;`, bodies use `$$` quoting, psql's `\\i`, `\\set` and `\\if` work; `\\connect` doesn't."
                : mysql ? provider.DisplayName + ": statements end with `;`; wrap procedure, function and trigger bodies in `DELIMITER //` ... `DELIMITER ;`; DDL commits as it runs, so keep changes small; no `USE`."
                : sqlite ? "SQLite: statements end with `;`; ALTER TABLE only renames, adds or drops simple columns, so other table changes rebuild the table; no sqlite3 dot-commands (`.read`, `.mode`)."
                : "T-SQL: separate batches with a `GO` line; `CREATE VIEW/PROCEDURE/FUNCTION/TRIGGER` start their own batch; no `USE`.",
                StringComparison.Ordinal);
        File.WriteAllText(path, content, Utf8NoBom);
        return true;
    }

    /// <summary>Writes an imported project's files: its scripts, the environments folder, <c>trek.yaml</c>, <c>.gitattributes</c> and, when asked for, the agent instructions.</summary>
    private static void WriteScaffold(ref ImportContext context)
    {
        Directory.CreateDirectory(context.dir);
        context.imported.WriteScripts(context.dir);
        Directory.CreateDirectory(Path.Combine(context.dir, "environments"));
        File.WriteAllText(Path.Combine(context.dir, "trek.yaml"), ImportYaml.Write(context.imported, context.provider.Id), Utf8NoBom);
        WriteGitAttributes(context.dir);
        if (context.options.AgentsFile)
        {
            // The result is ignored. An agents file already in the target folder is simply kept.
            WriteAgentsFile(context.dir, context.provider);
        }
    }

    /// <summary>Resolves a variable through the engine's preprocessor, or describes the error when it can't be resolved.</summary>
    internal static string ResolveScriptOrError(MigrationEngine engine, string name)
    {
        try
        {
            // Only MigrationException becomes text here. Other exceptions still propagate to the
            // caller.
            return engine.Preprocessor.Resolve(name, null);
        }
        catch (MigrationException exception)
        {
            return "<error: " + exception.Message + ">";
        }
    }

    // --- reworking a deployed change ---

    /// <summary>Reworks a deployed change by forking it: a new change (named by <see cref="NextRevisionName"/> unless given) whose deploy script is a copy of the original's, whose revert script is that same text under a comment header, with the original's verify script copied when it has one, and a plan line appended that requires the original and keeps its flags except irreversibility. The original change's files are left as they are.</summary>
    /// <param name="newName">The new change's name; null picks <see cref="NextRevisionName"/> automatically.</param>
    /// <param name="note">The plan line's note; null records the rework's origin.</param>
    public static ReworkedChange ReworkChange(string projectDir, string name, string? newName, string? note)
    {
        var dir = Path.GetFullPath(projectDir);
        var config = TrekConfig.Load(dir);
        var provider = config.CreateProvider();
        var planPath = Path.Combine(dir, PlanFile.FileName);
        var plan = PlanFile.Load(planPath);
        var index = plan.IndexOf(name);
        if (index < 0)
        {
            throw new MigrationException($"Change '{name}' is not in the plan.");
        }
        var changeDir = Path.Combine(dir, MigrationProject.ChangesFolder, name);
        var deploy = Path.Combine(changeDir, MigrationProject.DeployFile);
        if (!File.Exists(deploy))
        {
            throw new MigrationException($"{MigrationProject.ChangesFolder}/{name}/{MigrationProject.DeployFile} does not exist.");
        }
        // A generated name must be free both in the plan and on disk. A leftover folder from an
        // earlier fork would otherwise be silently reused.
        newName ??= NextRevisionName(name, n => plan.IndexOf(n) >= 0 || Directory.Exists(Path.Combine(dir, MigrationProject.ChangesFolder, n)));
        if (!PlanFile.IsValidName(newName))
        {
            throw new MigrationException($"Invalid change name '{newName}'. Use letters, digits, '-', '_' or '.'.");
        }
        // This check runs again after the validity check because a caller-supplied name skipped
        // the free-name search above.
        if (plan.IndexOf(newName) >= 0 || Directory.Exists(Path.Combine(dir, MigrationProject.ChangesFolder, newName)))
        {
            throw new MigrationException($"Change '{newName}' already exists.");
        }
        // Reading the normalized text means the copied deploy script and the revert body share the
        // same line endings as the original content used for hashing.
        var sql = ContentHasher.ReadNormalized(deploy);
        var newDir = Path.Combine(dir, MigrationProject.ChangesFolder, newName);
        var files = new List<string>();
        Directory.CreateDirectory(newDir);
        File.WriteAllText(Path.Combine(newDir, MigrationProject.DeployFile), sql, Utf8NoBom);
        files.Add($"{MigrationProject.ChangesFolder}/{newName}/{MigrationProject.DeployFile}");
        File.WriteAllText(Path.Combine(newDir, MigrationProject.RevertFile),
            provider.FormatComment($"Revert {newName}: restore what {name} deployed.") + "\n"
            + provider.FormatComment($"Copied from {MigrationProject.ChangesFolder}/{name}/{MigrationProject.DeployFile}; edit it if that script cannot simply be run again.") + "\n\n"
            + sql,
            Utf8NoBom);
        files.Add($"{MigrationProject.ChangesFolder}/{newName}/{MigrationProject.RevertFile}");
        var verify = Path.Combine(changeDir, MigrationProject.VerifyFile);
        if (File.Exists(verify))
        {
            // File.Copy without overwrite throws if a verify file exists, but the folder was just
            // created for a name already checked to be unused.
            File.Copy(verify, Path.Combine(newDir, MigrationProject.VerifyFile));
            files.Add($"{MigrationProject.ChangesFolder}/{newName}/{MigrationProject.VerifyFile}");
        }
        // The irreversible flag is cleared because the fork always gets a revert script. Other
        // flags, such as running outside a transaction, carry over, and the fork requires the
        // original so it is always deployed after it.
        var fork = new PlanChange(newName, [name], plan.Changes[index].Flags & ~ChangeFlags.Irreversible, DateTimeOffset.UtcNow, Author(projectDir), note ?? "rework of " + name, 0);
        var line = PlanFile.FormatChange(fork);
        AppendLine(planPath, line);
        return new ReworkedChange(newName, name, files, line);
    }

    // --- planning ---

    /// <summary>Tags the most recent change: appends a line holding only <c>@tag</c>.</summary>
    public static TaggedChange TagPlan(string projectDir, string name)
    {
        if (!PlanFile.IsValidName(name))
        {
            throw new MigrationException("Invalid tag name '" + name + "'.");
        }
        var planPath = Path.Combine(Path.GetFullPath(projectDir), PlanFile.FileName);
        var plan = PlanFile.Load(planPath);
        if (plan.Changes.Count == 0)
        {
            throw new MigrationException("The plan has no changes to tag.");
        }
        // Tag names are compared ordinally, so tags that differ only in letter case count as
        // different tags.
        if (plan.Changes.Any(c => c.Tags.Contains(name, StringComparer.Ordinal)))
        {
            throw new MigrationException("Tag '@" + name + "' already exists.");
        }
        AppendLine(planPath, "@" + name);
        // The tag attaches to the last change in the plan as it was before the append, which is
        // the change reported back.
        return new TaggedChange(name, plan.Changes[^1].Name);
    }

    /// <summary>Updates a plan line's dependencies, note or flags in place. Returns the rewritten line.</summary>
    public static string UpdateChange(string projectDir, string name, bool? noTx, bool? irreversible, string[]? requires, string? note)
    {
        var planPath = Path.Combine(Path.GetFullPath(projectDir), PlanFile.FileName);
        var text = File.ReadAllText(planPath);
        var plan = PlanFile.Parse(text);
        var index = plan.IndexOf(name);
        if (index < 0)
        {
            throw new MigrationException($"Change '{name}' is not in the plan.");
        }
        var change = plan.Changes[index];
        foreach (var dependency in requires ?? [])
        {
            var target = plan.IndexOf(dependency);
            // A dependency must appear strictly earlier than the change itself. A later change,
            // the change itself, or an unknown name is rejected, so the plan never depends on
            // something deployed after it.
            if (target < 0 || target >= index)
            {
                throw new MigrationException($"Required change '{dependency}' must be in the plan before '{name}'.");
            }
        }
        var flags = change.Flags;
        // Null leaves the flag as it is. True sets it and false clears it, while the other flags
        // stay untouched.
        if (noTx is { } noTransaction)
        {
            flags = noTransaction ? flags | ChangeFlags.NoTransaction : flags & ~ChangeFlags.NoTransaction;
        }
        if (irreversible is { } isIrreversible)
        {
            flags = isIrreversible ? flags | ChangeFlags.Irreversible : flags & ~ChangeFlags.Irreversible;
        }
        var updated = change with
        {
            Requires = requires ?? change.Requires,
            Flags = flags,
            Note = note ?? change.Note,
        };
        var line = PlanFile.FormatChange(updated);
        // Replace the change's own plan line in place; every other line is left untouched.
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        // The line number recorded when the plan was parsed is checked against the raw text before
        // anything is replaced. A line that no longer starts with the change's name means the
        // numbering and the text disagree, and the write is refused rather than overwriting some
        // other line.
        if (change.LineNumber < 1 || change.LineNumber > lines.Length || !lines[change.LineNumber - 1].TrimStart().StartsWith(name, StringComparison.Ordinal))
        {
            throw new MigrationException($"Could not find the plan line for '{name}'.");
        }
        lines[change.LineNumber - 1] = line;
        // The plan is rebuilt from the split lines, so a trailing newline survives as the empty
        // last element.
        File.WriteAllText(planPath, string.Join('\n', lines), Utf8NoBom);
        return line;
    }

    // --- checks ---

    /// <summary>Checks the project offline: its structural problems, the lint findings of every script, and its variable references.</summary>
    public static CheckReport CheckProject(GlobalOptions g)
    {
        var (project, provider) = LoadProject(g);
        // Linting needs no live session: a throwaway engine over the offline session does the rendering and the lint.
        var engine = new MigrationEngine(project, provider, new DeploymentEnvironment { Name = "check" }, OfflineSession.Instance, Actor.Current(ToolVersion), g.Out);
        var lints = engine.Lint();
        // Structural problems always count as errors and come first. Only lint findings with error
        // severity join them, and warnings stay separate, so only errors make the report fail.
        var errors = project.Problems.Concat(lints.Where(l => l.Diagnostic.Severity == LintSeverity.Error).Select(FormatLintLine)).ToList();
        var warnings = lints.Where(l => l.Diagnostic.Severity == LintSeverity.Warning).Select(FormatLintLine).ToList();
        CheckVariableReferences(g, project, errors, warnings);
        // Findings of every severity are listed here, with paths built the same way as the report
        // lines.
        var findings = lints.Select(l => new LintFinding($"{MigrationProject.ChangesFolder}/{l.Change}/{l.Kind}.sql", l.Diagnostic.Line, l.Diagnostic.Code, l.Diagnostic.Severity.ToString().ToLowerInvariant(), l.Diagnostic.Message)).ToList();
        return new CheckReport(errors.Count == 0, project.Changes.Count, project.Repeatables.Count, project.HeadChainId, errors, warnings, findings);
    }

    /// <summary>Formats a lint finding as one line of a check report.</summary>
    internal static string FormatLintLine((string Change, string Kind, LintDiagnostic Diagnostic) l)
        => $"{l.Change}/{l.Kind}.sql line {l.Diagnostic.Line}: {l.Diagnostic.Message} [{l.Diagnostic.Code}]";

    #region Offline script

    /// <summary>Lints an ad-hoc script body against the project's provider, with no plan or connection; optionally as a change that runs outside a transaction. Findings carry <c>snippet</c> as their file.</summary>
    public static IReadOnlyList<LintFinding> LintSql(string projectDir, string sql, string kind, bool noTx)
    {
        var config = TrekConfig.Load(Path.GetFullPath(projectDir));
        var provider = config.CreateProvider();
        var flags = noTx ? ChangeFlags.NoTransaction : ChangeFlags.None;
        return provider.Linter.Lint(NormalizeScript(sql), new LintContext("snippet", kind, flags))
            .Select(d => new LintFinding("snippet", d.Line, d.Code, d.Severity.ToString().ToLowerInvariant(), d.Message)).ToList();
    }

    /// <summary>Preprocesses a change's or a repeatable's script offline, with no plan and no connection.</summary>
    public static RenderedScript RenderScript(GlobalOptions g, string name, string kind)
    {
        var (engine, project) = OfflineEngine(g, false);
        MigrationChange? change = project.Find(name);
        string? script;
        string? hash = null;
        if (change is not null)
        {
            // A kind is validated only for changes. A repeatable ignores the requested kind and is
            // reported as "repeatable".
            script = kind switch { "deploy" => change.DeployScript, "revert" => change.RevertScript, "verify" => change.VerifyScript, _ => throw new MigrationException("--kind must be deploy, revert or verify.") };
            hash = change.ScriptHash;
        }
        else if (project.Repeatables.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.Ordinal)) is { } repeatable)
        {
            script = repeatable.Script;
            kind = "repeatable";
        }
        else
        {
            throw new MigrationException($"'{name}' is not a change or repeatable (repeatables are named like views/vCustomer.sql or @dev/seed.sql).");
        }
        if (script is null)
        {
            // A change without a revert or verify file has a null script here, which is reported
            // as missing rather than rendered as empty.
            throw new MigrationException(name + " has no " + kind + ".sql.");
        }
        var rendered = engine.Render(name, kind, script, hash);
        return new RenderedScript(name, kind, rendered.Text, rendered.UsesVolatile);
    }

    #endregion

    /// <summary>Normalizes a script's line endings to <c>\n</c> and makes it end with a newline.</summary>
    internal static string NormalizeScript(string text)
    {
        text = text.ReplaceLineEndings("\n");
        // For example, "SELECT 1" becomes "SELECT 1\n", while text that already ends with a
        // newline is returned unchanged.
        return text.EndsWith('\n') ? text : text + "\n";
    }

    /// <summary>The author recorded in the plan file: the explicit author, else <c>TREK_AUTHOR</c>, else git's <c>user.name</c>, else the OS user name, with whitespace runs joined by <c>_</c> so the result is one word.</summary>
    public static string Author(string projectDir, string? explicitAuthor = null)
    {
        // An empty TREK_AUTHOR is not null, so it wins over git and yields an empty author.
        var author = explicitAuthor ?? Environment.GetEnvironmentVariable("TREK_AUTHOR") ?? GitUserName(projectDir) ?? Environment.UserName;
        // Splitting on null splits on any whitespace, so " Jane  Q Doe " becomes "Jane_Q_Doe".
        // Leading and trailing whitespace disappears.
        return string.Join('_', author.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>git's <c>user.name</c>, or null when git isn't installed or no name is configured. Never waits more than a few seconds: a prompt or a hung helper must not hang the tool.</summary>
    private static string? GitUserName(string projectDir)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("git", ["config", "user.name"])
            {
                WorkingDirectory = Directory.Exists(projectDir) ? Path.GetFullPath(projectDir) : Directory.GetCurrentDirectory(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return null;
            }
            // Closing stdin right away makes any prompt from git read end-of-input instead of
            // waiting for a keystroke that never comes.
            process.StandardInput.Close();
            // Both streams are drained at the same time so a full stderr pipe can't block git
            // while stdout is being read, which would make the wait below time out.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // Three seconds is the whole budget. A git that hasn't exited by then is killed with
            // its child processes, so no credential helper or pager is left running.
            if (!process.WaitForExit(3000))
            {
                process.Kill(entireProcessTree: true);
                return null;
            }
            var name = output.GetAwaiter().GetResult().Trim();
            // A non-zero exit, for example when no name is configured, counts the same as an empty
            // answer, so the caller moves on to the OS user name.
            return process.ExitCode == 0 && name.Length > 0 ? name : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// These patterns appear to name other migration tools' history tables, kept out of imported
    /// scripts.
    /// </summary>
    private static readonly string[] DefaultScriptExclusions = ["*.flyway_schema_history", "*.SchemaVersions", "grate.*", "RoundhousE.*", "sqitch.*", "*.__EFMigrationsHistory"];

    /// <summary>The database providers this tool can deploy to, by id.</summary>
    public static readonly ProviderRegistry Providers = new ProviderRegistry()
        .Register(SqlServerProvider.ProviderId, () => new SqlServerProvider())
        .Register(PostgreSqlProvider.ProviderId, () => new PostgreSqlProvider())
        .Register("postgres", () => new PostgreSqlProvider())
        .Register(MySqlProvider.ProviderId, () => new MySqlProvider(MySqlFlavor.MySql))
        .Register(MySqlProvider.MariaDbProviderId, () => new MySqlProvider(MySqlFlavor.MariaDb))
        .Register(SqliteProvider.ProviderId, "sqlite", settings => new SqliteProvider(SqliteOptions.Parse(settings)))
        .Register("sqlite3", "sqlite", settings => new SqliteProvider(SqliteOptions.Parse(settings)));

    /// <summary>This tool's version: the assembly's informational version without its '+' build metadata, or <c>0.0.0</c> when it has none.</summary>
    public static string ToolVersion { get; } = (Attribute.GetCustomAttribute(typeof(Commands).Assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute)
        ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary><c>trek env show</c>'s options: indented, with null values left out, camelCase member names and enums as camelCase strings.</summary>
    private static readonly JsonSerializerOptions ShowJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Workspaces opened this run, keyed by path.</summary>
    private static readonly Dictionary<string, Workspace> OpenedBundles = new(StringComparer.Ordinal);
    /// <summary>
    /// No byte-order mark is written, so scripts and YAML start with their first character, which
    /// keeps file contents stable for hashing and diffs.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>An open connection to an environment: the provider, its session, the engine over it and any SSH tunnel, with the session context and the project configuration. Disposing it closes the session and then the tunnel.</summary>
    private sealed partial record ConnectedContext(DeploymentEnvironment Environment, IDatabaseProvider Provider, IDatabaseSession Session, MigrationEngine Engine, SshTunnel? Tunnel) : IAsyncDisposable
    {
        public SessionContext Context { get; init; } = SessionContext.Empty;

        public TrekConfig? Config { get; init; }

        public async ValueTask DisposeAsync()
        {
            // Close the session before the tunnel: the session's connection runs through the
            // tunnel, and tearing the tunnel down first would cut it off mid-close.
            await Session.DisposeAsync();
            Tunnel?.Dispose();
        }
    }
}
