/*
 * Implements a set of command-line handlers: `init`, `add`, and `import` from Flyway, DbUp, grate,
 * Sqitch, EF Core and SQL projects. Each handler starts with RequireWorkingCopy and returns an
 * exit code. Run wraps handlers so that three exception types become a printed error and Failed.
 * Every import handler follows the same path. It turns its options into tool-specific settings,
 * calls an importer, and resolves a provider. It then hands the ImportedProject to WriteImport.
 * WriteImport refuses populated folders, adds `!notx` through the provider's linter, prints or
 * emits JSON, writes the scaffold, and reloads the project to report problems.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Project;
using Lanrafen.Trek.Core.Providers;
using Import = Lanrafen.Trek.Core.Import;

namespace Lanrafen.Trek.Cli;

public static partial class Commands
{
    /// <summary>
    /// Process exit codes returned by the handlers; NotUpToDate is kept apart from the generic
    /// failure code 1.
    /// </summary>
    public const int Ok = 0;
    public const int Failed = 1;
    public const int NotUpToDate = 3;

    /// <summary>
    /// Written as trek.yaml by Init when the resolved provider id is "postgresql". Raw string
    /// literal, so the indentation up to the closing quotes is stripped from every line.
    /// </summary>
    const string PostgreSqlConfigTemplate =
        """
        # Lanrafen Trek configuration
        provider: postgresql
        defaultEnvironment: local

        # Script variables, referenced as {Name} in scripts. Values are not part of change hashes.
        # Environments can override them under their own 'variables:'.
        variables: {}

        environments:
          # Names starting with '_' are templates: other environments inherit them with 'extends'.
          _azure:
            database: mydatabase
            tls: { mode: strict }
            authentication: entraDefault       # Azure Database for PostgreSQL: Entra token as the password
            user: myapp-deployers              # the Entra user, group or managed identity the server knows

          local:
            host: localhost
            port: 5432
            database: mydatabase
            authentication: password
            user: postgres
            password: ${env:TREK_LOCAL_PASSWORD}
            tls:
              mode: optional                   # local development only

        #  prod:
        #    extends: _azure
        #    host: myapp-prod.postgres.database.azure.com
        #    protected: true                  # deploy/revert require typing the environment name (or --yes)
        #    allowRevert: false               # fix forward in production
        #    ordering: strict                 # exact plan order; prod history is certified
        #    connectionProperties:            # any Npgsql connection-string keyword
        #      Search Path: app,public
        #      Command Timeout: 120

        """;

    /// <summary>
    /// Written as trek.yaml by Init when the provider id is "mysql"; same layout as the PostgreSQL
    /// template with MySQL port and connection keywords.
    /// </summary>
    const string MySqlConfigTemplate =
        """
        # Lanrafen Trek configuration
        provider: mysql
        defaultEnvironment: local

        # Script variables, referenced as {Name} in scripts. Values are not part of change hashes.
        # Environments can override them under their own 'variables:'.
        variables: {}

        # MySQL commits DDL as it runs, so changes run without a transaction: a change that fails part-way keeps what
        # it already did. Keep changes small, and give each a verify script.
        environments:
          # Names starting with '_' are templates: other environments inherit them with 'extends'.
          _azure:
            database: mydatabase
            tls: { mode: strict }
            authentication: entraDefault       # Azure Database for MySQL: Entra token as the password
            user: myapp-deployers              # the Entra user, group or managed identity the server knows

          local:
            host: localhost
            port: 3306
            database: mydatabase               # trek deploys to this database and keeps its journal there (trek_* tables)
            authentication: password
            user: root
            password: ${env:TREK_LOCAL_PASSWORD}
            tls:
              mode: optional                   # local development only

        #  prod:
        #    extends: _azure
        #    host: myapp-prod.mysql.database.azure.com
        #    protected: true                  # deploy/revert require typing the environment name (or --yes)
        #    allowRevert: false               # fix forward in production
        #    ordering: strict                 # exact plan order; prod history is certified
        #    connectionProperties:            # any MySqlConnector connection-string keyword
        #      Default Command Timeout: 120

        """;

    /// <summary>
    /// Written as trek.yaml by Init for "mariadb"; unlike the PostgreSQL and MySQL templates it has
    /// no `_azure` template environment, and its commented prod uses password authentication.
    /// </summary>
    const string MariaDbConfigTemplate =
        """
        # Lanrafen Trek configuration
        provider: mariadb
        defaultEnvironment: local

        # Script variables, referenced as {Name} in scripts. Values are not part of change hashes.
        # Environments can override them under their own 'variables:'.
        variables: {}

        # MariaDB commits DDL as it runs, so changes run without a transaction: a change that fails part-way keeps what
        # it already did. Keep changes small, and give each a verify script.
        environments:
          local:
            host: localhost
            port: 3306
            database: mydatabase               # trek deploys to this database and keeps its journal there (trek_* tables)
            authentication: password
            user: root
            password: ${env:TREK_LOCAL_PASSWORD}
            tls:
              mode: optional                   # local development only

        #  prod:
        #    host: myapp-prod.example.com
        #    database: mydatabase
        #    authentication: password
        #    user: deployer
        #    password: ${env:TREK_PROD_PASSWORD}
        #    tls: { mode: strict }
        #    protected: true                  # deploy/revert require typing the environment name (or --yes)
        #    allowRevert: false               # fix forward in production
        #    ordering: strict                 # exact plan order; prod history is certified
        """;

    /// <summary>
    /// Written as trek.yaml by Init for "sqlite"; environments name only a database file, with no
    /// host, port or authentication.
    /// </summary>
    const string SqliteConfigTemplate =
        """
        # Lanrafen Trek configuration
        provider: sqlite
        defaultEnvironment: local

        # Script variables, referenced as {Name} in scripts. Values are not part of change hashes.
        # Environments can override them under their own 'variables:'.
        variables: {}

        environments:
          local:
            database: local.db                 # the SQLite file; relative paths start at the working directory
                                               # created if missing; deploys lock local.db.trek-lock next to it

        #  prod:
        #    database: /srv/myapp/data/app.db
        #    protected: true                  # deploy/revert require typing the environment name (or --yes)
        #    allowRevert: false               # fix forward in production
        #    ordering: strict                 # exact plan order; prod history is certified
        #    connectionProperties:            # any Microsoft.Data.Sqlite connection-string keyword
        #      Foreign Keys: true
        #      Default Timeout: 60

        """;

    /// <summary>
    /// Public names of the Markdown conversion report and the JSON conversion settings file.
    /// </summary>
    public const string ConversionReportFile = "CONVERSION.md";
    public const string ConversionSettingsFile = "convert.json";


    // ------------------------------------------------------------------
    // Error handling
    // ------------------------------------------------------------------

    public static async Task<int> Run(GlobalOptions g, Func<GlobalOptions, Task<int>> action)
    {
        // Only MigrationException, OperationCanceledException and DbException are turned into a
        // message and exit code 1; any other exception propagates out of Run.
        try
        {
            return await action(g);
        }
        catch (MigrationException error)
        {
            // MigrationException messages are written for the user, so they are printed unchanged.
            g.Out.Error(error.Message);
            return Failed;
        }
        catch (OperationCanceledException)
        {
            g.Out.Error("cancelled.");
            return Failed;
        }
        catch (DbException error)
        {
            // Database errors can span several lines; only the first line, trimmed, is shown, so
            // "syntax error\n  detail" prints "syntax error".
            g.Out.Error(error.Message.Split('\n')[0].Trim());
            return Failed;
        }
    }

    /// <summary>
    /// The synchronous action runs inside the lambda that the async Run awaits within its try
    /// block, so exceptions it throws are caught in the same way.
    /// </summary>
    public static Task<int> Run(GlobalOptions g, Func<GlobalOptions, int> action)
        => Run(g, x => Task.FromResult(action(x)));

    // ------------------------------------------------------------------
    // init
    // ------------------------------------------------------------------

    public static int Init(GlobalOptions g, string providerId)
    {
        // The working-copy check runs before any directory or file is created.
        RequireWorkingCopy(g, "init");
        // The resolved provider's Id chooses the config template below, and the provider is also
        // passed to WriteAgentsFile.
        var provider = Providers.Resolve(providerId);
        var dir = Path.GetFullPath(g.ProjectDir);
        // CreateDirectory does nothing for folders that already exist, so init can be run again
        // over an existing project.
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "changes"));
        Directory.CreateDirectory(Path.Combine(dir, "repeatable"));
        Directory.CreateDirectory(Path.Combine(dir, "environments"));

        // Existing trek.yaml is kept. Ids other than postgresql, mysql, mariadb and sqlite get the
        // last template, a SQL Server style config with port 1433 and SqlClient keywords. It is a
        // `$$` raw string, so `{{provider.Id}}` inserts the id while single braces such as `{}`
        // stay literal.
        WriteIfMissing(Path.Combine(dir, "trek.yaml"), provider.Id == "postgresql" ? PostgreSqlConfigTemplate : provider.Id == "mysql" ? MySqlConfigTemplate : provider.Id == "mariadb" ? MariaDbConfigTemplate : provider.Id == "sqlite" ? SqliteConfigTemplate : $$"""
            # Lanrafen Trek configuration
            provider: {{provider.Id}}
            defaultEnvironment: local

            # Script variables, referenced as $(Name) in scripts. Values are not part of change hashes.
            # Environments can override them under their own 'variables:'.
            variables: {}

            environments:
              # Names starting with '_' are templates: other environments inherit them with 'extends'.
              _azure:
                database: MyDatabase
                tls: { mode: strict }
                authentication: entraInteractive   # browser sign-in with MFA; token cached between runs
                entra:
                  tenantId: 00000000-0000-0000-0000-000000000000

              local:
                host: localhost
                port: 1433
                database: MyDatabase
                authentication: password
                user: sa
                password: ${env:TREK_LOCAL_PASSWORD}
                tls:
                  mode: mandatory
                  trustServerCertificate: true   # local development only

            #  dev:
            #    extends: _azure
            #    host: myapp-dev.database.windows.net
            #
            #  prod:
            #    extends: _azure
            #    host: myapp-prod.database.windows.net
            #    protected: true                  # deploy/revert require typing the environment name (or --yes)
            #    allowRevert: false               # fix forward in production
            #    ordering: strict                 # exact plan order; prod history is certified
            #    authentication: entraWorkloadIdentity
            #    connectionProperties:            # any SqlClient connection-string keyword
            #      Connect Retry Count: 3
            #      Command Timeout: 120
            #    alwaysEncrypted:                 # per-environment keys; scripts use the same CEK names everywhere
            #      columnMasterKeys:
            #        CMK_Prod:
            #          keyStore: AZURE_KEY_VAULT
            #          keyPath: https://myapp-prod-kv.vault.azure.net/keys/cmk/0123456789abcdef
            #      columnEncryptionKeys:
            #        CEK_Customer: { columnMasterKey: CMK_Prod }
            """);
        // The plan starts with header comments only; an existing plan is left untouched.
        WriteIfMissing(Path.Combine(dir, "trek.plan"), """
            # Lanrafen Trek plan: one change per line, in deploy order.
            #   name [requires ...] !notx !irreversible @timestamp author  # note
            #   @tag                                                       (tags the change above)
            # Merged with git's union driver (see .gitattributes), so concurrent additions never conflict.
            # Run 'trek plan check' after merging.


            """);
        // Adds the union merge rule for trek.plan so parallel branches that append changes merge
        // without conflicts.
        WriteGitAttributes(dir);
        // WriteAgentsFile is only called when the AgentsFile option is set; otherwise agents is
        // false without touching disk, and with it set agents is whatever WriteAgentsFile returns.
        var agents = g.AgentsFile && WriteAgentsFile(dir, provider);

        // JSON mode emits a single object instead of the human-readable lines.
        if (g.Out.Json)
        {
            g.Out.WriteJson(new { provider = provider.Id, directory = dir, agents });
        }
        else
        {
            g.Out.Success($"initialized {provider.DisplayName} project in {dir}");
            // The hint appears only when AGENTS.md was actually written.
            if (agents) g.Out.Muted("AGENTS.md tells AI assistants how to write changes here (trek ai-guide has the full guide).");
            g.Out.Info("next: trek add <change-name>");
        }
        return Ok;
    }

    /// <summary>
    /// Adds the union merge rule for trek.plan and LF line endings for SQL files to the project's
    /// .gitattributes.
    /// </summary>
    static void WriteGitAttributes(string dir)
    {
        var path = Path.Combine(dir, ".gitattributes");
        const string Rule = "trek.plan merge=union";
        // A missing file is treated as empty, so the rule lines are appended to a new file.
        var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        // Only the merge rule is checked; when it is already present nothing is appended,
        // including the `*.sql` line.
        if (!existing.Contains(Rule, StringComparison.Ordinal))
        {
            // A newline is added first when the existing text does not end with one; "*.png
            // binary" becomes "*.png binary\ntrek.plan merge=union\n*.sql text eol=lf\n".
            File.AppendAllText(path, (existing.Length > 0 && !existing.EndsWith('\n') ? "\n" : string.Empty) +
                Rule + "\n*.sql text eol=lf\n");
        }
    }

    // ------------------------------------------------------------------
    // import
    // ------------------------------------------------------------------

    public static int ImportFlyway(GlobalOptions g, string path, string? configFile, string[] locations, bool dryRun,
        string providerId = "sqlserver")
    {
        // Same working-copy check as every other import; the command name "import" is what it
        // receives.
        RequireWorkingCopy(g, "import");
        // The default provider is sqlserver when none is given.
        var provider = Providers.Resolve(providerId);
        var imported = Import.FlywayImporter.Import(new Import.FlywayImportOptions
        {
            Path = path,
            ConfigFile = configFile,
            Locations = locations,
            MapConnection = provider.Id == "postgresql" ? JdbcPostgreSql.Map : provider.Id == "sqlite" ? JdbcSqlite.Map : JdbcSqlServer.Map,
        });
        return WriteImport(g, imported, dryRun, provider);
    }

    public static int ImportDbUp(GlobalOptions g, string path, bool fileNames, string[] runAlways, bool noVariables,
        bool dryRun, string providerId = "sqlserver")
    {
        RequireWorkingCopy(g, "import");
        // Script variables come from the global variable options; VariablesDisabled tells the
        // importer not to substitute them.
        var imported = Import.DbUpImporter.Import(new Import.DbUpImportOptions
        {
            Path = path,
            FileNamesOnly = fileNames,
            RunAlways = runAlways,
            Variables = ParseVariables(g.Variables),
            VariablesDisabled = noVariables,
        });
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    public static int ImportGrate(GlobalOptions g, string path, string[] folders, string[] environments,
        bool ignoreDirectoryNames, bool noTokens, bool dryRun, string providerId = "sqlserver")
    {
        RequireWorkingCopy(g, "import");
        // Folder keys are compared case-insensitively, and a repeated key keeps its last value.
        var folderMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in folders)
        {
            var sep = pair.IndexOf('=', StringComparison.Ordinal);
            // A pair with no '=' or with nothing before it is rejected: "up=ddl" maps up to ddl,
            // while "ddl" and "=ddl" both fail.
            if (sep <= 0)
            {
                throw new MigrationException($"--folder expects key=name (e.g. up=ddl), got '{pair}'.");
            }
            // Key and value are trimmed, so "up = ddl" gives key "up" and value "ddl"; "up=" gives
            // an empty value.
            folderMap[pair[..sep].Trim()] = pair[(sep + 1)..].Trim();
        }
        var imported = Import.GrateImporter.Import(new Import.GrateImportOptions
        {
            Path = path,
            Folders = folderMap,
            Tokens = ParseVariables(g.Variables),
            Environments = environments.SelectMany(e => e.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList(),
            IgnoreDirectoryNames = ignoreDirectoryNames,
            TokenReplacementDisabled = noTokens,
        });
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    public static int ImportSqitch(GlobalOptions g, string path, string engine, bool dryRun, string? providerId = null)
    {
        RequireWorkingCopy(g, "import");
        // The scripts are written for one engine; pick the provider that matches it.
        // --provider overrides when the project is bound elsewhere.
        var imported = Import.SqitchImporter.Import(new Import.SqitchImportOptions { Path = path, Engine = engine });
        // Runs only when no provider was given, after the import has reported the source engine;
        // any engine that is neither PostgreSQL nor SQLite maps to sqlserver.
        providerId ??= Import.SqitchImporter.IsPostgres(imported.SourceEngine) ? "postgresql"
            : Import.SqitchImporter.IsSqlite(imported.SourceEngine) ? "sqlite"
            : "sqlserver";
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId));
    }

    public static int ImportEf(GlobalOptions g, string path, string? downScript, string? context, string? startupProject,
        bool dryRun, string? providerId = null)
    {
        RequireWorkingCopy(g, "import");
        Import.EfImportOptions options;
        // A file is taken as a ready `dotnet ef migrations script` output, with an optional
        // separate down script.
        if (File.Exists(path))
        {
            options = new Import.EfImportOptions
            {
                UpScript = File.ReadAllText(path),
                DownScript = downScript is null ? null : File.ReadAllText(downScript),
                Source = Path.GetFileName(path),
            };
        }
        else if (Directory.Exists(path))
        {
            // For a project folder both scripts are produced by EfScripts, so an explicit down
            // script is refused.
            if (downScript is not null)
            {
                throw new MigrationException("--down goes with a script file; for a project folder, trek writes the down script itself.");
            }
            options = EfScripts(g, path, context, startupProject);
        }
        else
        {
            throw new MigrationException($"'{path}' is neither a script from 'dotnet ef migrations script' nor a project folder.");
        }
        var imported = Import.EfImporter.Import(options);
        // With no --provider, the provider is detected from the up script's text.
        return WriteImport(g, imported, dryRun, Providers.Resolve(providerId ?? Import.EfImporter.DetectProvider(options.UpScript)));
    }

    static Import.EfImportOptions EfScripts(GlobalOptions g, string projectDir, string? context, string? startupProject)
    {
        var project = Path.GetFullPath(projectDir);
        // Project paths are made absolute because dotnet ef runs with the project as its working
        // directory.
        List<string> scope = ["--project", project];
        if (startupProject is not null) scope.AddRange(["--startup-project", Path.GetFullPath(startupProject)]);
        if (context is not null) scope.AddRange(["--context", context]);

        // The two scripts go side by side; reading them into strings releases the directory straight away.
        var work = Path.Combine(Path.GetTempPath(), "trek-ef", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The list command has no --no-build, so it builds the project; the two script
            // commands after it skip the build.
            g.Out.Muted($"running dotnet ef in {project} (builds the project)");
            // The newest migration id starts the revert script, which runs back to the beginning ('0').
            var ids = JsonDocument.Parse(JsonPart(RunDotnetEf(project, ["migrations", "list", "--no-connect", "--json", ..scope]))).RootElement
                .EnumerateArray().Select(e => e.GetProperty("id").GetString()!).ToList();
            // Without migrations there is no newest id to start the revert script from.
            if (ids.Count == 0) throw new MigrationException($"{project} has no migrations ('dotnet ef migrations list' lists none).");

            var upScript = Path.Combine(work, "up.sql");
            var downScript = Path.Combine(work, "down.sql");
            // With no from/to migration arguments, the script runs from an empty database through
            // every migration.
            RunDotnetEf(project, ["migrations", "script", "--no-build", "--output", upScript, ..scope]);
            // ids[^1] is the last listed migration; scripting from it to "0" gives the SQL that
            // undoes every migration.
            RunDotnetEf(project, ["migrations", "script", ids[^1], "0", "--no-build", "--output", downScript, ..scope]);
            return new Import.EfImportOptions { UpScript = File.ReadAllText(upScript), DownScript = File.ReadAllText(downScript), Source = $"dotnet ef migrations script ({Path.GetFileName(project)})" };
        }
        finally
        {
            // The temp folder is removed whether the scripts were read or a step threw.
            Directory.Delete(work, recursive: true);
        }
    }

    static string RunDotnetEf(string workingDirectory, IReadOnlyList<string> arguments)
    {
        // Arguments go into ArgumentList as separate entries, so paths with spaces need no
        // quoting; "ef" is the first argument.
        var startInfo = new ProcessStartInfo("dotnet", ["ef", ..arguments])
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        Process? started;
        try
        {
            // Process.Start throws Win32Exception when the dotnet executable cannot be started.
            started = Process.Start(startInfo);
        }
        catch (Win32Exception error) // dotnet itself missing
        {
            throw new MigrationException($"Could not run 'dotnet ef': {error.Message}");
        }
        // Process.Start may return null, which is reported as a plain failure.
        using var process = started ?? throw new MigrationException("Could not run 'dotnet ef'.");
        // Closing stdin at once means the tool gets end-of-input if it ever prompts, rather than
        // waiting.
        process.StandardInput.Close();
        // Both streams are read concurrently before WaitForExit, so neither pipe can fill up and
        // block the child while it is waited on.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            // On failure stderr is shown before stdout, and the header names only the first two
            // arguments, e.g. "dotnet ef migrations script".
            var text = (errors.GetAwaiter().GetResult() + "\n" + output.GetAwaiter().GetResult()).Trim();
            throw new MigrationException($"'dotnet ef {string.Join(' ', arguments.Take(2))}' failed (exit code {process.ExitCode}). " +
                $"It needs the dotnet-ef tool (dotnet tool install --global dotnet-ef) and Microsoft.EntityFrameworkCore.Design in the project; " +
                $"with several DbContexts pass --context, and --startup-project when another project configures it.\n{text}");
        }
        return output.GetAwaiter().GetResult();
    }

    /// <summary>The dotnet CLI prints its build output before the JSON array.</summary>
    static string JsonPart(string output)
    {
        // Everything from the first '[' to the end is taken as the JSON; output with no '[' is an
        // error that shows the whole text.
        var start = output.IndexOf('[');
        if (start < 0) throw new MigrationException($"'dotnet ef migrations list' printed no JSON:\n{output}");
        return output[start..];
    }

    public static int ImportSqlProj(GlobalOptions g, string path, bool dryRun)
    {
        RequireWorkingCopy(g, "import");
        // SQL projects are parsed with the SQL Server T-SQL object parser and always imported for
        // the sqlserver provider.
        var imported = Import.SqlProjImporter.Import(new Import.SqlProjImportOptions
        {
            Path = path,
            Parser = new Lanrafen.Trek.Providers.SqlServer.TSqlObjectParser(),
        });
        return WriteImport(g, imported, dryRun, Providers.Resolve("sqlserver"));
    }

    static int WriteImport(GlobalOptions g, Import.ImportedProject imported, bool dryRun, IDatabaseProvider provider)
    {
        var dir = Path.GetFullPath(g.ProjectDir);
        // The same context is passed by reference to WriteScaffold in both the JSON and the text
        // paths.
        var scaffold = new ImportContext(dir, imported, provider, g);

        // Refuse to overwrite an existing project or scatter a new one into a populated folder.
        foreach (var file in new[] { "trek.yaml", "trek.plan" })
        {
            if (File.Exists(Path.Combine(dir, file)))
            {
                throw new MigrationException($"{Path.Combine(dir, file)} already exists. Import into a new folder: trek import ... -C <new folder>.");
            }
        }
        var changesDir = Path.Combine(dir, "changes");
        // Any file or subfolder in changes/ counts as populated; an empty or missing folder is
        // accepted.
        if (Directory.Exists(changesDir) && Directory.EnumerateFileSystemEntries(changesDir).Any())
        {
            throw new MigrationException($"{changesDir} is not empty. Import into a new folder.");
        }

        // Runs before either output mode, so the listed flags and written plan already include the
        // linter's `!notx` marks.
        MarkNonTransactional(imported, provider);
        // The lower-cased tool name is used in the JSON and in the baseline --from hint.
        var tool = imported.Tool.ToLowerInvariant();

        if (g.Out.Json)
        {
            // In JSON mode a non-dry run writes files and returns Ok without reloading the project
            // to check it.
            if (!dryRun) WriteScaffold(ref scaffold);
            g.Out.WriteJson(new
            {
                tool, dryRun,
                changes = imported.Changes.Select(c => new { name = c.Name, source = c.Source, flags = c.Flags.ToString(), note = c.Note }),
                repeatables = imported.Repeatables.Select(r => new { path = r.Path, source = r.Source }),
                variables = imported.Variables,
                undefinedVariables = imported.UndefinedVariables,
                environments = imported.Environments.Select(e => e.Name),
                warnings = imported.Warnings.Distinct(),
            });
            return Ok;
        }

        foreach (var change in imported.Changes)
        {
            // Null entries are dropped, so a change with NoTransaction and a revert script shows
            // "!notx (revert)".
            var flags = string.Join(' ', new[]
            {
                change.Flags.HasFlag(ChangeFlags.NoTransaction) ? "!notx" : null,
                change.Flags.HasFlag(ChangeFlags.Irreversible) ? "!irreversible" : null,
                change.Revert is not null ? "(revert)" : null,
            }.Where(f => f is not null));
            // The source is left-aligned in 50 columns, and flags are painted with ANSI code 90
            // (grey).
            Console.WriteLine($"  {change.Source,-50} -> changes/{change.Name} {g.Out.Paint(flags, "\x1b[90m")}");
        }
        foreach (var repeatable in imported.Repeatables)
        {
            // An "@env:" prefix routes the script under environments/: "@env:prod/seed.sql" shows
            // as environments/prod/seed.sql.
            var where = repeatable.Path.StartsWith("@env:", StringComparison.Ordinal)
                ? $"environments/{repeatable.Path["@env:".Length..]}"
                : $"repeatable/{repeatable.Path}";
            Console.WriteLine($"  {repeatable.Source,-50} -> {where}");
        }
        foreach (var (name, value) in imported.Variables)
        {
            // The triple braces print the name wrapped in literal braces, e.g. "{Schema}".
            g.Out.Line($"{{{name}}}", value);
        }
        foreach (var name in imported.UndefinedVariables)
        {
            g.Out.Line($"{{{name}}}", "(no value: define it in trek.yaml)");
        }
        foreach (var environment in imported.Environments)
        {
            // The imported default environment is marked with " (default)".
            g.Out.Line("environment", environment.Name + (environment.Name == imported.DefaultEnvironment ? " (default)" : string.Empty));
        }
        // Importers can repeat a warning, so each distinct text is printed once.
        foreach (var warning in imported.Warnings.Distinct())
        {
            g.Out.Warn(warning);
        }

        // A dry run stops after the report; nothing is written to disk.
        if (dryRun)
        {
            g.Out.Success($"would import {imported.Changes.Count} change(s) and {imported.Repeatables.Count} repeatable(s) from {imported.Tool} into {dir}.");
            return Ok;
        }

        WriteScaffold(ref scaffold);

        // The project is loaded back from disk so the written files are checked the same way other
        // commands see them.
        var project = MigrationProject.Load(dir, provider.Id, includes: provider.Includes);
        foreach (var problem in project.Problems)
        {
            g.Out.Error(problem);
        }

        // Short shortens the head chain id of the freshly loaded plan for display.
        g.Out.Success($"imported {imported.Changes.Count} change(s) and {imported.Repeatables.Count} repeatable(s) from {imported.Tool} into {dir}; plan head {Short(project.HeadChainId)}.");
        g.Out.Info("next: review trek.yaml, then 'trek plan check'. New databases: 'trek deploy'.");
        // The baseline hint depends on whether the source tool's journal can be read to record
        // what a database already has.
        g.Out.Info(imported.CanBaselineFromJournal
            ? $"databases {imported.Tool} already manages: 'trek baseline --from {tool} -e <environment>' records what they have without running it."
            : "existing databases: 'trek baseline --to <change> -e <environment>' records the changes they already have without running them.");
        // Any load problem makes the import exit with Failed even though files were written.
        return project.Problems.Count == 0 ? Ok : Failed;
    }

    /// <summary>
    /// Changes the script linter says cannot run in a transaction get !notx, so trek's own deploy runs them outside one.
    /// </summary>
    static void MarkNonTransactional(Import.ImportedProject imported, IDatabaseProvider provider)
    {
        // Collects the names of changes newly marked, for a single warning at the end.
        var marked = new List<string>();
        for (var i = 0; i < imported.Changes.Count; i++)
        {
            var change = imported.Changes[i];
            // Changes already flagged need no linting.
            if (change.Flags.HasFlag(ChangeFlags.NoTransaction)) continue;
            // Each script is paired with its kind for the LintContext; missing revert or verify
            // scripts are skipped by the null check below.
            var scripts = new[] { ("deploy", change.Deploy), ("revert", change.Revert), ("verify", change.Verify) };
            // A change is marked when any of its scripts yields a TREK001 diagnostic.
            if (scripts.Any(s => s.Item2 is not null && provider.Linter.Lint(s.Item2, new LintContext(change.Name, s.Item1, change.Flags)).Any(d => d.Code == "TREK001")))
            {
                // The record copy replaces the list entry by index, which a foreach over the list
                // could not do.
                imported.Changes[i] = change with { Flags = change.Flags | ChangeFlags.NoTransaction };
                marked.Add(change.Name);
            }
        }
        if (marked.Count > 0)
        {
            // The warning goes into the imported warnings, so both the JSON and the text output of
            // WriteImport report it.
            imported.Warnings.Add($"marked !notx because they contain statements that cannot run in a transaction: {string.Join(", ", marked)}. " +
                "A failure part way leaves partial work, so make them safe to re-run.");
        }
    }

    // ------------------------------------------------------------------
    // add
    // ------------------------------------------------------------------

    public static int Add(GlobalOptions g, string name, string[] requires, string? note, bool noTx, bool irreversible,
        string? author = null)
    {
        // Same working-copy check as init and import, run before the change files are created.
        RequireWorkingCopy(g, "add");
        // The three null arguments leave AddChange's remaining optional inputs unset; the author
        // passed through may also be null.
        var added = AddChange(g.ProjectDir, name, requires, note, noTx, irreversible, null, null, null, author);
        if (g.Out.Json)
        {
            // JSON mode serialises the whole result returned by AddChange.
            g.Out.WriteJson(added);
        }
        else
        {
            g.Out.Success($"added {added.Name}");
            // Each created file is listed on its own indented line.
            foreach (var file in added.Files)
            {
                g.Out.Info($"  {file}");
            }
        }
        return Ok;
    }
}
