/*
 * Runs the trek command line on throwaway projects and checks the jobs that need no database. The
 * jobs covered are init, add, tag, plan show and check, rework, render and vars, env list and
 * show, bundles, ai-guide and auth clear, plus a SQL Server connection that cannot succeed and the
 * MCP server spoken to over stdio. Most tests start from Init, which runs `trek init` in a
 * directory from Trek.NewDir. They then shape the project with Read, Write and Edit, whose paths
 * are relative to that directory, and assert on what trek prints or leaves on disk.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrafen.Trek.Tests;

/// <summary>The jobs that need no database, run through trek's entry point on projects made by 'trek init'.</summary>
public class OfflineJobsTests
{
    /// <summary>
    /// Runs `trek init --provider` in a new directory from Trek.NewDir and returns that directory,
    /// which later trek runs reach through -C.
    /// </summary>
    static string Init(string provider)
    {
        var dir = Trek.NewDir();
        Trek.Ok("-C", dir, "init", "--provider", provider);
        return dir;
    }

    /// <summary>
    /// The path is joined to the project directory, so callers pass forms such as
    /// "changes/a/deploy.sql".
    /// </summary>
    static string Read(string dir, string path) => File.ReadAllText(Path.Combine(dir, path));

    /// <summary>
    /// Creates any missing parent directories first, so a test can write to paths such as
    /// repeatable/views/ or environments/local/ that init and add did not make.
    /// </summary>
    static void Write(string dir, string path, string text)
    {
        var full = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>
    /// Replaces every occurrence of `from`. If the text is not in the file, the file is written
    /// back unchanged and nothing fails here, so `from` must match the init template exactly.
    /// </summary>
    static void Edit(string dir, string path, string from, string to) => Write(dir, path, Read(dir, path).Replace(from, to));

    [Fact]
    public void InitWritesProjectAndAgentsFileForEachDialect()
    {
        // Each tuple holds the provider option, the name AGENTS.md uses for it, and a separator
        // marker that the agents file must mention for that dialect.
        foreach (var (provider, name, dialect) in new[] { ("sqlserver", "SQL Server", "`GO`"), ("postgresql", "PostgreSQL", "`$$`"),
                     ("mysql", "MySQL", "DELIMITER //"), ("mariadb", "MariaDB", "DELIMITER //"), ("sqlite", "SQLite", "dot-commands") })
        {
            var dir = Init(provider);
            // The trailing newline makes the match stop at the end of the value.
            Assert.Contains($"provider: {provider}\n", Read(dir, "trek.yaml"));
            Assert.All(new[] { "changes", "repeatable", "environments" }, d => Assert.True(Directory.Exists(Path.Combine(dir, d))));
            var agents = Read(dir, "AGENTS.md");
            Assert.Contains($"project for {name}", agents);
            // For SQL Server the dialect line reads T-SQL; for the other providers it repeats the
            // display name.
            Assert.Contains("Dialect: " + (provider == "sqlserver" ? "T-SQL" : name), agents);
            Assert.Contains(dialect, agents);
            // Fails if any of these template placeholders is still present in the written file.
            Assert.DoesNotMatch(@"\{\{(provider|repeatable|dialect)\}\}", agents);
            // A freshly initialised project holds zero changes and must already pass plan check.
            Assert.Contains("plan ok: 0 changes", Trek.Ok("-C", dir, "plan", "check"));
        }
        var bare = Trek.NewDir();
        // Here -C follows the job name, and --no-agents-file stops AGENTS.md from being written
        // while trek.plan is still created.
        Trek.Ok("init", "-C", bare, "--provider", "sqlite", "--no-agents-file");
        Assert.True(File.Exists(Path.Combine(bare, "trek.plan")));
        Assert.False(File.Exists(Path.Combine(bare, "AGENTS.md")));
    }

    [Fact]
    public void AddWritesPlanLineAndScriptsAndRefusesBadInput()
    {
        var dir = Init("sqlite");
        Trek.Ok("-C", dir, "add", "users", "--note", "first table", "--author", "Jane Doe");
        // The second change requires the first with -r and carries both flags.
        Trek.Ok("-C", dir, "add", "load", "-r", "users", "--notx", "--irreversible");
        var plan = Read(dir, "trek.plan");
        // The plan line is the name, an @-prefixed timestamp, the author with the space turned
        // into an underscore, then two spaces and the note.
        Assert.Matches(@"(?m)^users @\S+ Jane_Doe  # first table$", plan);
        // Flags follow the requirement list. Because this change is irreversible, no revert.sql is
        // written for it, as the next asserts check.
        Assert.Matches(@"(?m)^load \[users\] !irreversible !notx @\S+ \S+$", plan);
        Assert.True(File.Exists(Path.Combine(dir, "changes/users/revert.sql")));
        Assert.False(File.Exists(Path.Combine(dir, "changes/load/revert.sql")));
        // These cover three rejected inputs: a name with a space, a requirement missing from the
        // plan, and a name already in use. The last assert checks that none of them altered
        // trek.plan.
        Assert.Contains("Invalid change name 'bad name'", Trek.Expect(1, "-C", dir, "add", "bad name"));
        Assert.Contains("'nothere' is not in the plan", Trek.Expect(1, "-C", dir, "add", "x", "-r", "nothere"));
        Assert.Contains("already exists", Trek.Expect(1, "-C", dir, "add", "users"));
        Assert.Equal(plan, Read(dir, "trek.plan"));
    }

    [Fact]
    public void TagAndPlanShowListHashesAndChainIds()
    {
        var dir = Init("postgresql");
        Trek.Ok("-C", dir, "add", "a");
        Trek.Ok("-C", dir, "add", "b", "-r", "a");
        Trek.Ok("-C", dir, "tag", "v1");
        // The tag is written as "@v1" on the last line of the plan.
        Assert.EndsWith("@v1\n", Read(dir, "trek.plan"));
        Assert.Contains("already exists", Trek.Expect(1, "-C", dir, "tag", "v1"));
        // The text form lists a 12-hex-digit hash, the change name, and the tag attached after it.
        Assert.Matches(@"[0-9a-f]{12}  b  @v1", Trek.Ok("-C", dir, "plan", "show"));
        // In the JSON form, changes[1] is b, the last change. The head must equal b's chainId, and
        // the chainId must differ from b's 64-hex-digit hash.
        var json = JsonDocument.Parse(Trek.Ok("-C", dir, "plan", "show", "--json")).RootElement;
        var b = json.GetProperty("changes")[1];
        Assert.Equal(json.GetProperty("head").GetString(), b.GetProperty("chainId").GetString());
        Assert.Matches("^[0-9a-f]{64}$", b.GetProperty("hash").GetString());
        Assert.NotEqual(b.GetProperty("hash").GetString(), b.GetProperty("chainId").GetString());
    }

    [Fact]
    public void PlanCheckUsesEachProvidersSplitterAndLinter()
    {
        // A procedure whose body has inner semicolons. The mysql row wraps it in DELIMITER lines
        // as the clean script and uses it bare, ended by ";", as the faulty one.
        const string proc = "CREATE PROCEDURE p()\nBEGIN\n  SELECT 1;\n  SELECT 2;\nEND";
        // Each row holds a provider, a deploy script that must draw no finding, one that must draw
        // exactly one finding, and that finding's code. The clean scripts use each dialect's own
        // separators or bodies with inner semicolons: GO, $$, DELIMITER, and a trigger's
        // BEGIN…END.
        foreach (var (provider, good, bad, code) in new[]
                 {
                     ("sqlserver", "CREATE TABLE dbo.T (Id int);\nGO\nCREATE VIEW dbo.V AS SELECT Id FROM dbo.T;\nGO\n", "USE master;\n", "TREK002"),
                     ("postgresql", "CREATE FUNCTION f() RETURNS int LANGUAGE plpgsql AS $$\nBEGIN\n  COMMIT;\n  RETURN 1;\nEND;\n$$;\n", "VACUUM;\n", "TREK001"),
                     ("mysql", $"DELIMITER //\n{proc} //\nDELIMITER ;\n", proc + ";\n", "TREK005"),
                     ("mariadb", $"DELIMITER //\n{proc} //\nDELIMITER ;\n", "USE other;\n", "TREK009"),
                     ("sqlite", "CREATE TABLE t (id integer);\nCREATE TRIGGER tr AFTER INSERT ON t BEGIN SELECT 1; END;\n", "BEGIN;\n", "TREK003"),
                 })
        {
            var dir = Init(provider);
            Trek.Ok("-C", dir, "add", "good");
            Trek.Ok("-C", dir, "add", "bad");
            Write(dir, "changes/good/deploy.sql", good);
            Write(dir, "changes/bad/deploy.sql", bad);
            var findings = JsonDocument.Parse(Trek.Run("-C", dir, "plan", "check", "--json").Out).RootElement.GetProperty("findings").EnumerateArray().ToList();
            // On failure the message lists every finding returned, not just the count.
            Assert.True(findings.Count == 1, provider + ": " + string.Join("\n", findings));
            Assert.Equal("changes/bad/deploy.sql", findings[0].GetProperty("path").GetString());
            Assert.Equal(code, findings[0].GetProperty("code").GetString());
        }

        var project = Init("sqlite");
        // Appends a plan line whose requirement is unknown and whose directory was never made, so
        // plan check reports both problems in one run.
        File.AppendAllText(Path.Combine(project, "trek.plan"), "ghost [nobody] @2026-01-01T00:00Z bob\n");
        var text = Trek.Expect(1, "--no-color", "-v", "-C", project, "plan", "check");
        Assert.Contains("requires unknown change 'nobody'", text);
        Assert.Contains("changes/ghost/deploy.sql does not exist", text);
        // With --no-color, no ANSI escape sequence (ESC followed by "[") may appear in the output.
        Assert.DoesNotContain("\u001b[", text);
    }

    [Fact]
    public void ReworkCopiesDeployAndRestoresOriginalInRevert()
    {
        var dir = Init("sqlite");
        Trek.Ok("-C", dir, "add", "orders");
        // Gives the deploy real content so the reworked copy and its revert can be compared with
        // it.
        Write(dir, "changes/orders/deploy.sql", "CREATE TABLE orders (id integer);\n");
        // Without --as, the reworked change is named orders-v2. Its deploy copies the old deploy,
        // and its revert holds that old deploy text.
        Trek.Ok("-C", dir, "rework", "orders");
        Assert.Equal(Read(dir, "changes/orders/deploy.sql"), Read(dir, "changes/orders-v2/deploy.sql"));
        Assert.Contains("CREATE TABLE orders (id integer);", Read(dir, "changes/orders-v2/revert.sql"));
        // --as sets the new name, and the plan line requires orders and carries the note.
        Trek.Ok("-C", dir, "rework", "orders", "--as", "orders-fix", "--note", "widen id");
        Assert.Matches(@"(?m)^orders-fix \[orders\] @\S+ \S+  # widen id$", Read(dir, "trek.plan"));
        Assert.Contains("not in the plan", Trek.Expect(1, "-C", dir, "rework", "nothere"));
        // The plan must still pass its checks after two reworks of the same change.
        Trek.Ok("-C", dir, "plan", "check");
    }

    [Fact]
    public void VarsAndRenderResolveConfigAndCommandLineVariables()
    {
        var dir = Init("postgresql");
        // greeting refers to {schema}, so variables resolve inside other variables.
        Edit(dir, "trek.yaml", "variables: {}", "variables:\n  schema: app\n  greeting: hi {schema}\n  changelog: audit");
        Trek.Ok("-C", dir, "add", "c");
        Write(dir, "changes/c/deploy.sql", "SELECT '{schema}', '$(greeting)', '{{lit}}', '{env}';\n");
        // The revert uses an undefined variable. Rendering it fails, and plan check reports it
        // too, even when only the deploy is rendered.
        Write(dir, "changes/c/revert.sql", "SELECT '{nope}';\n");
        Write(dir, "repeatable/views/v.sql", "CREATE OR REPLACE VIEW {schema}.v AS SELECT 1;\n");
        Write(dir, "environments/local/seed.sql", "INSERT INTO {schema}.t VALUES (1);\n");

        Assert.Equal("SELECT 'app', 'hi app', '{lit}', 'local';\n", Trek.Ok("-C", dir, "render", "c"));
        // --var overrides the config value, and the nested greeting follows the override, giving
        // "hi x".
        Assert.StartsWith("SELECT 'x', 'hi x'", Trek.Ok("-C", dir, "render", "c", "--var", "schema=x"));
        // Render also takes a path under repeatable/, and a path prefixed with @environment for
        // scripts under environments/<name>/.
        Assert.Equal("CREATE OR REPLACE VIEW app.v AS SELECT 1;\n", Trek.Ok("-C", dir, "render", "views/v.sql"));
        Assert.Equal("INSERT INTO app.t VALUES (1);\n", Trek.Ok("-C", dir, "render", "@local/seed.sql"));
        Assert.Contains("unknown variable {nope}", Trek.Expect(1, "-C", dir, "render", "c", "--kind", "revert"));
        Assert.Contains("variable 'nope' is not defined", Trek.Expect(1, "-C", dir, "plan", "check"));
        // vars prints each variable in braces next to its fully resolved value.
        Assert.Matches(@"\{greeting\}\s+hi app", Trek.Ok("-C", dir, "vars"));
        Assert.Matches(@"\{changelog\}\s+audit", Trek.Ok("-C", dir, "vars"));
    }

    [Fact]
    public void EnvListAndShowMergeExtendsMaskAndResolveSecrets()
    {
        var dir = Init("sqlserver");
        var secretFile = Path.Combine(dir, "owner.txt");
        File.WriteAllText(secretFile, "filevalue\n");
        // A random suffix keeps this variable name from clashing with any other in the process
        // environment.
        var envName = "TREK_TEST_PW_" + Guid.NewGuid().ToString("N")[..8];
        // Turns the commented dev example in the template into a live dev environment. It extends
        // _azure, reads its password from an environment variable and a variable from the file. In
        // the interpolated string, "${{" produces the literal "${".
        Edit(dir, "trek.yaml", "#  dev:", $"  dev:\n    extends: _azure\n    host: dev.example\n    password: ${{env:{envName}}}\n    variables:\n      owner: ${{file:{secretFile}}}\n#  old:");
        Trek.Ok("-C", dir, "add", "c");
        Write(dir, "changes/c/deploy.sql", "SELECT '$(owner)';\n");

        var list = Trek.Ok("-C", dir, "env", "list");
        // The row shows the host and database, the authentication taken from _azure, and the
        // extends note.
        Assert.Matches(@"(?m)^\s+dev\s+dev\.example\s+MyDatabase\s+entraInteractive\s+extends _azure", list);
        Assert.Matches(@"_azure.*template", list);
        // While the variable is unset, env show fails and names it.
        Assert.Contains($"'{envName}' referenced in trek.yaml is not set", Trek.Expect(1, "-C", dir, "-e", "dev", "env", "show"));
        // The variable is set for the whole process; the finally block clears it even when an
        // assert fails.
        Environment.SetEnvironmentVariable(envName, "s3cret-pw");
        try
        {
            var show = Trek.Ok("-C", dir, "-e", "dev", "env", "show");
            var env = JsonDocument.Parse(show).RootElement;
            Assert.Equal("dev.example", env.GetProperty("host").GetString());
            Assert.Equal("00000000-0000-0000-0000-000000000000", env.GetProperty("entra").GetProperty("tenantId").GetString());
            // The password is shown masked, and the raw secret must not appear anywhere in the
            // output.
            Assert.Equal("********", env.GetProperty("password").GetString());
            Assert.DoesNotContain("s3cret-pw", show);
            Assert.Equal("SELECT 'filevalue';\n", Trek.Ok("-C", dir, "-e", "dev", "render", "c"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(envName, null);
        }
    }

    [Fact]
    public void BundleVerifiesAndRejectsAnEditedFile()
    {
        var dir = Init("sqlite");
        Trek.Ok("-C", dir, "add", "a");
        // The bundle is written outside the project directory.
        var bundle = Path.Combine(Trek.NewDir(), "b.zip");
        Trek.Ok("-C", dir, "bundle", "create", "-o", bundle);
        Assert.Contains("bundle verified", Trek.Ok("bundle", "verify", bundle));
        var noConfig = Path.Combine(Path.GetDirectoryName(bundle)!, "n.zip");
        File.WriteAllBytes(Path.Combine(dir, "changes/a/data.bin"), [0xFF, 0x0D, 0x0A, 0x00]);
        // --no-config leaves trek.yaml out of the archive while the change scripts stay in.
        Trek.Ok("-C", dir, "bundle", "create", "-o", noConfig, "--no-config");
        using (var zip = ZipFile.OpenRead(noConfig))
        {
            Assert.Null(zip.GetEntry("trek.yaml"));
            Assert.NotNull(zip.GetEntry("changes/a/deploy.sql"));
            using var data = new MemoryStream();
            zip.GetEntry("changes/a/data.bin")!.Open().CopyTo(data);
            Assert.Equal([0xFF, 0x0D, 0x0A, 0x00], data.ToArray());
        }
        // Opens the already verified bundle in update mode to tamper with it.
        using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Update))
        {
            // The writer is disposed before the archive at the end of the block, so its bytes are
            // flushed into the entry before the archive is saved.
            using var writer = new StreamWriter(zip.GetEntry("changes/a/deploy.sql")!.Open());
            // Seeking to the end appends the text instead of overwriting the start of the entry.
            writer.BaseStream.Seek(0, SeekOrigin.End);
            writer.Write("DROP TABLE users;\n");
        }
        Assert.Contains("changes/a/deploy.sql has been modified", Trek.Expect(1, "bundle", "verify", bundle));
    }

    [Fact]
    public void AiGuideAndAuthClearNeedNoProject()
    {
        // Run without -C and with no project around.
        var guide = Trek.Ok("ai-guide");
        Assert.StartsWith("# Writing Lanrafen Trek changes", guide);
        // Every code the linters report has a row in the guide's table.
        Assert.All(new[] { "000", "001", "002", "003", "004", "005", "006", "007", "009" }, c => Assert.Contains($"| TREK{c} |", guide));
        // auth clear also runs without a project.
        Assert.Contains("saved Entra sign-in(s)", Trek.Ok("auth", "clear"));
    }

    [Fact]
    public void SqlServerDeployAndStatusEndInAClearMessageWithoutAServer()
    {
        var dir = Init("sqlserver");
        Edit(dir, "trek.yaml", "host: localhost", "host: 127.0.0.1");
        // A literal password removes the need for an environment variable. The two connection
        // properties keep the failed connect short, with a 2-second timeout and no retries.
        Edit(dir, "trek.yaml", "password: ${env:TREK_LOCAL_PASSWORD}", "password: x\n    connectionProperties:\n      Connect Timeout: 2\n      Connect Retry Count: 0");
        Trek.Ok("-C", dir, "add", "a");
        foreach (var job in new[] { "status", "deploy" })
        {
            var text = Trek.Expect(1, "-C", dir, job);
            Assert.StartsWith("error: ", text);
            Assert.Contains("SQL Server", text);
            // The error must start with "error: " and name SQL Server, with no stack-trace lines.
            Assert.DoesNotContain("   at ", text);
        }

        // entraIntegrated is left to SqlClient's own sign-in, which first reaches for the server.
        Edit(dir, "trek.yaml", "authentication: password", "authentication: entraIntegrated");
        Assert.Contains("establishing a connection to SQL Server", Trek.Expect(1, "-C", dir, "status"));
    }

    [Fact]
    public async Task McpServesToolsResourceAndPromptOverStdio()
    {
        // The MCP server runs as a separate `dotnet exec` process of the CLI assembly, so its
        // stdin and stdout are real pipes.
        var dll = typeof(Lanrafen.Trek.Cli.Commands).Assembly.Location;
        Process Start(string dir) => Process.Start(new ProcessStartInfo("dotnet", ["exec", dll, "mcp", "-C", dir])
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;

        // A directory without trek.yaml: the server must exit 1 and say so on stderr.
        using (var failing = Start(Trek.NewDir()))
        {
            // Reading stderr to the end before waiting keeps a full pipe from blocking the exit.
            var error = await failing.StandardError.ReadToEndAsync();
            await failing.WaitForExitAsync();
            Assert.Equal(1, failing.ExitCode);
            Assert.Contains("trek.yaml not found", error);
        }

        var project = Init("sqlite");
        using var server = Start(project);
        // Leaves "params" out of requests that have none, such as tools/list.
        var options = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        var id = 0;
        // Sends one JSON-RPC request with the next id and reads lines until a message with that id
        // arrives, skipping the rest. Each read waits at most 60 seconds, and a null line means
        // the server closed its output. The method returns the "result" member.
        async Task<JsonElement> Send(string method, object? parameters = null)
        {
            await server.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++id, method, @params = parameters }, options));
            while (true)
            {
                var line = await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)) ?? throw new Xunit.Sdk.XunitException("server exited");
                var message = JsonDocument.Parse(line).RootElement;
                if (message.TryGetProperty("id", out var i) && i.GetInt32() == id)
                    return message.GetProperty("result");
            }
        }
        // Calls a tool, returns the text of its first content item, and fails with that text
        // unless isError is absent or false.
        async Task<string> Call(string tool, object arguments)
        {
            var result = await Send("tools/call", new { name = tool, arguments });
            var text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
            Assert.False(result.TryGetProperty("isError", out var e) && e.GetBoolean(), tool + ": " + text);
            return text;
        }

        // The initialize handshake comes first; the initialized notification carries no id, so no
        // reply is awaited.
        await Send("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
        await server.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        // The names are sorted so the comparison does not depend on the order the server lists
        // them in.
        var tools = (await Send("tools/list")).GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order();
        Assert.Equal(["add_change", "check", "guide", "lint_sql", "plan_show", "project_info", "read_change", "render", "rework_change", "update_change", "write_change_script", "write_repeatable"], tools);

        Assert.Contains("\"provider\":\"sqlite\"", await Call("project_info", new { }));
        // The tool still succeeds but reports the lint finding for the added script.
        Assert.Contains("TREK001", await Call("add_change", new { name = "add-t", deploy = "CREATE TABLE t (id integer);\nVACUUM;", revert = "DROP TABLE t;" }));
        Assert.Contains("add-t", await Call("plan_show", new { }));
        Assert.Contains("DROP TABLE t;", await Call("read_change", new { name = "add-t" }));
        await Call("write_change_script", new { name = "add-t", kind = "verify", sql = "SELECT id FROM t;" });
        Assert.Contains("!notx", await Call("update_change", new { name = "add-t", notx = true }));
        Assert.Contains("add-t-v2", await Call("rework_change", new { name = "add-t" }));
        await Call("write_repeatable", new { path = "views/v.sql", sql = "DROP VIEW IF EXISTS v;\nCREATE VIEW v AS SELECT id FROM t;" });
        // The "@../" path points outside the repeatable folder. It goes through Send instead of
        // Call, so the expected isError does not fail the test.
        var escaped = await Send("tools/call", new { name = "write_repeatable", arguments = new { path = "@../changes/add-t/deploy.sql", sql = "SELECT 1;" } });
        Assert.True(escaped.GetProperty("isError").GetBoolean());
        Assert.Contains("\"ok\":true", await Call("check", new { }));
        Assert.Contains("TREK003", await Call("lint_sql", new { sql = "BEGIN;" }));
        Assert.Contains("CREATE VIEW v", await Call("render", new { name = "views/v.sql" }));
        Assert.StartsWith("# Writing", await Call("guide", new { }));
        Assert.StartsWith("# Writing", (await Send("resources/read", new { uri = "trek://guide" })).GetProperty("contents")[0].GetProperty("text").GetString());
        Assert.Equal(2, (await Send("prompts/get", new { name = "write-migration", arguments = new { request = "add email" } })).GetProperty("messages").GetArrayLength());
        // Closing stdin ends the server; the test then waits up to 30 seconds for it to exit.
        server.StandardInput.Close();
        await server.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        // After the server exits, these check that the tools' edits reached the plan and the
        // files.
        Assert.Matches(@"(?m)^add-t !notx @", Read(project, "trek.plan"));
        Assert.Equal("SELECT id FROM t;\n", Read(project, "changes/add-t/verify.sql"));
        Assert.True(File.Exists(Path.Combine(project, "repeatable/views/v.sql")));
    }
}
