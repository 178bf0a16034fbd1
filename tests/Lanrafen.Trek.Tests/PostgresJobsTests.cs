/*
 * Drives trek's database jobs against the PostgreSQL server named by TREK_TEST_POSTGRES. Each test
 * makes uniquely named databases through Databases and builds a project with Project, whose local
 * environment points at one of them. It then runs jobs such as deploy, revert, verify, rebase,
 * diff-schema, baseline, doctor and an ssh-tunnelled deploy through trek. Scalar and Exists query
 * the databases directly to confirm what trek did, and disposing Databases drops every database a
 * test made.
 */
using System.Diagnostics;
using Npgsql;

namespace Lanrafen.Trek.Tests;

/// <summary>Database jobs on a postgresql project, run through trek against the server in TREK_TEST_POSTGRES.</summary>
public class PostgresJobsTests
{
    /// <summary>
    /// Read once when the class is first used; if the variable is unset, that first use fails with
    /// a type-initialisation error.
    /// </summary>
    static readonly string Server = Environment.GetEnvironmentVariable("TREK_TEST_POSTGRES")
        ?? throw new InvalidOperationException("TREK_TEST_POSTGRES is not set: the PostgreSQL tests need the server .ci/run starts.");

    /// <summary>
    /// Pooling is off, so closing a connection ends its server session. The lock test relies on
    /// this to release the advisory lock it holds.
    /// </summary>
    static NpgsqlConnectionStringBuilder On(string database) => new(Server) { Database = database, Pooling = false };

    /// <summary>
    /// Opens a new connection per call and returns the first column of the first row. DDL and other
    /// statements are run through it too, with the result ignored.
    /// </summary>
    static object? Scalar(string database, string sql)
    {
        using var connection = new NpgsqlConnection(On(database).ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar();
    }

    /// <summary>Fresh databases with unique names, dropped (with any sessions) when the test ends.</summary>
    sealed class Databases : IDisposable
    {
        readonly List<string> names = [];
        public string New()
        {
            // Ten hex digits of a new GUID give a lowercase name that can be used unquoted in the
            // SQL below.
            var name = "trek_pgt_" + Guid.NewGuid().ToString("N")[..10];
            // Creating and dropping run on the database named in the server string, since a
            // connection cannot sit in the database being dropped.
            Scalar(new NpgsqlConnectionStringBuilder(Server).Database!, $"CREATE DATABASE {name}");
            names.Add(name);
            return name;
        }
        public void Dispose()
        {
            // FORCE ends any sessions still on the database, and IF EXISTS tolerates a database
            // that is already gone.
            foreach (var name in names) Scalar(new NpgsqlConnectionStringBuilder(Server).Database!, $"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
        }
    }

    /// <summary>An environment block reaching <paramref name="database"/> with the server's password user.</summary>
    static string Env(string name, string database, string extra = "")
    {
        // Host, port, user and password come from the server string, and TLS is turned off. The
        // interpolated string emits the literal braces of the tls map. Any `extra` text must carry
        // its own indentation.
        var b = new NpgsqlConnectionStringBuilder(Server);
        return $"""
              {name}:
                host: {b.Host}
                port: {b.Port}
                database: {database}
                user: {b.Username}
                password: {b.Password}
                tls: {"{ mode: disabled }"}
            {extra}
            """;
    }

    /// <summary>A project made with trek init/add/tag: a table, a $$ function, a !notx concurrent index, a repeatable view and function, a tag and a variable.</summary>
    static string Project(string database, string moreEnvironments = "", string extra = "")
    {
        // init is used only to lay out the directories. trek.yaml is then replaced by a minimal
        // config: one variable, the local environment, and any extra environment blocks.
        var dir = Trek.NewDir("pg");
        Trek.Ok("-C", dir, "init", "--provider", "postgresql", "--no-agents-file");
        File.WriteAllText(Path.Combine(dir, "trek.yaml"), $"""
            provider: postgresql
            defaultEnvironment: local
            variables:
              greeting: hello
            environments:
            {Env("local", database, extra)}
            {moreEnvironments}
            """);
        Trek.Ok("-C", dir, "add", "001-users");
        // The tag sits right after 001-users, so @v1 covers only that change, which the --to @v1
        // deploy, revert and baseline tests depend on.
        Trek.Ok("-C", dir, "tag", "v1");
        Trek.Ok("-C", dir, "add", "002-fn", "-r", "001-users");
        // --notx is needed because PostgreSQL refuses CREATE INDEX CONCURRENTLY inside a
        // transaction block.
        Trek.Ok("-C", dir, "add", "003-idx", "--notx");
        void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!); File.WriteAllText(Path.Combine(dir, path), text); }
        Write("changes/001-users/deploy.sql", "CREATE TABLE users (id serial PRIMARY KEY, name text NOT NULL, note text DEFAULT '{greeting}');\n");
        Write("changes/001-users/revert.sql", "DROP TABLE users CASCADE;\n");
        Write("changes/001-users/verify.sql", "SELECT id, name FROM users WHERE false;\n");
        Write("changes/002-fn/deploy.sql", "CREATE FUNCTION user_count() RETURNS bigint LANGUAGE plpgsql AS $$\nBEGIN\n  -- a ; in the body\n  RETURN (SELECT count(*) FROM users);\nEND;\n$$;\nINSERT INTO users(name) VALUES ('a;b');\nDO $$ BEGIN RAISE NOTICE 'users now %', user_count(); END $$;\n");
        Write("changes/002-fn/revert.sql", "DROP FUNCTION user_count();\n");
        Write("changes/002-fn/verify.sql", "SELECT 1 / user_count();\n");
        Write("changes/003-idx/deploy.sql", "CREATE INDEX CONCURRENTLY IF NOT EXISTS users_name ON users(name);\n");
        Write("changes/003-idx/revert.sql", "DROP INDEX CONCURRENTLY IF EXISTS users_name;\n");
        // 003-idx is left without a verify script.
        File.Delete(Path.Combine(dir, "changes/003-idx/verify.sql"));
        Write("repeatable/views/user_names.sql", "CREATE OR REPLACE VIEW user_names AS SELECT name FROM users;\n");
        Write("repeatable/hello.sql", "CREATE OR REPLACE FUNCTION hello() RETURNS text LANGUAGE sql AS $$ SELECT '{greeting}'::text $$;\n");
        // Every test starts from a project that checks with no warnings.
        Assert.DoesNotContain("warning", Trek.Ok("-C", dir, "plan", "check"));
        return dir;
    }

    /// <summary>Whether a table, view, index or function of that name exists.</summary>
    static bool Exists(string database, string name) => Scalar(database, $"SELECT coalesce(to_regclass('{name}')::text, to_regproc('{name}')::text) IS NOT NULL") is true;

    [Fact]
    public void StatusAndDeployWithToDryRunScriptBundleAndConnectionString()
    {
        using var dbs = new Databases();
        var (db, other) = (dbs.New(), dbs.New());
        var dir = Project(db);
        // On an undeployed database all three changes are pending, and status --exit-code exits
        // with 3.
        Assert.Contains("3 pending", Trek.Expect(3, "-C", dir, "status", "--exit-code"));

        Assert.Contains("would deploy 003-idx", Trek.Ok("-C", dir, "deploy", "--dry-run"));
        var script = Path.Combine(dir, "out.sql");
        Trek.Ok("-C", dir, "deploy", "--script", script);
        Assert.Contains("DEFAULT 'hello'", File.ReadAllText(script));
        Assert.False(Exists(db, "users"));

        // Deploys up to the tag only: users exists, but the function from 002-fn does not.
        Trek.Ok("-C", dir, "deploy", "--to", "@v1");
        Assert.True(Exists(db, "users"));
        Assert.False(Exists(db, "user_count"));
        Assert.Contains("users now 1", Trek.Ok("-C", dir, "-v", "deploy"));
        Assert.Equal(1L, Scalar(db, "SELECT user_count()"));
        // The 'a;b' literal arrives intact, and the repeatable view reads it.
        Assert.Equal("a;b", Scalar(db, "SELECT name FROM user_names"));
        Assert.Equal("hello", Scalar(db, "SELECT hello()"));
        Assert.True(Exists(db, "users_name"));
        Assert.Contains("certified", Trek.Ok("-C", dir, "status", "--exit-code"));

        // A bundle deployed elsewhere, the target given as a connection string in place of the environment.
        var bundle = Path.Combine(dir, "b.zip");
        Trek.Ok("-C", dir, "bundle", "create", "-o", bundle);
        // No project: the bundle supplies the plan and scripts, and the connection string supplies
        // the target in place of an environment.
        var output = Trek.Ok("deploy", "--bundle", bundle, "--connection-string", On(other).ConnectionString);
        Assert.Contains("/" + other, output);
        Assert.Equal(1L, Scalar(other, "SELECT user_count()"));
    }

    [Fact]
    public void LogAndVerifyRunTheVerifyScripts()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        Trek.Ok("-C", dir, "deploy");
        var log = Trek.Ok("-C", dir, "log");
        // Log lines show the kind padded to a column, then the change name or the repeatable path.
        Assert.Contains("deploy       003-idx", log);
        Assert.Contains("repeatable   views/user_names.sql", log);
        Assert.Contains("verified.", Trek.Ok("-C", dir, "verify"));

        // With no rows, user_count() is 0 and 002-fn's verify divides by zero.
        Scalar(db, "DELETE FROM users");
        Assert.Contains("division by zero", Trek.Expect(1, "-C", dir, "verify"));
    }

    [Fact]
    public void RepairAcceptsAnEditedRevertScript()
    {
        using var dbs = new Databases();
        var dir = Project(dbs.New());
        Trek.Ok("-C", dir, "deploy");
        // Appends to a revert script after deploy. Status then flags the edit, deploy refuses with
        // a hash message, and repair records the new script so status is clean again.
        File.AppendAllText(Path.Combine(dir, "changes/001-users/revert.sql"), "-- reviewed\n");
        Assert.Contains("EDITED AFTER DEPLOY", Trek.Expect(3, "-C", dir, "status", "--exit-code"));
        Assert.Contains("hash", Trek.Expect(1, "-C", dir, "deploy"));
        Assert.Contains("repaired 001-users (revert.sql)", Trek.Ok("-C", dir, "repair", "001-users", "--yes"));
        Trek.Ok("-C", dir, "status", "--exit-code");
    }

    [Fact]
    public void RevertRepeatableLastToAndAll()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        Trek.Ok("-C", dir, "deploy");
        // Redeploying a changed repeatable replaces hello(), and revert --repeatable brings back
        // the earlier body.
        File.WriteAllText(Path.Combine(dir, "repeatable/hello.sql"), "CREATE OR REPLACE FUNCTION hello() RETURNS text LANGUAGE sql AS $$ SELECT 'v2'::text $$;\n");
        Trek.Ok("-C", dir, "deploy");
        Assert.Equal("v2", Scalar(db, "SELECT hello()"));
        Trek.Ok("-C", dir, "revert", "--repeatable", "hello.sql", "--yes");
        Assert.Equal("hello", Scalar(db, "SELECT hello()"));

        // --last 1 takes back only 003-idx. --to @v1 then reverts 002-fn but keeps users, and
        // --all clears everything, so all three changes are pending again.
        Trek.Ok("-C", dir, "revert", "--last", "1", "--yes");
        Assert.False(Exists(db, "users_name"));
        Trek.Ok("-C", dir, "revert", "--to", "@v1", "--yes");
        Assert.False(Exists(db, "user_count"));
        Assert.True(Exists(db, "users"));
        Trek.Ok("-C", dir, "revert", "--all", "--yes");
        Assert.False(Exists(db, "users"));
        Assert.Contains("3 pending", Trek.Expect(3, "-C", dir, "status", "--exit-code"));
    }

    [Fact]
    public void RebaseRevertsToTheTargetAndRedeploys()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        Trek.Ok("-C", dir, "deploy");
        // The deployed 002-fn script is edited, so a plain deploy fails. rebase --to 001-users
        // reverts what follows 001-users and redeploys it with the new script, giving 42 and
        // recreating the index.
        File.WriteAllText(Path.Combine(dir, "changes/002-fn/deploy.sql"), "CREATE FUNCTION user_count() RETURNS bigint LANGUAGE sql AS $$ SELECT 42::bigint $$;\n");
        Trek.Expect(1, "-C", dir, "deploy");
        Trek.Ok("-C", dir, "rebase", "--to", "001-users", "--yes");
        Assert.Equal(42L, Scalar(db, "SELECT user_count()"));
        Assert.True(Exists(db, "users_name"));
        Trek.Ok("-C", dir, "status", "--exit-code");
    }

    [Fact]
    public void DiffSchemaRecordedAndAgainstAnotherDatabaseWithScript()
    {
        using var dbs = new Databases();
        var (db, empty) = (dbs.New(), dbs.New());
        var dir = Project(db, Env("empty", empty));
        Trek.Ok("-C", dir, "deploy");
        // Right after deploy, the live schema matches what trek recorded, so --exit-code succeeds.
        Trek.Ok("-C", dir, "diff-schema", "--exit-code");
        Scalar(db, "ALTER TABLE users ADD COLUMN email text");
        // Adds a mixed-case quoted schema with an aggregate; only the new column's line is
        // asserted.
        Scalar(db, "CREATE SCHEMA \"Stats\"; CREATE AGGREGATE \"Stats\".total(int) (SFUNC = int4pl, STYPE = int)");
        Assert.Contains("+ column public.users.email", Trek.Expect(3, "-C", dir, "diff-schema", "--exit-code"));

        var script = Path.Combine(dir, "diff.sql");
        // Against the empty database, the users table appears as a removal.
        Assert.Contains("- table public.users", Trek.Expect(3, "-C", dir, "diff-schema", "--against", "empty", "--exit-code"));
        // With -e empty and --against local, the script brings empty up to match local. It is run
        // in one transaction, after which the two schemas compare as identical.
        Trek.Ok("-C", dir, "-e", "empty", "diff-schema", "--against", "local", "--script", script);
        using (var connection = new NpgsqlConnection(On(empty).ConnectionString))
        {
            connection.Open();
            using var tx = connection.BeginTransaction();
            new NpgsqlCommand(File.ReadAllText(script), connection, tx).ExecuteNonQuery();
            tx.Commit();
        }
        Assert.Contains("schemas are identical", Trek.Ok("-C", dir, "-e", "empty", "diff-schema", "--against", "local", "--exit-code"));
        // Changes the note column's type and default on local; the regenerated script is applied
        // to empty as one multi-statement command.
        Scalar(db, "ALTER TABLE users ALTER COLUMN note DROP DEFAULT, ALTER COLUMN note TYPE int USING 0, ALTER COLUMN note SET DEFAULT 7");
        Trek.Ok("-C", dir, "-e", "empty", "diff-schema", "--against", "local", "--script", script);
        Scalar(empty, File.ReadAllText(script));
        // The same policy is given its roles in the opposite order on each side. The schemas must
        // still compare as identical, and no POLICY statement is scripted.
        Scalar(db, "CREATE POLICY p ON users TO CURRENT_USER, pg_monitor USING (true)");
        Scalar(empty, "CREATE POLICY p ON users TO pg_monitor, CURRENT_USER USING (true)");
        Assert.Contains("schemas are identical", Trek.Ok("-C", dir, "-e", "empty", "diff-schema", "--against", "local", "--exit-code"));
        Trek.Ok("-C", dir, "-e", "empty", "diff-schema", "--against", "local", "--script", script);
        Assert.DoesNotContain("POLICY", File.ReadAllText(script));
    }

    [Fact]
    public void AddFromDiffScriptsTheEditsAgainstAShadowDatabaseItDrops()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        Trek.Ok("-C", dir, "deploy");
        Scalar(db, "CREATE TABLE extra (id int)");
        // Lists the databases whose names start with trek_shadow. The list is equal before and
        // after, so the shadow database that add --from-diff uses is dropped again.
        object? Shadows() => Scalar(db, "SELECT coalesce(string_agg(datname, ',' ORDER BY datname), '') FROM pg_database WHERE datname LIKE 'trek_shadow%'");
        var before = Shadows();
        // The new change's scripts are generated from the table added by hand. Status then passes
        // with it in the plan, and revert --last 1 removes the table.
        Trek.Ok("-C", dir, "add", "004-extra", "--from-diff");
        Assert.Equal(before, Shadows());
        Assert.Contains("CREATE TABLE public.extra", File.ReadAllText(Path.Combine(dir, "changes/004-extra/deploy.sql")));
        Assert.Contains("DROP TABLE IF EXISTS public.extra", File.ReadAllText(Path.Combine(dir, "changes/004-extra/revert.sql")));
        Trek.Ok("-C", dir, "status", "--exit-code");
        Trek.Ok("-C", dir, "revert", "--last", "1", "--yes");
        Assert.False(Exists(db, "extra"));
    }

    [Fact]
    public void BaselineRecordsChangesWithoutRunningThem()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        // baseline records the changes through @v1 without running them, so users is not created
        // and the other two stay pending.
        Trek.Ok("-C", dir, "baseline", "--to", "@v1", "--yes");
        Assert.False(Exists(db, "users"));
        var status = Trek.Expect(3, "-C", dir, "status", "--exit-code");
        Assert.Contains("(baseline)", status);
        Assert.Contains("2 pending", status);
    }

    [Fact]
    public void DoctorAndEnvStatusAndProvisionConnect()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        var dir = Project(db);
        var doctor = Trek.Ok("-C", dir, "doctor");
        // doctor reports the configured database name and a working connection.
        Assert.Contains("database       " + db, doctor);
        Assert.Contains("connection ok", doctor);
        Assert.Contains("(not yet deployed)", Trek.Ok("-C", dir, "env", "status"));
        Assert.Contains("up to date", Trek.Ok("-C", dir, "env", "provision"));
        Trek.Ok("-C", dir, "deploy");
        Assert.Contains("recorded env   local", Trek.Ok("-C", dir, "env", "status"));
    }

    [Fact]
    public void LockAndCommandTimeoutsFromTheEnvironmentStopADeploy()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        // Four spaces of indentation place these keys inside the local environment block.
        var dir = Project(db, extra: "    lockTimeoutSeconds: 1\n    commandTimeoutSeconds: 1");
        using (var holder = new NpgsqlConnection(On(db).ConnectionString))
        {
            holder.Open();
            // Another session takes the advisory lock trek uses, so deploy gives up after the
            // 1-second lock timeout. The lock is released when this session closes at the end of
            // the block.
            new NpgsqlCommand("SELECT pg_advisory_lock(hashtextextended('trek:trek', 0))", holder).ExecuteScalar();
            Assert.Contains("waiting for the deploy lock", Trek.Expect(1, "-C", dir, "deploy"));
            Assert.False(Exists(db, "users"));
        }
        Trek.Ok("-C", dir, "deploy");
        Trek.Ok("-C", dir, "add", "004-slow");
        // pg_sleep(3) runs past the 1-second command timeout, so this change's deploy fails.
        File.WriteAllText(Path.Combine(dir, "changes/004-slow/deploy.sql"), "SELECT pg_sleep(3);\n");
        Assert.Contains("004-slow (deploy) failed", Trek.Expect(1, "-C", dir, "deploy"));
    }

    [Fact]
    public void AScriptThatEndsTreksTransactionFailsCleanlyAndIsLogged()
    {
        using var dbs = new Databases();
        var dir = Project(dbs.New());
        // The script's own BEGIN and COMMIT end trek's transaction. The test expects a plain error
        // with no stack trace and a "fail" entry in the log.
        File.WriteAllText(Path.Combine(dir, "changes/001-users/deploy.sql"), "BEGIN;\nCREATE TABLE users (id int);\nCOMMIT;\n");
        var text = Trek.Expect(1, "-C", dir, "deploy", "--to", "001-users");
        Assert.Contains("error: The script ended trek's transaction", text);
        Assert.DoesNotContain("   at ", text);
        Assert.Matches(@"fail\s+001-users", Trek.Ok("-C", dir, "log"));
    }

    [Fact]
    public void SshTunnelWithKnownHostsAndSecretsFromEnvAndFile()
    {
        using var dbs = new Databases();
        var db = dbs.New();
        // The key directory is removed in the finally block even if the test fails.
        var keys = Trek.NewDir("pgssh");
        try
        {
            var key = Path.Combine(keys, "id");
            // An ed25519 key with an empty passphrase, written to "id" and "id.pub".
            Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-f", key])!.WaitForExit();
            var target = new NpgsqlConnectionStringBuilder(Server);
            // Authorises the key for root, limited to forwarding to the database's host and port.
            // The test therefore writes to root's home and expects an ssh server on 127.0.0.1.
            File.AppendAllText("/root/.ssh/authorized_keys", $"restrict,port-forwarding,permitopen=\"{target.Host}:{target.Port}\" {File.ReadAllText(key + ".pub").Trim()}\n");
            File.WriteAllLines(Path.Combine(keys, "known_hosts"), Directory.GetFiles("/etc/ssh", "ssh_host_*_key.pub")
                .Select(f => "127.0.0.1 " + string.Join(' ', File.ReadAllText(f).Split(' ')[..2])));
            File.WriteAllText(Path.Combine(keys, "empty_hosts"), "");
            File.WriteAllText(Path.Combine(keys, "pw"), target.Password + "\n");
            // The user comes from an environment variable and the password from a file, so both
            // secret forms are resolved through the tunnel.
            Environment.SetEnvironmentVariable("TREK_TEST_PG_USER", target.Username);

            // Builds an environment that reaches the database through ssh. The interpolated
            // strings emit literal ${env:...} and ${file:...} references for trek to resolve.
            string Ssh(string name, string hosts) => $"""
                  {name}:
                    host: {target.Host}
                    port: {target.Port}
                    database: {db}
                    user: ${"{env:TREK_TEST_PG_USER}"}
                    password: ${"{file:" + keys + "/pw}"}
                    tls: {"{ mode: disabled }"}
                    ssh:
                      host: 127.0.0.1
                      user: root
                      privateKeyFile: {key}
                      knownHostsFile: {keys}/{hosts}
                """;
            var dir = Project(db, Ssh("tunnel", "known_hosts") + "\n" + Ssh("stranger", "empty_hosts"));
            Assert.Contains("(via ssh)", Trek.Ok("-C", dir, "-e", "tunnel", "deploy"));
            Assert.Equal(1L, Scalar(db, "SELECT user_count()"));
            Assert.Contains("host key of 127.0.0.1 is not trusted", Trek.Expect(1, "-C", dir, "-e", "stranger", "status"));
            Environment.SetEnvironmentVariable("TREK_TEST_PG_USER", null);
            // Once the variable is unset, status on the tunnel environment fails and names it.
            Assert.Contains("'TREK_TEST_PG_USER'", Trek.Expect(1, "-C", dir, "-e", "tunnel", "status"));
        }
        finally
        {
            Directory.Delete(keys, true);
        }
    }
}
