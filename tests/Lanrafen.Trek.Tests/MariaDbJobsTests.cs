/*
 * Runs trek's command-line jobs end to end against a live MariaDB server and checks both trek's
 * printed output and the databases themselves. The constructor writes a whole project into a fresh
 * directory: trek.yaml with two environments on two uniquely named databases, a plan of three
 * changes and a tag, change folders with deploy, revert and optional verify scripts, and one
 * repeatable view. Each test drives trek through Trek_ or Trek.Expect, then inspects the server
 * with Exec and Objects. Dispose drops both databases and deletes the directory, and the last test
 * calls the schema provider directly.
 */
using Lanrafen.Trek.Providers.MySql.Metadata;
using Lanrafen.Trek.Providers.MySql.Models;
using MySqlConnector;

namespace Lanrafen.Trek.Tests;

/// <summary>
/// The database jobs against the MariaDB server .ci/run starts, through trek's entry point. Each test gets a
/// project (a table pair with a foreign key, a procedure and a trigger in DELIMITER blocks, a tag, a variable,
/// a repeatable view) and two fresh databases, dropped afterwards.
/// </summary>
public sealed class MariaDbJobsTests : IDisposable
{
    /// <summary>
    /// The connection string names no database, so Exec can create and drop databases with it; the
    /// environment variable replaces the local default.
    /// </summary>
    static readonly string Server = Environment.GetEnvironmentVariable("TREK_TEST_MARIADB") ?? "Server=127.0.0.1;Port=3306;User ID=trek;Password=trek";
    readonly string dir = Trek.NewDir("mdb");
    /// <summary>
    /// Twelve hex characters of a new GUID give each test instance its own pair of database names
    /// on the shared server.
    /// </summary>
    readonly string db = "trek_" + Guid.NewGuid().ToString("N")[..12], other = "trek_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from a freshly written
    /// project and empty databases.
    /// </summary>
    public MariaDbJobsTests() => Write("mariadb");

    void Write(string provider)
    {
        // IF NOT EXISTS lets the mysql test call Write a second time on databases the constructor
        // already created.
        Exec($"CREATE DATABASE IF NOT EXISTS {db}; CREATE DATABASE IF NOT EXISTS {other}");
        // With single-dollar interpolation a raw string cannot hold literal braces, so the YAML
        // flow mappings get them through {"{"} and {"}"}. Both environments share the server
        // string and differ only by database.
        File.WriteAllText(Path.Combine(dir, "trek.yaml"), $"""
            provider: {provider}
            defaultEnvironment: local
            variables:
              prefix: app
            environments:
              local: {"{"} connectionString: "{Server}", database: {db} {"}"}
              other: {"{"} connectionString: "{Server}", database: {other} {"}"}
            """);
        // The tag @v1 follows the last change, so deploying --to @v1 covers all three changes, as
        // the deploy test asserts.
        File.WriteAllText(Path.Combine(dir, "trek.plan"), "001-tables\n002-proc [001-tables]\n003-trigger\n@v1\n");
        // These raw strings are not interpolated, so {prefix} stays literal; trek fills it from
        // the prefix variable, which is why the tests expect app_users and app_orders. The verify
        // query returns no rows but fails if the table or its id column is missing.
        Change("001-tables", """
            CREATE TABLE {prefix}_users (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL);
            CREATE TABLE {prefix}_orders (id INT PRIMARY KEY, user_id INT NOT NULL, total INT,
              CONSTRAINT fk_orders_users FOREIGN KEY (user_id) REFERENCES {prefix}_users(id));
            """, "DROP TABLE {prefix}_orders;\nDROP TABLE {prefix}_users;", "SELECT id FROM {prefix}_orders WHERE 0;");
        // The procedure body holds semicolons, so DELIMITER switches the terminator to // and
        // deploy has to split on it for the body to arrive whole.
        Change("002-proc", """
            DELIMITER //
            CREATE PROCEDURE add_user(IN p_id INT, IN p_name VARCHAR(50))
            BEGIN
              INSERT INTO {prefix}_users (id, name) VALUES (p_id, p_name);
              SELECT p_id;
            END //
            DELIMITER ;
            """, "DROP PROCEDURE add_user;");
        // The trigger turns a NULL total into 0; the view check in the deploy test depends on
        // this.
        Change("003-trigger", """
            DELIMITER $$
            CREATE TRIGGER trg_orders_total BEFORE INSERT ON {prefix}_orders FOR EACH ROW
            BEGIN
              IF NEW.total IS NULL THEN SET NEW.total = 0; END IF;
            END $$
            DELIMITER ;
            """, "DROP TRIGGER trg_orders_total;");
        // Tests that need a changed repeatable call View again with other columns.
        View("SUM(total) AS total");
    }

    /// <summary>
    /// Only 001-tables passes a verify script; the other two change folders get no verify.sql.
    /// </summary>
    void Change(string name, string deploy, string revert, string? verify = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dir, "changes", name)).FullName;
        File.WriteAllText(Path.Combine(folder, "deploy.sql"), deploy);
        File.WriteAllText(Path.Combine(folder, "revert.sql"), revert);
        if (verify != null) File.WriteAllText(Path.Combine(folder, "verify.sql"), verify);
    }

    /// <summary>
    /// The doubled braces leave a literal {prefix} in the file for trek to substitute.
    /// </summary>
    void View(string columns) => File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "repeatable")).FullName, "v_totals.sql"),
        $"CREATE OR REPLACE VIEW v_totals AS SELECT user_id, {columns} FROM {{prefix}}_orders GROUP BY user_id;");

    /// <summary>
    /// Every job is pointed at this test's project directory through -C.
    /// </summary>
    string Trek_(params string[] args) => Trek.Ok(["-C", dir, .. args]);

    /// <summary>
    /// Each call opens its own connection; appending Database gives unqualified names such as
    /// app_users a default schema. Only the first column of the first row is returned.
    /// </summary>
    object? Exec(string sql, string? database = null)
    {
        using var connection = new MySqlConnection(Server + (database is null ? "" : ";Database=" + database));
        connection.Open();
        return new MySqlCommand(sql, connection).ExecuteScalar();
    }

    /// <summary>Names of the database's tables, views, routines and triggers.</summary>
    string Objects(string database) => (string)Exec($"""
        SELECT CONCAT_WS(',', (SELECT GROUP_CONCAT(table_name ORDER BY table_name) FROM information_schema.tables WHERE table_schema = '{database}' AND table_name NOT LIKE 'trek%'),
          (SELECT GROUP_CONCAT(routine_name) FROM information_schema.routines WHERE routine_schema = '{database}'),
          (SELECT GROUP_CONCAT(trigger_name) FROM information_schema.triggers WHERE trigger_schema = '{database}'))
        """)!;

    /// <summary>
    /// Runs after every test, so databases and files never carry over between tests.
    /// </summary>
    public void Dispose()
    {
        Exec($"DROP DATABASE IF EXISTS {db}; DROP DATABASE IF EXISTS {other}");
        Directory.Delete(dir, true);
    }

    [Fact]
    public void StatusShowsPendingThenCertified()
    {
        // All three changes are pending before any deploy.
        Assert.Contains("3 pending", Trek_("status"));
        Trek_("deploy");
        Assert.Contains("up to date and certified", Trek_("status"));
    }

    [Fact]
    public void DeployRunsDelimitedProgramsAndHonoursToDryRunAndScript()
    {
        // Neither the dry run nor the script mode touches the database, which stays empty until
        // the --to deploy below.
        Trek_("deploy", "--dry-run");
        var script = Path.Combine(dir, "out.sql");
        Trek_("deploy", "--script", script);
        Assert.Contains("CREATE PROCEDURE add_user", File.ReadAllText(script));
        // Objects yields "" on an empty database because GROUP_CONCAT over no rows is NULL and
        // CONCAT_WS skips NULLs.
        Assert.Equal("", Objects(db));
        Trek_("deploy", "--to", "001-tables");
        // The repeatable view arrives together with the first change, since its table now exists;
        // names come as sorted tables and views, then routines, then triggers.
        Assert.Equal("app_orders,app_users,v_totals", Objects(db));
        Trek_("deploy", "--to", "@v1");
        Assert.Equal("app_orders,app_users,v_totals,add_user,trg_orders_total", Objects(db));
        // The order row has no total, so the trigger sets it to 0 and the view's SUM returns 0 as
        // a DECIMAL, hence 0m.
        Exec("CALL add_user(1, 'a'); INSERT INTO app_orders (id, user_id) VALUES (1, 1)", db);
        Assert.Equal(0m, Exec("SELECT total FROM v_totals", db));
    }

    [Fact]
    public void DeployFromBundle()
    {
        var bundle = Path.Combine(dir, "b.zip");
        Trek_("bundle", "create", "-o", bundle);
        // -e other sends the bundled plan to the second database, which nothing has deployed to
        // yet.
        Trek.Ok("-C", dir, "-e", "other", "--bundle", bundle, "deploy");
        Assert.Equal("app_orders,app_users,v_totals,add_user,trg_orders_total", Objects(other));
    }

    [Fact]
    public void LogListsDeploysNewestFirst()
    {
        Trek_("deploy");
        var log = Trek_("log");
        // Newest first puts the last change, 003-trigger, ahead of 001-tables.
        Assert.True(log.IndexOf("003-trigger") < log.IndexOf("001-tables"), log);
        Assert.Contains("v_totals.sql", log);
    }

    [Fact]
    public void VerifyRunsScriptsAndCatchesDrift()
    {
        Trek_("deploy");
        Assert.Contains("verified.", Trek_("verify"));
        // A column added outside trek is drift that verify reports with a failing exit.
        Exec("ALTER TABLE app_users ADD COLUMN email VARCHAR(80)", db);
        Assert.Contains("schema drift", Trek.Expect(1, "-C", dir, "verify"));
    }

    [Fact]
    public void RepairRecertifiesAnEditedRevert()
    {
        Trek_("deploy");
        // Appending a comment changes the revert script's content after deploy, which status
        // reports until repair records it again.
        File.AppendAllText(Path.Combine(dir, "changes", "002-proc", "revert.sql"), "\n-- fixed");
        Assert.Contains("EDITED AFTER DEPLOY", Trek_("status"));
        Trek_("repair", "002-proc", "-y");
        Assert.Contains("certified      yes", Trek_("verify"));
    }

    [Fact]
    public void RevertLastToAllAndRepeatable()
    {
        Trek_("deploy");
        // The second deploy reapplies the view with three columns; reverting the repeatable brings
        // back the two-column version, user_id and total, which the count of 2 checks.
        View("SUM(total) AS total, COUNT(*) AS n");
        Trek_("deploy");
        Trek_("revert", "--repeatable", "v_totals.sql", "-y");
        Assert.Equal(2L, Exec("SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = 'v_totals'", db));
        // --last 1 removes 003-trigger, --to 001-tables then removes 002-proc, and --all removes
        // the tables.
        Trek_("revert", "--last", "1", "-y");
        Assert.DoesNotContain("trg_orders_total", Objects(db));
        Trek_("revert", "--to", "001-tables", "-y");
        Assert.DoesNotContain("add_user", Objects(db));
        Trek_("revert", "--all", "-y");
        Assert.DoesNotContain("app_users", Objects(db));
    }

    [Fact]
    public void RebaseRevertsAndRedeploys()
    {
        Trek_("deploy");
        // Rebasing to 001-tables reverts 003 and 002 and deploys them again, so the trigger exists
        // afterwards.
        var text = Trek_("rebase", "--to", "001-tables", "-y");
        Assert.Contains("reverted 2, deployed 2", text);
        Assert.Contains("trg_orders_total", Objects(db));
    }

    [Fact]
    public void DiffSchemaRecordedAgainstAndScript()
    {
        Trek_("deploy");
        // The other database gets only 001-tables, so against it the procedure and trigger show as
        // removals.
        Trek.Ok("-C", dir, "-e", "other", "deploy", "--to", "001-tables");
        // Renaming to a name with a space checks that the generated RENAME is quoted with
        // backticks.
        Exec("ALTER TABLE app_users ADD COLUMN email VARCHAR(80), RENAME COLUMN name TO `full name`", db);
        Assert.Contains("+ column app_users.email", Trek_("diff-schema"));
        var against = Trek_("diff-schema", "--against", "other");
        Assert.Contains("- routine procedure add_user", against);
        Assert.Contains("- trigger app_orders.trg_orders_total", against);
        var script = Path.Combine(dir, "diff.sql");
        Trek_("diff-schema", "--against", "other", "--script", script);
        var sql = File.ReadAllText(script);
        Assert.Contains("DROP TRIGGER IF EXISTS `trg_orders_total`", sql);
        Assert.Contains("ALTER TABLE `app_users` DROP COLUMN `email`", sql);
        Assert.Contains("ALTER TABLE `app_users` RENAME COLUMN `full name` TO `name`", sql);
    }

    [Fact]
    public void AddFromDiffBuildsAShadowAndRecordsTheChange()
    {
        Trek_("deploy");
        // app_notes references app_lists, so the generated change must create and drop both; the
        // revert check below confirms app_lists goes too.
        Exec("CREATE TABLE app_lists (id INT PRIMARY KEY); CREATE TABLE app_notes (id INT PRIMARY KEY, body TEXT, list_id INT, FOREIGN KEY (list_id) REFERENCES app_lists(id))", db);
        Trek_("add", "004-notes", "--from-diff");
        Assert.Contains("CREATE TABLE `app_notes`", File.ReadAllText(Path.Combine(dir, "changes", "004-notes", "deploy.sql")));
        Assert.Contains("DROP TABLE `app_notes`", File.ReadAllText(Path.Combine(dir, "changes", "004-notes", "revert.sql")));
        Assert.Contains("up to date and certified", Trek_("status"));
        Trek_("revert", "--last", "1", "-y");
        Assert.DoesNotContain("app_lists", Objects(db));
    }

    [Fact]
    public void BaselineRecordsWithoutRunning()
    {
        // Baseline records 001 and 002 as deployed without running them, leaving the database
        // empty and only 003-trigger pending.
        Trek_("baseline", "--to", "002-proc", "-y");
        Assert.Equal("", Objects(db));
        var status = Trek_("status");
        Assert.Contains("(baseline)", status);
        Assert.Contains("1 pending", status);
    }

    [Fact]
    public void DoctorAndEnvironmentJobs()
    {
        Assert.Contains("server         MariaDB", Trek_("doctor"));
        Assert.Contains("connection ok.", Trek_("doctor"));
        Assert.Contains("target", Trek_("env", "status"));
        Assert.Contains("up to date", Trek_("env", "provision"));
        // The bogus key makes the connection string unparseable, so status fails before
        // connecting.
        Assert.Contains("invalid connectionString", Trek.Expect(1, "-C", dir, "--connection-string", "Server=127.0.0.1;Bogus", "status"));
    }

    [Fact]
    public void MySqlProviderRunsOfflineJobsAndRefusesMariaDb()
    {
        // Rewrites trek.yaml with the mysql provider over the same project: offline jobs still
        // succeed, while jobs that reach the server refuse because it is MariaDB.
        Write("mysql");
        Assert.Contains("plan ok: 3 changes, 1 repeatables", Trek_("plan", "check"));
        Assert.Contains("INSERT INTO app_users", Trek_("render", "002-proc"));
        Trek_("bundle", "create", "-o", Path.Combine(dir, "b.zip"));
        foreach (var job in new[] { "status", "deploy" })
            Assert.Contains("is MariaDB", Trek.Expect(1, "-C", dir, job));
    }

    [Fact]
    public async Task SchemaProviderReadsDatabasesTablesColumnsForeignKeysAndTriggers()
    {
        Trek_("deploy");
        var builder = new MySqlConnectionStringBuilder(Server);
        // The request is built from the parsed test server string; DatabaseName null is used for
        // listing databases.
        var request = new ConnectionRequest { Server = builder.Server, Port = (int)builder.Port, User = builder.UserID, Password = builder.Password, DatabaseName = db };
        var provider = new MySqlSchemaProvider();
        Assert.Contains(db, await provider.LoadDatabasesAsync(request with { DatabaseName = null }));
        var schema = await provider.LoadSchemaAsync(request);
        var orders = schema.Tables.Single(t => t.Name == "app_orders");
        // Columns come back in their table-definition order.
        Assert.Equal(["id", "user_id", "total"], orders.Columns.Select(c => c.ColumnName));
        var fk = Assert.Single(orders.ForeignKeys);
        Assert.Equal(("fk_orders_users", "app_users", "id"), (fk.ConstraintName, fk.ReferencedTableName, fk.ReferencedColumnName));
        var trigger = Assert.Single(orders.Triggers);
        Assert.Equal(("trg_orders_total", TriggerPlacement.Before), (trigger.Name, trigger.Placement));
        // The expected text starts after BEGIN and its indentation and keeps the closing END.
        Assert.Equal("IF NEW.total IS NULL THEN SET NEW.total = 0; END IF;\nEND", trigger.ActionDefinition);
        Assert.Equal("VIEW", schema.Tables.Single(t => t.Name == "v_totals").Type);
        // Triggers hang off their tables, so the schema-level list stays empty.
        Assert.Empty(schema.Triggers);
        // A trigger name with spaces and a one-statement DO body checks that a reload picks up
        // later changes.
        Exec("ALTER TABLE app_users ADD email TEXT; CREATE TRIGGER `audit on insert` AFTER INSERT ON app_users FOR EACH ROW DO 0", db);
        var users = (await provider.LoadSchemaAsync(request)).Tables.Single(t => t.Name == "app_users");
        Assert.Equal((3, "audit on insert"), (users.Columns.Count, Assert.Single(users.Triggers).Name));
    }
}
