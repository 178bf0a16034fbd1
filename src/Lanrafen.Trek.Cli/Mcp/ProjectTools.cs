/*
 * Exposes a trek project folder to an MCP client as tools, one per attributed method. Every tool
 * except guide runs its body through Run, so a MigrationException or IOException reaches the agent
 * as McpException text. Read tools load trek.yaml through TrekConfig and the plan through
 * MigrationProject or PlanFile, then return anonymous objects to the client. Write tools put
 * scripts under changes/<name>/, repeatable/ or environments/<environment>/. After writing a
 * change script they rerun Commands.CheckProject and keep only the findings under that change's
 * folder. ChangeDir is the shared gate: it checks a change name, and the plan when asked, before
 * any path is built from the name.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Project;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Lanrafen.Trek.Cli.Mcp;

/// <summary>
/// The trek tools an agent can use. Everything here works on the project folder on disk: there is no way
/// to run SQL, so an agent can write and check changes but never connect to a database.
/// </summary>
[McpServerToolType]
public sealed class ProjectTools(string projectDir)
{
    /// <summary>
    /// Allowed values for the kind argument of write_change_script, compared ordinally, so 'Deploy'
    /// is rejected; each value names the file &lt;kind&gt;.sql in the change folder.
    /// </summary>
    private static readonly string[] ScriptKinds = ["deploy", "revert", "verify"];

    /// <summary>
    /// Resolved once, so every path built below and the containment checks in WriteRepeatable start
    /// from an absolute project folder.
    /// </summary>
    private readonly string root = Path.GetFullPath(projectDir);

    /// <summary>
    /// Builds the options handed to Commands.CheckProject and Commands.RenderScript. Only the
    /// environment varies between calls, and a null environment is passed on unchanged for those
    /// commands to resolve.
    /// </summary>
    private GlobalOptions Globals(string environment = null) =>
        new(root, environment, null, [], false, new ConsoleOutput(true, false, true), null);

    [McpServerTool(Name = "project_info", ReadOnly = true, Idempotent = true), Description(
        "The project's database provider (sqlserver = T-SQL, postgresql = PostgreSQL, sqlite = SQLite), environment and variable names, folder layout, and plan size. Call this first.")]
    public object ProjectInfo() => Run(() =>
    {
        // The provider's Id and Includes decide how the project folder is read, so the config has
        // to be loaded and the provider created before the project.
        var config = TrekConfig.Load(root);
        var provider = config.CreateProvider();
        var project = MigrationProject.Load(root, provider.Id, null, provider.Includes);
        // lastChange is the final plan entry, or null when the plan is empty. layout is fixed text
        // that describes the folder conventions; it is not read from disk.
        return new
        {
            provider = provider.Id,
            providerName = provider.DisplayName,
            projectFolder = root,
            defaultEnvironment = config.DefaultEnvironment,
            environments = config.DeployableEnvironments.ToList(),
            variables = config.Variables.Keys.Order(StringComparer.Ordinal).ToList(),
            changes = project.Changes.Count,
            repeatables = project.Repeatables.Count,
            lastChange = project.Changes.Count > 0 ? project.Changes[^1].Name : null,
            headChain = project.HeadChainId,
            problems = project.Problems,
            layout = new
            {
                plan = "trek.plan",
                changesFolder = "changes/<name>/{deploy,revert,verify}.sql",
                repeatablesFolder = "repeatable/<path>.sql",
                environmentFolder = "environments/<environment>/<path>.sql"
            },
            guide = "Read the 'guide' tool (or resource trek://guide) before writing changes."
        };
    });

    [McpServerTool(Name = "plan_show", ReadOnly = true, Idempotent = true), Description(
        "Every change in the plan, in deploy order, with its dependencies, flags (NoTransaction, Irreversible), tags and note, plus the repeatables. Shows nothing about what any database has deployed.")]
    public object PlanShow() => Run(() =>
    {
        // Same load sequence as ProjectInfo, but only the provider is kept from the config.
        var provider = TrekConfig.Load(root).CreateProvider();
        var project = MigrationProject.Load(root, provider.Id, null, provider.Includes);
        // Flags are sent as the enum's text rather than its number; the entries are listed in plan
        // order.
        return new
        {
            changes = project.Changes.Select(c => new
            {
                name = c.Name,
                requires = c.Plan.Requires,
                flags = c.Plan.Flags.ToString(),
                tags = c.Plan.Tags,
                note = c.Plan.Note
            }),
            repeatables = project.Repeatables.Select(r => r.Name)
        };
    });

    [McpServerTool(Name = "read_change", ReadOnly = true, Idempotent = true), Description(
        "The deploy, revert and verify scripts of a change, as written in the project (variables not rendered).")]
    public object ReadChange([Description("Change name from the plan.")] string name) => Run(() =>
    {
        // ChangeDir rejects invalid names and names missing from the plan before any file is read.
        // A script file that is absent comes back as null rather than as an error, which is how an
        // irreversible change without revert.sql appears.
        var dir = ChangeDir(name, mustExist: true);
        return new
        {
            name,
            deploy = ReadIfExists(Path.Combine(dir, "deploy.sql")),
            revert = ReadIfExists(Path.Combine(dir, "revert.sql")),
            verify = ReadIfExists(Path.Combine(dir, "verify.sql"))
        };
    });

    [McpServerTool(Name = "add_change"), Description(
        "Add a change: appends it to trek.plan and writes changes/<name>/ with the given scripts. " +
        "revert must undo exactly what deploy does, in reverse order; verify (optional) must raise an error when the change is missing. " +
        "Run 'check' afterwards.")]
    public object AddChange(
        [Description("Lower-case, hyphenated name describing the change, e.g. add-customer-email. Letters, digits, '-', '_' and '.' only.")] string name,
        [Description("The deploy script.")] string deploy,
        [Description("The revert script. Omit only when irreversible is true.")] string revert = null,
        [Description("Optional verify script that raises an error if the change is not in effect.")] string verify = null,
        [Description("Changes that must be deployed first (they must already be in the plan).")] string[] requires = null,
        [Description("Short note stored in the plan.")] string note = null,
        [Description("Run outside a transaction, for statements that cannot run in one (lint TREK001). Scripts must then be safe to re-run.")] bool notx = false,
        [Description("The change cannot be undone; no revert script.")] bool irreversible = false) => Run(() =>
    {
        // Checked before anything is written, so a reversible change without revert text leaves
        // both the plan and the changes folder untouched; whitespace-only text counts as missing.
        if (!irreversible && string.IsNullOrWhiteSpace(revert))
        {
            throw new MigrationException("A revert script is required (or set irreversible: true when the change really cannot be undone).");
        }

        // A null requires becomes an empty array. Any revert text is dropped when irreversible is
        // set, so a revert passed together with irreversible: true is not written.
        var added = Commands.AddChange(root, name, requires ?? [], note, notx, irreversible, deploy, irreversible ? null : revert, verify);
        // The whole project is checked after the write. Findings are then filtered by an ordinal
        // prefix match on changes/<name>/, so only results for this change's own files are
        // returned.
        return new
        {
            added = added.Name,
            files = added.Files,
            planEntry = added.PlanLine,
            findings = Commands.CheckProject(Globals()).Findings.Where(f => f.Path.StartsWith($"changes/{name}/", StringComparison.Ordinal))
        };
    });

    [McpServerTool(Name = "write_change_script", Destructive = true, Idempotent = true), Description(
        "Replace the deploy, revert or verify script of an existing change. Only for changes that have not been deployed anywhere: " +
        "editing a deployed change breaks its hash and stops every deploy. To change a deployed change, use rework_change.")]
    public object WriteChangeScript(
        [Description("Change name from the plan.")] string name,
        [Description("deploy, revert or verify.")] string kind,
        [Description("The complete new script.")] string sql) => Run(() =>
    {
        // Validated first, so a bad kind fails before the plan is loaded or any file is touched.
        if (!ScriptKinds.Contains(kind, StringComparer.Ordinal))
        {
            throw new MigrationException("kind must be deploy, revert or verify.");
        }

        var dir = ChangeDir(name, mustExist: true);
        // The plan is loaded again here to read the entry's flags. IndexOf yields a valid index
        // because ChangeDir has already thrown for names that are not in the plan.
        var plan = PlanFile.Load(Path.Combine(root, "trek.plan"));
        // An irreversible change has no revert.sql, so writing one is refused rather than creating
        // a file the plan says should not exist.
        if (kind == "revert" && plan.Changes[plan.IndexOf(name)].Flags.HasFlag(ChangeFlags.Irreversible))
        {
            throw new MigrationException($"'{name}' is marked !irreversible in trek.plan, so it has no revert script.");
        }

        var path = kind + ".sql";
        // The text goes through Commands.NormalizeScript and is written as UTF-8 without a byte
        // order mark, replacing the whole file. Writing the same name, kind and text again yields
        // the same file, which matches Idempotent = true.
        File.WriteAllText(Path.Combine(dir, path), Commands.NormalizeScript(sql), new UTF8Encoding(false));
        return new
        {
            wrote = $"changes/{name}/{path}",
            notice = "If this change is already deployed in any database, this edit breaks its hash: restore the file and use rework_change instead. The user can check with 'trek status'.",
            findings = Commands.CheckProject(Globals()).Findings.Where(f => f.Path.StartsWith($"changes/{name}/", StringComparison.Ordinal))
        };
    });

    [McpServerTool(Name = "update_change", Destructive = true, Idempotent = true), Description(
        "Change a change's plan options: notx (run outside a transaction, e.g. after lint TREK001), " +
        "irreversible, requires, note. Only for changes not deployed anywhere yet: these options are part of the change's hash.")]
    public object UpdateChange(
        [Description("Change name from the plan.")] string name,
        [Description("Run outside a transaction.")] bool? notx = null,
        [Description("true: the change cannot be undone; its revert.sql is removed (its text is returned). false: reversible again; write revert.sql with write_change_script.")] bool? irreversible = null,
        [Description("Replace the changes this one requires (each must come earlier in the plan).")] string[] requires = null,
        [Description("Replace the note.")] string note = null) => Run(() =>
    {
        // The nullable arguments are handed to Commands.UpdateChange as given, and the plan entry
        // is rewritten before revert.sql is looked at.
        var updated = Commands.UpdateChange(root, name, notx, irreversible, requires, note);

        string removedRevert = null;
        // revert.sql is deleted only when irreversible is explicitly true. Its text is read first
        // and returned, so the agent can restore it; irreversible: false writes no file.
        var revertPath = Path.Combine(ChangeDir(name, mustExist: true), "revert.sql");
        if (irreversible == true && File.Exists(revertPath))
        {
            removedRevert = File.ReadAllText(revertPath);
            File.Delete(revertPath);
        }

        return new
        {
            updated,
            removedRevertScript = removedRevert,
            notice = "If this change is already deployed in any database, this edit breaks its hash: undo it and use rework_change instead.",
            findings = Commands.CheckProject(Globals()).Findings.Where(f => f.Path.StartsWith($"changes/{name}/", StringComparison.Ordinal))
        };
    });

    /// <summary>
    /// Everything is delegated to Commands.ReworkChange, and its result is returned as is; a null
    /// newName is passed through for that command to choose a name.
    /// </summary>
    [McpServerTool(Name = "rework_change"), Description(
        "Supersede a deployed change: adds <name>-v2 (or the given name) whose deploy script starts as a copy of the original to edit, " +
        "and whose revert restores the original. Use for definitions that can be run again (procedures, views, functions, permissions).")]
    public object ReworkChange(
        [Description("The deployed change to supersede.")] string name,
        [Description("Name for the new change (default: <name>-v2, -v3, ...).")] string newName = null,
        [Description("Note stored in the plan.")] string note = null) => Run(() =>
        Commands.ReworkChange(root, name, newName, note));

    [McpServerTool(Name = "write_repeatable", Destructive = true, Idempotent = true), Description(
        "Create or replace a repeatable: a view, procedure, function or trigger that trek re-applies whenever its text changes. " +
        "Write it with CREATE OR ALTER (SQL Server), CREATE OR REPLACE (PostgreSQL), or DROP ... IF EXISTS then CREATE (SQLite). " +
        "Declare other repeatables it uses on the first line: -- trek:requires views/a.sql")]
    public object WriteRepeatable(
        [Description("Path under repeatable/, e.g. views/active_customer.sql. Prefix with @<environment>/ for a script that runs only in that environment, e.g. @dev/seed.sql.")] string path,
        [Description("The complete script.")] string sql) => Run(() =>
    {
        string baseDir;
        // Backslashes become forward slashes, so Windows-style input splits the same way. From
        // here on, rel holds the path relative to baseDir.
        var rel = path.Replace('\\', '/');
        // An @ prefix selects environments/<environment>/ instead of repeatable/. For example,
        // @dev/seed.sql gives the environment 'dev' and the rel 'seed.sql'.
        if (rel.StartsWith('@'))
        {
            var slash = rel.IndexOf('/');
            // slash < 2 rejects '@/x.sql' (slash at index 1) and an @ path with no slash at all
            // (index -1), so the environment name has at least one character.
            if (slash < 2)
            {
                throw new MigrationException("Environment scripts are named @<environment>/<path>.sql.");
            }

            // rel[1..slash] is the text between the '@' and the first slash.
            baseDir = Path.Combine(root, "environments", rel[1..slash]);
            // The environment name must be a single folder directly under environments/.
            if (Path.GetDirectoryName(Path.GetFullPath(baseDir)) != Path.GetFullPath(Path.Combine(root, "environments")))
            {
                throw new MigrationException("Environment scripts are named @<environment>/<path>.sql.");
            }

            // Strip the @<environment>/ prefix so the remainder is resolved under the environment
            // folder.
            rel = rel[(slash + 1)..];
        }
        else
        {
            baseDir = Path.Combine(root, "repeatable");
        }

        // The suffix check ignores case, so .SQL is accepted as well.
        if (!rel.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
        {
            throw new MigrationException("Repeatable paths end in .sql.");
        }

        var fullPath = Path.GetFullPath(Path.Combine(baseDir, rel));
        // A rooted rel is refused because Path.Combine would discard baseDir. GetFullPath
        // collapses '..' segments, and adding the trailing separator to the prefix also rejects
        // siblings that merely share the folder name, e.g. repeatable-old/x.sql against
        // repeatable.
        if (Path.IsPathRooted(rel) || !fullPath.StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new MigrationException($"'{path}' is outside the project's repeatable folders.");
        }

        // existed is read before the write, so the result can say whether the file was created or
        // replaced. Missing parent folders are created first.
        var existed = File.Exists(fullPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, Commands.NormalizeScript(sql), new UTF8Encoding(false));
        // The reported path is relative to the project root and uses forward slashes on every
        // platform.
        return new { wrote = Path.GetRelativePath(root, fullPath).Replace('\\', '/'), created = !existed };
    });

    /// <summary>
    /// Returns the full CheckProject result unfiltered, computed with no environment named.
    /// </summary>
    [McpServerTool(Name = "check", ReadOnly = true, Idempotent = true), Description(
        "Validate the whole project like 'trek plan check': plan problems, undefined variables, and " +
        "lint findings with code, file and line. Fix every error; fix warnings unless the user says otherwise.")]
    public object Check() => Run(() => Commands.CheckProject(Globals()));

    /// <summary>
    /// Lints text that need not exist on disk. kind and notx are passed on so that the rules for
    /// that script kind and for non-transactional changes are applied.
    /// </summary>
    [McpServerTool(Name = "lint_sql", ReadOnly = true, Idempotent = true), Description(
        "Lint SQL before writing it, with the project's provider rules (e.g. statements that cannot run in a transaction, " +
        "USE, BEGIN/COMMIT, unsupported psql commands).")]
    public object LintSql(
        [Description("The SQL to check.")] string sql,
        [Description("deploy, revert or verify.")] string kind = "deploy",
        [Description("Lint as a change marked notx.")] bool notx = false) =>
        Run(() => Commands.LintSql(root, sql, kind, notx));

    /// <summary>
    /// Only environment reaches Globals; whether name is a change or a repeatable path is left to
    /// Commands.RenderScript.
    /// </summary>
    [McpServerTool(Name = "render", ReadOnly = true, Idempotent = true), Description(
        "A script exactly as an environment would receive it, with {variables} and $(variables) replaced. Connects to nothing.")]
    public object Render(
        [Description("Change name, or repeatable path (views/v.sql, @dev/seed.sql).")] string name,
        [Description("deploy, revert or verify (changes only).")] string kind = "deploy",
        [Description("Environment name from trek.yaml (default: the default environment).")] string environment = null) =>
        Run(() => Commands.RenderScript(Globals(environment), name, kind));

    /// <summary>
    /// Static and not wrapped in Run because it only returns the guide text; TrekMcpServer
    /// registers it with a null target.
    /// </summary>
    [McpServerTool(Name = "guide", ReadOnly = true, Idempotent = true), Description(
        "The full guide to writing Lanrafen Trek changes: rules for deploy/revert/verify scripts, transactions, " +
        "repeatables, variables, SQL Server, PostgreSQL and SQLite specifics, and lint codes.")]
    public static string Guide() => Commands.AiGuide;

    /// <summary>
    /// Validity is checked before the plan is read, so a name failing PlanFile.IsValidName never
    /// reaches Path.Combine. With mustExist false only that check applies, and the returned
    /// folder's existence is not checked in either case.
    /// </summary>
    private string ChangeDir(string name, bool mustExist)
    {
        if (!PlanFile.IsValidName(name))
        {
            throw new MigrationException($"Invalid change name '{name}'.");
        }

        var plan = PlanFile.Load(Path.Combine(root, "trek.plan"));
        if (mustExist && plan.IndexOf(name) < 0)
        {
            throw new MigrationException($"Change '{name}' is not in the plan.");
        }

        return Path.Combine(root, "changes", name);
    }

    /// <summary>
    /// Returns null for a missing file so callers can report absent scripts without catching
    /// exceptions.
    /// </summary>
    private static string ReadIfExists(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    /// <summary>
    /// Turns library errors into MCP tool errors the agent can show to the user as text.
    /// </summary>
    private static T Run<T>(Func<T> action)
    {
        // Only MigrationException and IOException are converted; any other exception leaves the
        // tool call unchanged.
        try
        {
            return action();
        }
        catch (MigrationException ex)
        {
            throw new McpException(ex.Message, ex);
        }
        catch (IOException ex)
        {
            throw new McpException(ex.Message, ex);
        }
    }
}
