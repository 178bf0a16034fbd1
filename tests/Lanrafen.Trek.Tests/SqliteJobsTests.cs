/*
 * Drives the trek command line end to end against SQLite files in a fresh temp folder per test,
 * then inspects output, exit codes and the database files. NewProject writes a three-change plan
 * with a tag, a repeatable view and a prefix variable, Deployed also deploys it to local, and Sql
 * reads or alters a database directly behind trek's back. Status with --exit-code exits 3 while
 * changes are pending, and refusals exit 1.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Lanrafen.Trek.Tests;

/// <summary>The database jobs on a small SQLite project, run through trek as a user runs them.</summary>
public class SqliteJobsTests
{
    /// <summary>
    /// Users (with a verify script), a !notx index, orders requiring users, tag @v1, a repeatable view
    /// and a variable; environments local and other are files in the project folder.
    /// </summary>
    static string NewProject()
    {
        var p = Trek.NewDir("sqlite");
        Trek.Ok("-C", p, "init", "--provider", "sqlite");
        // Overwrites the generated config: prefix renders as app, local is the default
        // environment, and each environment points to its own database file in the project folder.
        Write(p, "trek.yaml", $"provider: sqlite\ndefaultEnvironment: local\nvariables:\n  prefix: app\nenvironments:\n"
            + $"  local:\n    database: {p}/local.db\n  other:\n    database: {p}/other.db\n");
        Trek.Ok("-C", p, "add", "001-users");
        // --notx marks the index change to run outside a transaction.
        Trek.Ok("-C", p, "add", "002-idx", "--notx");
        // -r makes 003-orders require 001-users.
        Trek.Ok("-C", p, "add", "003-orders", "-r", "001-users");
        // Tagged after all three adds, so @v1 covers 001-users through 003-orders.
        Trek.Ok("-C", p, "tag", "v1");
        // {prefix} renders to app, giving app_users, as the deploy script assertion in the status
        // test shows.
        Write(p, "changes/001-users/deploy.sql", "create table {prefix}_users(id integer primary key, name text not null);\n");
        Write(p, "changes/001-users/revert.sql", "drop table {prefix}_users;\n");
        // "where 0" returns no rows, so the script only fails when the table or one of its columns
        // is missing.
        Write(p, "changes/001-users/verify.sql", "select id, name from {prefix}_users where 0;\n");
        Write(p, "changes/002-idx/deploy.sql", "create index ix_users_name on {prefix}_users(name);\n");
        Write(p, "changes/002-idx/revert.sql", "drop index ix_users_name;\n");
        Write(p, "changes/003-orders/deploy.sql", "create table orders(id integer primary key, user_id integer references {prefix}_users(id));\n");
        Write(p, "changes/003-orders/revert.sql", "drop table orders;\n");
        // Only 001-users keeps a verify script.
        File.Delete(Path.Combine(p, "changes/002-idx/verify.sql"));
        File.Delete(Path.Combine(p, "changes/003-orders/verify.sql"));
        Write(p, "repeatable/views/x.sql", View(""));
        return p;
    }

    /// <summary>
    /// The doubled braces leave a literal {prefix} for trek to render; View(", u.id as uid") yields
    /// "select o.id, u.name, u.id as uid from orders o ...".
    /// </summary>
    static string View(string extra) =>
        $"drop view if exists v_orders;\ncreate view v_orders as select o.id, u.name{extra} from orders o join {{prefix}}_users u on u.id = o.user_id;\n";

    static string Deployed()
    {
        var p = NewProject();
        Trek.Ok("-C", p, "deploy");
        return p;
    }

    static void Write(string p, string file, string text)
    {
        // Creates parent folders such as changes/002b-mid that may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(p, file))!);
        File.WriteAllText(Path.Combine(p, file), text);
    }

    /// <summary>
    /// Opens a fresh connection per call and returns the first column of the first row; SQLite
    /// integers come back as long, hence 1L and 0L in the assertions.
    /// </summary>
    static object? Sql(string p, string db, string sql)
    {
        // With pooling off, disposing closes the database file instead of keeping it in a pool.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(p, db)};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    [Fact]
    public void StatusAndDeployFollowTargetsDryRunScriptOrderingAndLog()
    {
        var p = NewProject();
        Assert.Contains("3 pending", Trek.Expect(3, "-C", p, "status", "--exit-code"));
        // Deploys only the first change, leaving 002-idx and 003-orders for the next steps.
        Trek.Ok("-C", p, "deploy", "--to", "001-users");
        Assert.Contains("would deploy 002-idx", Trek.Ok("-C", p, "deploy", "--dry-run"));
        var script = Path.Combine(p, "review.sql");
        // --script writes the pending SQL to a file without running it, so status still reports 2
        // pending below.
        Trek.Ok("-C", p, "deploy", "--script", script);
        var text = File.ReadAllText(script);
        Assert.Contains("create index ix_users_name on app_users(name);", text);
        // 001-users is already deployed and so is left out of the script.
        Assert.DoesNotContain("---- 001-users", text);
        Assert.Contains("2 pending", Trek.Expect(3, "-C", p, "status", "--exit-code"));
        Trek.Ok("-C", p, "deploy", "--to", "@v1", "--ordering", "strict");
        Assert.Contains("certified", Trek.Ok("-C", p, "status", "--exit-code"));

        // A change merged in before deployed ones: strict ordering refuses it, dependency ordering takes it.
        Write(p, "changes/002b-mid/deploy.sql", "create table mid(x int);");
        Write(p, "changes/002b-mid/revert.sql", "drop table mid;");
        // Inserts the new change before 003-orders in the plan text, so it sits between deployed
        // changes.
        File.WriteAllText(Path.Combine(p, "trek.plan"), File.ReadAllText(Path.Combine(p, "trek.plan")).Replace("\n003-orders", "\n002b-mid\n003-orders"));
        Assert.Contains("strict ordering", Trek.Expect(1, "-C", p, "deploy", "--ordering", "strict"));
        Trek.Ok("-C", p, "deploy");
        var log = Trek.Ok("-C", p, "log");
        // The pattern fixes the order log prints entries in: 002b-mid, deployed last, comes first,
        // and 001-users, deployed first, comes last.
        Assert.Matches(@"deploy\s+002b-mid[\s\S]*deploy\s+003-orders[\s\S]*repeatable\s+views/x.sql[\s\S]*deploy\s+001-users", log);
    }

    [Fact]
    public void DeployFromBundleRunsTheBundledScripts()
    {
        var p = NewProject();
        var bundle = Path.Combine(p, "release.zip");
        Trek.Ok("-C", p, "bundle", "create", "-o", bundle);
        // Breaks the working copy after bundling; the deploy below succeeds only because it runs
        // the bundled scripts.
        Write(p, "changes/003-orders/deploy.sql", "this is not sql;");
        Trek.Ok("-C", p, "-e", "other", "--bundle", bundle, "deploy");
        // The orders table exists in other.db, so 003-orders came from the bundle.
        Assert.Equal(1L, Sql(p, "other.db", "select count(*) from sqlite_master where name = 'orders'"));
    }

    [Fact]
    public void VerifyDetectsEditsAndRepairAcceptsThem()
    {
        var p = Deployed();
        Assert.Contains("verified.", Trek.Ok("-C", p, "verify"));
        // A trailing comment changes the file's hash, so verify reports the change as edited.
        File.AppendAllText(Path.Combine(p, "changes/002-idx/deploy.sql"), "-- comment\n");
        File.AppendAllText(Path.Combine(p, "changes/001-users/revert.sql"), "-- comment\n");
        Assert.Contains("002-idx: deployed hash", Trek.Expect(1, "-C", p, "verify"));
        // Both edits count: 002-idx's deploy script and 001-users' revert script.
        Assert.Contains("would repair 2 change(s)", Trek.Ok("-C", p, "repair", "--all", "--dry-run"));
        // Repair with no change named exits 1 and points to --all.
        Assert.Contains("--all", Trek.Expect(1, "-C", p, "repair"));
        Trek.Ok("-C", p, "repair", "002-idx", "--reason", "comment only", "--yes");
        var verify = Trek.Expect(1, "-C", p, "verify");
        Assert.Contains("001-users: deployed hash", verify);
        // Repairing 002-idx accepted its new hash and left 001-users untouched.
        Assert.DoesNotContain("002-idx", verify);
        Trek.Ok("-C", p, "repair", "--all", "--yes");
        Assert.Contains("verified.", Trek.Ok("-C", p, "verify"));
        // The repair reason is kept and shown by log.
        Assert.Contains("comment only", Trek.Ok("-C", p, "log"));

        // A column dropped behind trek's back: drift, and the verify script fails.
        Sql(p, "local.db", "drop view v_orders; drop index ix_users_name; alter table app_users drop column name;");
        verify = Trek.Expect(1, "-C", p, "verify");
        Assert.Contains("schema drift", verify);
        Assert.Contains("001-users (verify) failed", verify);
    }

    [Fact]
    public void RevertPicksItsTargetsAndRestoresRepeatables()
    {
        var p = Deployed();
        // Revert with no target exits 1 and asks for --last N or --all.
        Assert.Contains("--last N or --all", Trek.Expect(1, "-C", p, "revert"));
        Write(p, "repeatable/views/x.sql", View(", u.id as uid"));
        Trek.Ok("-C", p, "deploy");
        // Reverting the repeatable restores the earlier view text, so the uid column disappears.
        Assert.Contains("restored 1 repeatable", Trek.Ok("-C", p, "revert", "--repeatable", "views/x.sql", "--yes"));
        Assert.DoesNotContain("uid", (string)Sql(p, "local.db", "select sql from sqlite_master where name = 'v_orders'")!);

        Assert.Contains("would revert 1 change(s)", Trek.Ok("-C", p, "revert", "--last", "1", "--dry-run"));
        // Reverts 003-orders, leaving one change pending.
        Trek.Ok("-C", p, "revert", "--last", "1", "--yes");
        Assert.Contains("1 pending", Trek.Expect(3, "-C", p, "status", "--exit-code"));
        Trek.Ok("-C", p, "deploy");
        // Reverts 003-orders and 002-idx, keeping 001-users, hence 2 pending.
        Trek.Ok("-C", p, "revert", "--to", "001-users", "--yes");
        Assert.Contains("2 pending", Trek.Expect(3, "-C", p, "status", "--exit-code"));
        // Only 001-users is still deployed, so --all reverts one change.
        Assert.Contains("would revert 1 change(s)", Trek.Ok("-C", p, "revert", "--all", "--dry-run"));
        Trek.Ok("-C", p, "revert", "--all", "--yes");
        Assert.Equal(0L, Sql(p, "local.db", "select count(*) from sqlite_master where name = 'app_users'"));
    }

    [Fact]
    public void AnEnvironmentWithoutAllowRevertRefusesRevertAndRebase()
    {
        var p = Deployed();
        // Adds allowRevert: false under local's database line.
        File.WriteAllText(Path.Combine(p, "trek.yaml"), File.ReadAllText(Path.Combine(p, "trek.yaml")).Replace("local.db\n", "local.db\n    allowRevert: false\n"));
        Assert.Contains("Environment 'local' does not allow revert", Trek.Expect(1, "-C", p, "revert", "--last", "1", "--yes"));
        Assert.Contains("Environment 'local' does not allow revert", Trek.Expect(1, "-C", p, "rebase", "--to", "001-users", "--yes"));
        // Status stays certified, so neither refused command reverted anything.
        Assert.Contains("certified", Trek.Ok("-C", p, "status", "--exit-code"));
    }

    [Fact]
    public void RevertRefusesARevertScriptThatRendersDifferentlyUnlessDriftIsAllowed()
    {
        var p = Deployed();
        // With prefix=b the revert script renders as "drop table b_users", unlike the text
        // recorded at deploy, so it is refused and app_users stays.
        var refused = Trek.Expect(1, "-C", p, "revert", "--all", "--yes", "--var", "prefix=b");
        Assert.Contains("001-users. Use --allow-variable-drift", refused);
        Assert.Equal(1L, Sql(p, "local.db", "select count(*) from sqlite_master where name = 'app_users'"));
        // Allowing the drift runs the b_users script, which fails because that table does not
        // exist.
        Assert.Contains("no such table: b_users", Trek.Expect(1, "-C", p, "revert", "--all", "--yes", "--var", "prefix=b", "--allow-variable-drift"));
    }

    [Fact]
    public void VerifyIsCleanAfterARevert()
    {
        var p = Deployed();
        // Reverts 003-orders, which has no verify script.
        Trek.Ok("-C", p, "revert", "--last", "1", "--yes");
        Assert.Contains("verified.", Trek.Ok("-C", p, "verify"));
    }

    [Fact]
    public void RebaseAndReworkRedeploy()
    {
        var p = Deployed();
        // Rebase reverts 003-orders and 002-idx down to 001-users, then deploys both again.
        Assert.Contains("reverted 2, deployed 2", Trek.Ok("-C", p, "rebase", "--to", "001-users", "--yes"));
        Trek.Ok("-C", p, "rework", "002-idx");
        Write(p, "changes/002-idx-v2/deploy.sql", "drop index ix_users_name;\ncreate index ix_users_name on {prefix}_users(name, id);\n");
        Write(p, "changes/002-idx-v2/revert.sql", "drop index ix_users_name;\ncreate index ix_users_name on {prefix}_users(name);\n");
        // The reworked change deploys as 002-idx-v2 with the scripts written above.
        Assert.Contains("deploying 002-idx-v2", Trek.Ok("-C", p, "deploy"));
        Assert.Contains("(name, id)", (string)Sql(p, "local.db", "select sql from sqlite_master where name = 'ix_users_name'")!);
        // Reverting 002-idx-v2 runs its own revert script, which rebuilds the single-column index.
        Trek.Ok("-C", p, "revert", "--last", "1", "--yes");
        Assert.EndsWith("(name)", (string)Sql(p, "local.db", "select sql from sqlite_master where name = 'ix_users_name'")!);
    }

    [Fact]
    public void DiffSchemaShowsDriftAndScriptsOneDatabaseIntoAnother()
    {
        var p = Deployed();
        Assert.Contains("identical", Trek.Ok("-C", p, "diff-schema", "--exit-code"));
        Sql(p, "local.db", "create table drift(x int)");
        // With --exit-code, a difference exits 3 and lists the extra table.
        Assert.Contains("+ table main.drift", Trek.Expect(3, "-C", p, "diff-schema", "--exit-code"));

        // The script turns local into other: a rebuilt table, an added column, dropped objects.
        Sql(p, "other.db", "create table app_users(id integer primary key, name text not null, email text unique);"
            + "create table orders(id integer primary key, user_id integer references app_users(id), total int);");
        var script = Path.Combine(p, "diff.sql");
        Trek.Expect(3, "-C", p, "diff-schema", "--against", "other", "--script", script, "--exit-code");
        Assert.Contains("ALTER TABLE \"orders\" ADD COLUMN total int;", File.ReadAllText(script));
        // Running the generated script on local must leave it identical to other.
        Sql(p, "local.db", File.ReadAllText(script));
        Assert.Contains("identical", Trek.Ok("-C", p, "diff-schema", "--against", "other", "--exit-code"));
    }

    [Fact]
    public void AddFromDiffWritesRecordsAndExcludes()
    {
        var p = Deployed();
        Sql(p, "local.db", "create table products(id integer primary key, title text); create table audit_log(x int);"
            + "alter table app_users add column email text; insert into app_users(name) values('ann');");
        // --dry-run prints the generated SQL without creating the change folder; the exclude
        // pattern keeps audit_log out.
        var dry = Trek.Ok("-C", p, "add", "004-products", "--from-diff", "--dry-run", "--exclude", "main.audit*");
        Assert.Contains("CREATE TABLE products", dry);
        Assert.DoesNotContain("audit_log", dry);
        Assert.False(Directory.Exists(Path.Combine(p, "changes/004-products")));

        // --keep-shadow keeps the database used for comparison and prints its path, read below and
        // deleted.
        var added = Trek.Ok("-C", p, "add", "004-products", "--from-diff", "--exclude", "main.audit*", "--keep-shadow");
        var shadow = Regex.Match(added, @"shadow database kept: (\S+)").Groups[1].Value;
        Assert.True(File.Exists(shadow));
        File.Delete(shadow);
        Assert.Contains("DROP TABLE \"products\"", File.ReadAllText(Path.Combine(p, "changes/004-products/revert.sql")));
        // Certified right after adding means the new change was recorded as deployed to local,
        // which already has these objects.
        Assert.Contains("certified", Trek.Ok("-C", p, "status", "--exit-code"));
        Trek.Ok("-C", p, "revert", "--last", "1", "--yes");
        Trek.Ok("-C", p, "deploy");
        // The revert and redeploy keep the existing row, now with a null email.
        Assert.Equal("ann", Sql(p, "local.db", "select name from app_users where email is null"));

        Sql(p, "local.db", "create table t5(x int)");
        // --no-record writes the change without recording it, so it stays pending.
        Trek.Ok("-C", p, "add", "005-t5", "--from-diff", "--no-record", "--exclude", "main.audit*");
        Assert.Contains("1 pending", Trek.Expect(3, "-C", p, "status", "--exit-code"));
    }

    [Fact]
    public void BaselineAdoptsAnExistingDatabaseThenDoctorAndEnvReport()
    {
        var p = NewProject();
        Sql(p, "other.db", "create table app_users(id integer primary key, name text not null); create index ix_users_name on app_users(name);"
            + "create table orders(id integer primary key, user_id integer references app_users(id));");
        // Baseline records the three changes up to @v1 as deployed without running them, since
        // other.db already has their objects.
        Assert.Contains("baselined 3 change(s)", Trek.Ok("-C", p, "-e", "other", "baseline", "--to", "@v1", "--yes"));
        // Only the repeatable view is left to run after the baseline.
        Assert.Contains("deployed 0 change(s), 1 repeatable(s)", Trek.Ok("-C", p, "-e", "other", "deploy"));
        Assert.Contains("verified.", Trek.Ok("-C", p, "-e", "other", "verify"));
        Assert.Contains("3 change(s) deployed", Trek.Ok("-C", p, "-e", "other", "doctor"));
        Assert.Matches(@"recorded env\s+other", Trek.Ok("-C", p, "-e", "other", "env", "status"));
        Assert.Contains("environment resources are up to date", Trek.Ok("-C", p, "-e", "other", "env", "provision"));
    }

    [Fact]
    public void ADatabaseOfAnotherEnvironmentNeedsClaimEnvironment()
    {
        var p = Deployed();
        // Gives other a copy of local's database, which carries local's record.
        File.Copy(Path.Combine(p, "local.db"), Path.Combine(p, "other.db"));
        // Deploying into a database recorded for another environment exits 1 and names
        // --claim-environment.
        Assert.Contains("--claim-environment", Trek.Expect(1, "-C", p, "-e", "other", "deploy"));
        Trek.Ok("-C", p, "-e", "other", "--claim-environment", "deploy");
        // After claiming, the database is recorded for other.
        Assert.Matches(@"recorded env\s+other", Trek.Ok("-C", p, "-e", "other", "env", "status"));
    }
}
