/*
 * Runs trek import end to end against source projects from Flyway, DbUp, Entity Framework, grate,
 * Sqitch and SQL projects. The test writes each project to a fresh directory, imports it (first as
 * a dry run), and deploys the result to PostgreSQL, MariaDB or a SQLite file. Then it fills a
 * second database with that tool's own history table and checks that baseline --from adopts the
 * recorded scripts, or refuses when a recorded hash differs. Shared helpers write the source
 * files, open connections with pooling off, and read back the first column of every row.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace Lanrafen.Trek.Tests;

/// <summary>trek import for each tool, on a source project laid out as its users do, deployed; then baseline --from on a database holding that tool's journal.</summary>
public class ImportTests
{
    /// <summary>
    /// TREK_TEST_POSTGRES overrides the server; otherwise a local default is used. Its Database
    /// names the existing database from which test databases are created and dropped.
    /// </summary>
    static readonly string PgBase = Environment.GetEnvironmentVariable("TREK_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=tester;Password=trek;Database=trekdb";

    [Fact]
    public void Flyway()
    {
        using PgDb db = new(), old = new();
        var pg = new NpgsqlConnectionStringBuilder(PgBase);
        // flyway.toml and flyway.conf disagree on locations, placeholders and url, so assertions
        // show which file the import read. V2 has a .conf turning transactions off and no undo
        // script, while V1 has one. The extra folder lies outside both configured locations.
        var src = Files(new()
        {
            ["flyway.toml"] = $$"""
                [environments.dev]
                url = "jdbc:postgresql://{{pg.Host}}:{{pg.Port}}/{{db.Name}}?sslmode=disable"
                user = "{{pg.Username}}"
                password = "${env.TREK_IMPORT_PW}"

                [flyway]
                environment = "dev"
                locations = ["filesystem:sql"]

                [flyway.placeholders]
                owner = "bob"
                """,
            ["flyway.conf"] = "flyway.locations=filesystem:sql\nflyway.placeholders.owner=carol\nflyway.url=jdbc:postgresql://bob:pw@db.example/app\n",
            ["sql/V1__users.sql"] = "create table users (id int primary key, owner text default '${owner}');\n",
            ["sql/U1__users.sql"] = "drop table users;\n",
            ["sql/V2__orders.sql"] = "create table orders (id int);\n",
            ["sql/V2__orders.sql.conf"] = "executeInTransaction=false\n",
            ["sql/R__names.sql"] = "create or replace view names as select owner from users;\n",
            ["extra/V3__extra.sql"] = "create table extra (id int);\n",
        });
        var dry = Path.Combine(src, "dry");
        // The dry run passes --config flyway.conf, so the placeholder value expected in the output
        // is the one from that file, not the one from flyway.toml.
        var text = Trek.Ok("-C", dry, "import", "flyway", src, "--config", Path.Combine(src, "flyway.conf"), "--provider", "postgresql", "--dry-run");
        Assert.Contains("carol", text);
        // The password is expected to be read from an environment variable rather than written
        // into the imported project.
        Assert.Contains("reads it from the FLYWAY_PASSWORD environment variable", text);
        // executeInTransaction=false maps to !notx, and the lack of a U2 script makes the change
        // !irreversible.
        Assert.Contains("changes/orders !notx !irreversible", text);
        // V3 is left out because the configured locations cover only sql.
        Assert.DoesNotContain("V3__extra", text);
        // A dry run must not create its target directory.
        Assert.False(Directory.Exists(dry));

        var dir = Trek.NewDir();
        // Without --config, the locations are given on the command line, and naming both folders
        // brings V3 in.
        Trek.Ok("-C", dir, "import", "flyway", src, "--provider", "postgresql", "--location", "filesystem:sql", "--location", "filesystem:extra");
        // flyway.toml references this variable for its password, so it has to be set before deploy
        // connects.
        Environment.SetEnvironmentVariable("TREK_IMPORT_PW", pg.Password);
        Trek.Ok("-C", dir, "deploy");
        // This deploy was imported without --config, so the column default comes from the
        // flyway.toml placeholder.
        Assert.Equal(["'bob'::text"], Pg(db.Name, "select column_default from information_schema.columns where table_name = 'users' and column_name = 'owner'"));
        // information_schema.tables lists views as well as tables, so the repeatable's view
        // appears beside the three tables.
        Assert.Equal(["extra", "names", "orders", "users"], Pg(db.Name, "select table_name from information_schema.tables where table_schema = 'public' order by 1"));

        // Flyway's own history table, as it writes it on PostgreSQL; V2's checksum differs from the script's.
        Pg(old.Name, """
            CREATE TABLE "public"."flyway_schema_history" ("installed_rank" INT NOT NULL PRIMARY KEY, "version" VARCHAR(50), "description" VARCHAR(200) NOT NULL,
                "type" VARCHAR(20) NOT NULL, "script" VARCHAR(1000) NOT NULL, "checksum" INTEGER, "installed_by" VARCHAR(100) NOT NULL,
                "installed_on" TIMESTAMP NOT NULL DEFAULT now(), "execution_time" INTEGER NOT NULL, "success" BOOLEAN NOT NULL);
            INSERT INTO flyway_schema_history (installed_rank, version, description, type, script, checksum, installed_by, execution_time, success) VALUES
                (1, '1', 'users', 'SQL', 'V1__users.sql', 279122391, 'me', 5, true),
                (2, '2', 'orders', 'SQL', 'V2__orders.sql', 123, 'me', 5, true),
                (3, NULL, 'names', 'SQL', 'R__names.sql', -1538386042, 'me', 5, true);
            """);
        // Later commands target the second database, which holds only Flyway's history table.
        string[] at = ["-C", dir, "--connection-string", PgCs(old.Name)];
        // The recorded V2 checksum does not match the script, so baseline exits with code 1 and
        // names the recorded value.
        Assert.Contains("Flyway recorded checksum 123", Trek.Expect(1, [.. at, "baseline", "--from", "flyway", "--yes"]));
        // With --skip-checksums, V1 and V2 are baselined and the R__ row is recorded as a
        // repeatable.
        var adopted = Trek.Ok([.. at, "baseline", "--from", "flyway", "--skip-checksums", "--yes"]);
        Assert.Contains("baselined 2 change(s)", adopted);
        Assert.Contains("recorded 1 repeatable(s)", adopted);
        // Only V3 is missing from Flyway's history, so deploy applies one change and no
        // repeatable, because the repeatable is already recorded.
        Assert.Contains("deployed 1 change(s), 0 repeatable(s)", Trek.Ok([.. at, "deploy"]));

        // MariaDB has no schemas: Flyway keeps its history in the database itself.
        var maria = Environment.GetEnvironmentVariable("TREK_TEST_MARIADB") ?? "Server=127.0.0.1;Port=3306;User ID=trek;Password=trek";
        // Twelve hex characters from a new GUID keep each run's database name unique.
        var name = "trek_import_" + Guid.NewGuid().ToString("N")[..12];
        // This connection has no Database, so the statement runs at server level.
        Query(new MySqlConnection(maria), $"CREATE DATABASE {name}");
        try
        {
            var my = Trek.NewDir();
            Trek.Ok("-C", my, "import", "flyway", src, "--config", Path.Combine(src, "flyway.conf"), "--provider", "mariadb");
            // On MariaDB the history table lives in the target database itself, with no schema
            // prefix.
            Query(new MySqlConnection($"{maria};Database={name}"), """
                CREATE TABLE flyway_schema_history (installed_rank INT NOT NULL PRIMARY KEY, version VARCHAR(50), description VARCHAR(200) NOT NULL, type VARCHAR(20) NOT NULL,
                    script VARCHAR(1000) NOT NULL, checksum INT, installed_by VARCHAR(100) NOT NULL, installed_on TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP, execution_time INT NOT NULL, success BOOL NOT NULL);
                INSERT INTO flyway_schema_history (installed_rank, version, description, type, script, checksum, installed_by, execution_time, success) VALUES (1, '1', 'users', 'SQL', 'V1__users.sql', 279122391, 'me', 5, 1);
                """);
            // Only V1 has a row in this history, so only one change is baselined.
            Assert.Contains("baselined 1 change(s)", Trek.Ok("-C", my, "--connection-string", $"{maria};Database={name}", "baseline", "--from", "flyway", "--yes"));
        }
        finally
        {
            // The drop sits in finally, so the database is removed even when an assertion above
            // fails.
            Query(new MySqlConnection(maria), $"DROP DATABASE {name}");
        }
    }

    [Fact]
    public void DbUp()
    {
        // Both scripts use DbUp's $name$ variables, and the Always folder holds a script meant to
        // run on every deploy.
        var src = Files(new()
        {
            ["Scripts/Script0001-Users.sql"] = "create table $prefix$users (id integer primary key);\n",
            ["Scripts/Script0002-Orders.sql"] = "create table orders (id integer primary key, note text default '$x$');\n",
            ["Scripts/Always/Seed.sql"] = "insert or ignore into orders (id) values (1);\n",
        });
        // Importing the Scripts folder with --file-names and --no-variables keeps the file name in
        // the output, leaves the Always script out, and does not turn $prefix$ into a {prefix}
        // variable.
        var text = Trek.Ok("-C", Path.Combine(src, "dry"), "import", "dbup", Path.Combine(src, "Scripts"), "--file-names", "--no-variables", "--provider", "sqlite", "--dry-run");
        Assert.Contains("Script0002-Orders.sql", text);
        Assert.DoesNotContain("Seed.sql", text);
        Assert.DoesNotContain("{prefix}", text);

        var dir = Trek.NewDir();
        // --run-always picks up the seed script by glob, and each --var supplies a value for one
        // $name$ token.
        Trek.Ok("-C", dir, "import", "dbup", src, "--run-always", "Scripts/Always/*.sql", "--var", "prefix=app_", "--var", "x=none", "--provider", "sqlite");
        var file = Path.Combine(dir, "new.db");
        Trek.Ok("-C", dir, "--connection-string", "Data Source=" + file, "deploy");
        // The filter drops trek's own tables and SQLite's internal ones, leaving the prefixed
        // table and orders.
        Assert.Equal(["app_users", "orders"], Lite(file, "select name from sqlite_master where type = 'table' and name not like 'trek%' and name not like 'sqlite%' order by 1"));
        // One row means the seed script ran and the note default was substituted with the --var
        // value.
        Assert.Equal(["1"], Lite(file, "select id from orders where note = 'none'"));

        // DbUp's journal on SQLite; embedded scripts carry the assembly's namespace.
        var old = Path.Combine(dir, "old.db");
        // DbUp's journal records embedded script names with an assembly namespace in front of the
        // file name, and baseline still has to match that row to Script0001.
        Lite(old, """
            CREATE TABLE SchemaVersions (SchemaVersionID INTEGER CONSTRAINT 'PK_SchemaVersions' PRIMARY KEY AUTOINCREMENT NOT NULL, ScriptName TEXT NOT NULL, Applied DATETIME NOT NULL);
            INSERT INTO SchemaVersions (ScriptName, Applied) VALUES ('MyApp.Scripts.Script0001-Users.sql', datetime('now'));
            """);
        Assert.Contains("baselined 1 change(s)", Trek.Ok("-C", dir, "--connection-string", "Data Source=" + old, "baseline", "--from", "dbup", "--yes"));
    }

    [Fact]
    public void EntityFramework()
    {
        // The history DDL is shared by the generated script and the old database, because EF's
        // scripts create the table themselves.
        const string history = """
            CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                "ProductVersion" TEXT NOT NULL
            );

            """;
        // up.sql and down.sql follow EF's script layout: each migration's statements are followed
        // by an insert into or delete from the history table, all inside one BEGIN/COMMIT.
        // down-idempotent.sql uses the guarded IF EXISTS form instead.
        var src = Files(new()
        {
            ["up.sql"] = history + """
                BEGIN TRANSACTION;
                CREATE TABLE "Blogs" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_Blogs" PRIMARY KEY AUTOINCREMENT,
                    "Url" TEXT NOT NULL
                );

                INSERT INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                VALUES ('20240101000000_Initial', '9.0.0');

                ALTER TABLE "Blogs" ADD "Rating" INTEGER NOT NULL DEFAULT 0;

                INSERT INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                VALUES ('20240201000000_AddRating', '9.0.0');

                COMMIT;

                """,
            ["down.sql"] = """
                BEGIN TRANSACTION;
                ALTER TABLE "Blogs" DROP COLUMN "Rating";

                DELETE FROM "__EFMigrationsHistory"
                WHERE "MigrationId" = '20240201000000_AddRating';

                DROP TABLE "Blogs";

                DELETE FROM "__EFMigrationsHistory"
                WHERE "MigrationId" = '20240101000000_Initial';

                COMMIT;

                """,
            ["down-idempotent.sql"] = """
                IF EXISTS (SELECT * FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'20240201000000_AddRating')
                BEGIN
                    DELETE FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'20240201000000_AddRating';
                END;

                """,
            ["App/App.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>\n",
        });
        string[] scripts = ["import", "ef", Path.Combine(src, "up.sql"), "--down", Path.Combine(src, "down.sql")];
        // The AddRating migration becomes the change add-rating, and its part of down.sql becomes
        // that change's revert.
        Assert.Contains("changes/add-rating (revert)", Trek.Ok(["-C", Path.Combine(src, "dry"), .. scripts, "--dry-run"]));
        // A down script in the guarded IF EXISTS form is refused with exit code 1, and the message
        // mentions --idempotent.
        Assert.Contains("--idempotent", Trek.Expect(1, "-C", Path.Combine(src, "dry"), "import", "ef", Path.Combine(src, "up.sql"), "--down", Path.Combine(src, "down-idempotent.sql"), "--dry-run"));
        var dir = Trek.NewDir();
        Trek.Ok(["-C", dir, .. scripts]);
        var file = Path.Combine(dir, "new.db");
        string[] at = ["-C", dir, "--connection-string", "Data Source=" + file];
        Trek.Ok([.. at, "deploy"]);
        Assert.Equal(["Id", "Url", "Rating"], Lite(file, "select name from pragma_table_info('Blogs')"));
        // Reverting the last change runs add-rating's revert, which drops Rating.
        Trek.Ok([.. at, "revert", "--last", "1", "--yes"]);
        Assert.Equal(["Id", "Url"], Lite(file, "select name from pragma_table_info('Blogs')"));

        var old = Path.Combine(dir, "old.db");
        // The old database has the history table and Initial's table, with only Initial recorded.
        Lite(old, history + """
            CREATE TABLE "Blogs" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Blogs" PRIMARY KEY AUTOINCREMENT, "Url" TEXT NOT NULL);
            INSERT INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion") VALUES ('20240101000000_Initial', '9.0.0');
            """);
        at = ["-C", dir, "--connection-string", "Data Source=" + old];
        // Initial is baselined from the EF history, so deploy applies only add-rating.
        Assert.Contains("baselined 1 change(s)", Trek.Ok([.. at, "baseline", "--from", "ef", "--yes"]));
        Assert.Contains("deployed 1 change(s)", Trek.Ok([.. at, "deploy"]));

        // A project folder goes through dotnet ef, which is not installed here.
        Assert.Contains("It needs the dotnet-ef tool", Trek.Expect(1, "-C", Path.Combine(src, "dry"), "import", "ef", Path.Combine(src, "App")));
    }

    [Fact]
    public void Grate()
    {
        using PgDb db = new(), old = new();
        // Two scripts use the .ENV.PROD and .ENV.TEST naming, and the users default uses a
        // {{DefaultName}} token.
        var src = Files(new()
        {
            ["ddl/0001_users.sql"] = "create table users (id int primary key, name text default '{{DefaultName}}');\n",
            ["ddl/0002_orders.sql"] = "create table orders (id int);\n",
            ["views/names.sql"] = "create or replace view names as select name from users;\n",
            ["permissions/grants.ENV.PROD.sql"] = "create table prod_only (id int);\n",
            ["permissions/grants.ENV.TEST.sql"] = "create table test_only (id int);\n",
        });
        // --folder up=ddl names the folder for one-time scripts, --environment limits environment
        // scripts to PROD, and --var fills DefaultName.
        string[] import = ["import", "grate", src, "--folder", "up=ddl", "--environment", "PROD", "--var", "DefaultName=anon", "--provider", "postgresql"];
        // The PROD permission script is placed under an environment folder, in a folder numbered
        // 12.
        Assert.Contains("environments/PROD/12-permissions/grants.ENV.PROD.sql", Trek.Ok(["-C", Path.Combine(src, "dry"), .. import, "--dry-run"]));
        var dir = Trek.NewDir();
        Trek.Ok(["-C", dir, .. import]);
        // Deploying with -e PROD creates prod_only but not test_only.
        Trek.Ok("-C", dir, "-e", "PROD", "--connection-string", PgCs(db.Name), "deploy");
        Assert.Equal(["names", "orders", "prod_only", "users"], Pg(db.Name, "select table_name from information_schema.tables where table_schema = 'public' order by 1"));
        Assert.Equal(["'anon'::text"], Pg(db.Name, "select column_default from information_schema.columns where table_name = 'users' and column_name = 'name'"));

        // grate's and RoundhousE's run-script table (PostgreSQL); text_hash is the base64 MD5 of the script as run.
        const string table = """(id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY, version_id bigint, script_name varchar(255), text_of_script text, text_hash varchar(512), one_time_script boolean, entry_date timestamp, modified_date timestamp, entered_by varchar(50))""";
        // The grate schema records the users script with a matching hash and the view as a
        // repeatable. The RoundhousE schema records users with a hash that cannot match.
        Pg(old.Name, $"""
            CREATE SCHEMA grate; CREATE TABLE grate."ScriptsRun" {table};
            CREATE SCHEMA "RoundhousE"; CREATE TABLE "RoundhousE"."ScriptsRun" {table};
            INSERT INTO grate."ScriptsRun" (script_name, text_hash, one_time_script) VALUES
                ('0001_users.sql', '{Md5("create table users (id int primary key, name text default 'anon');\n")}', true),
                ('names.sql', '{Md5("create or replace view names as select name from users;\n")}', false);
            INSERT INTO "RoundhousE"."ScriptsRun" (script_name, text_hash, one_time_script) VALUES ('0001_users.sql', 'other', true);
            """);
        // The source tool name goes last, so each call appends grate or roundhouse after --from.
        string[] at = ["-C", dir, "-e", "PROD", "--connection-string", PgCs(old.Name), "baseline", "--yes", "--from"];
        // The RoundhousE row's hash does not match, so baseline fails with exit code 1 and shows
        // the recorded text_hash.
        Assert.Contains("grate recorded a different script (text_hash other)", Trek.Expect(1, [.. at, "roundhouse"]));
        var adopted = Trek.Ok([.. at, "grate"]);
        Assert.Contains("baselined 1 change(s)", adopted);
        // The view's row is not a one-time script and its hash matches, so it is recorded as a
        // repeatable under 07-views.
        Assert.Contains("recorded 1 repeatable(s) the database already has as written: 07-views/names.sql", adopted);
    }

    [Fact]
    public void Sqitch()
    {
        using PgDb db = new(), old = new();
        // Every plan line reuses the same planner and timestamp text.
        const string who = "2024-01-01T10:00:00Z Alice Smith <alice@example.com>";
        var src = Files(new()
        {
            ["sqitch.conf"] = "[core]\n\tengine = pg\n[engine \"pg\"]\n\ttarget = db:pg:flipr\n",
            ["sqitch.plan"] = $"""
                %syntax-version=1.0.0
                %project=flipr

                appschema {who} # Add schema for flipr objects.
                users [appschema] {who} # Creates table to track our users.
                @v1.0 {who} # Tag v1.0.
                @v1.1 {who} # Tag v1.1.
                users [users@v1.0] {who} # Adds email to users.
                """,
            ["deploy/appschema.sql"] = "BEGIN;\nCREATE SCHEMA flipr;\nCOMMIT;\n",
            ["revert/appschema.sql"] = "BEGIN;\nDROP SCHEMA flipr;\nCOMMIT;\n",
            ["deploy/users@v1.1.sql"] = "CREATE TABLE flipr.users (nickname TEXT PRIMARY KEY);\n",
            ["revert/users@v1.1.sql"] = "DROP TABLE flipr.users;\n",
            ["deploy/users.sql"] = "ALTER TABLE flipr.users ADD email TEXT;\n",
            ["revert/users.sql"] = "ALTER TABLE flipr.users DROP COLUMN email;\n",
            ["verify/users.sql"] = "SELECT email FROM flipr.users WHERE false;\n",
        });
        // The reworked second users change is imported as users-v2, and it has a revert script.
        Assert.Contains("changes/users-v2 (revert)", Trek.Ok("-C", Path.Combine(src, "dry"), "import", "sqitch", src, "--dry-run"));
        var dir = Trek.NewDir();
        Trek.Ok("-C", dir, "import", "sqitch", src);
        var plan = File.ReadAllText(Path.Combine(dir, "trek.plan"));
        // appschema manages its own transaction, so it is imported as !notx.
        Assert.Contains("appschema !notx", plan);
        // The two tags keep their place after the first users change, and users-v2 depends on
        // users.
        Assert.Contains("\n@v1.0\n@v1.1\nusers-v2 [users]", plan);
        Trek.Ok("-C", dir, "--connection-string", PgCs(db.Name), "deploy");
        Assert.Equal(["nickname", "email"], Pg(db.Name, "select column_name from information_schema.columns where table_schema = 'flipr' order by ordinal_position"));

        // Sqitch's change registry on PostgreSQL; the reworked change's script_hash differs.
        string Sha1(string file) => Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(Path.Combine(src, "deploy", file))));
        // Row c3 stands for the reworked users change, with forty zeros as a hash that matches no
        // script.
        Pg(old.Name, $"""
            CREATE SCHEMA sqitch;
            CREATE TABLE sqitch.changes (change_id TEXT PRIMARY KEY, script_hash TEXT NULL, change TEXT NOT NULL, project TEXT NOT NULL, note TEXT NOT NULL DEFAULT '',
                committed_at TIMESTAMPTZ NOT NULL DEFAULT clock_timestamp(), committer_name TEXT NOT NULL, committer_email TEXT NOT NULL,
                planned_at TIMESTAMPTZ NOT NULL, planner_name TEXT NOT NULL, planner_email TEXT NOT NULL, UNIQUE(project, script_hash));
            INSERT INTO sqitch.changes (change_id, script_hash, change, project, committer_name, committer_email, planned_at, planner_name, planner_email) VALUES
                ('c1', '{Sha1("appschema.sql")}', 'appschema', 'flipr', 'A', 'a@x', now(), 'A', 'a@x'),
                ('c2', '{Sha1("users@v1.1.sql")}', 'users', 'flipr', 'A', 'a@x', now(), 'A', 'a@x'),
                ('c3', '{new string('0', 40)}', 'users', 'flipr', 'A', 'a@x', now(), 'A', 'a@x');
            """);
        string[] at = ["-C", dir, "--connection-string", PgCs(old.Name), "baseline", "--from", "sqitch", "--yes"];
        // baseline fails with exit code 1, naming users-v2 and the hash Sqitch recorded.
        Assert.Contains($"'users-v2': Sqitch recorded script hash {new string('0', 40)}", Trek.Expect(1, at));
        // --skip-checksums lets all three recorded changes be baselined.
        Assert.Contains("baselined 3 change(s)", Trek.Ok([.. at, "--skip-checksums"]));
    }

    [Fact]
    public void SqlProj()
    {
        // The project lists tables, an index, a view, a procedure and a role as Build items, plus
        // a post-deploy script and a Region SQLCMD variable whose DefaultValue is EU. Orders
        // references Customers, and the view and procedure depend on other objects.
        var src = Files(new()
        {
            ["Shop.sqlproj"] = """
                <Project DefaultTargets="Build" xmlns="http://schemas.microsoft.com/developer/msbuild/2003" ToolsVersion="4.0">
                  <PropertyGroup><Name>Shop</Name><DSP>Microsoft.Data.Tools.Schema.Sql.Sql160DatabaseSchemaProvider</DSP></PropertyGroup>
                  <ItemGroup>
                    <Build Include="Indexes\IX_Customers_Region.sql" /><Build Include="Tables\Customers.sql" /><Build Include="Tables\Orders.sql" />
                    <Build Include="Views\vOrders.sql" /><Build Include="Procs\GetOrders.sql" /><Build Include="Security\Readers.sql" />
                  </ItemGroup>
                  <ItemGroup><PostDeploy Include="Scripts\Script.PostDeployment.sql" /></ItemGroup>
                  <ItemGroup><SqlCmdVariable Include="Region"><DefaultValue>EU</DefaultValue><Value>$(SqlCmdVar__1)</Value></SqlCmdVariable></ItemGroup>
                </Project>
                """,
            ["Tables/Orders.sql"] = "CREATE TABLE [dbo].[Orders] ([Id] INT NOT NULL PRIMARY KEY, [CustomerId] INT NOT NULL CONSTRAINT [FK_Orders_Customers] REFERENCES [dbo].[Customers]([Id]))\n",
            ["Tables/Customers.sql"] = "CREATE TABLE [dbo].[Customers] ([Id] INT NOT NULL PRIMARY KEY, [Region] NVARCHAR(10) NOT NULL)\n",
            ["Indexes/IX_Customers_Region.sql"] = "CREATE INDEX [IX_Customers_Region] ON [dbo].[Customers] ([Region])\n",
            ["Views/vOrders.sql"] = "CREATE VIEW [dbo].[vOrders] AS SELECT o.Id, c.Region FROM [dbo].[Orders] o JOIN [dbo].[Customers] c ON c.Id = o.CustomerId\n",
            ["Procs/GetOrders.sql"] = "CREATE PROCEDURE [dbo].[GetOrders] AS\nBEGIN\n    SELECT * FROM [dbo].[vOrders];\nEND\n",
            // A role named with a SQLCMD variable keeps its sp_addrolemember in its own change.
            ["Security/Readers.sql"] = "CREATE ROLE [$(Region)Readers]\nGO\nEXEC sp_addrolemember N'$(Region)Readers', N'dbo'\n",
            ["Scripts/Script.PostDeployment.sql"] = "IF NOT EXISTS (SELECT 1 FROM [dbo].[Customers])\n    INSERT INTO [dbo].[Customers] ([Id], [Region]) VALUES (1, N'$(Region)');\n",
        });
        // The post-deploy script becomes a repeatable under post-deploy.
        Assert.Contains("repeatable/post-deploy/Script.PostDeployment.sql", Trek.Ok("-C", Path.Combine(src, "dry"), "import", "sqlproj", Path.Combine(src, "Shop.sqlproj"), "--dry-run"));
        var dir = Trek.NewDir();
        // The output must not contain "also created".
        Assert.DoesNotContain("also created", Trek.Ok("-C", dir, "import", "sqlproj", src));
        // No SQL Server runs here: the tables and the index come in dependency order, the view and procedure as repeatables, and the plan checks.
        Assert.Contains("create-dbo-orders [create-dbo-customers]", File.ReadAllText(Path.Combine(dir, "trek.plan")));
        Assert.Contains("create-index-dbo-customers [create-dbo-customers]", File.ReadAllText(Path.Combine(dir, "trek.plan")));
        // The procedure selects from the view, so its repeatable opens with a trek:requires line
        // naming the view's script.
        Assert.StartsWith("-- trek:requires views/dbo.vOrders.sql", File.ReadAllText(Path.Combine(dir, "repeatable/procedures/dbo.GetOrders.sql")));
        Assert.Contains("plan ok: 4 changes, 3 repeatables", Trek.Ok("-C", dir, "plan", "check"));
        // Rendering the post-deploy script replaces $(Region) with the variable's DefaultValue.
        Assert.Contains("VALUES (1, N'EU')", Trek.Ok("-C", dir, "render", "post-deploy/Script.PostDeployment.sql"));
    }

    /// <summary>
    /// Writes each relative path under a fresh directory and returns that directory.
    /// </summary>
    static string Files(Dictionary<string, string> files)
    {
        var dir = Trek.NewDir("import-src");
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            // Line endings become LF and a missing final newline is added, so each file's bytes do
            // not depend on the platform.
            File.WriteAllText(Path.Combine(dir, path), text.ReplaceLineEndings("\n") + (text.EndsWith('\n') ? "" : "\n"));
        }
        return dir;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes after doubling each single quote, then returns the hash as base64.
    /// </summary>
    static string Md5(string text) => Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(text.Replace("'", "''"))));

    /// <summary>
    /// Pooling is off, so disposing a connection closes it instead of keeping a session open on the
    /// test database.
    /// </summary>
    static string PgCs(string db) => new NpgsqlConnectionStringBuilder(PgBase) { Database = db, Pooling = false }.ConnectionString;

    static List<string?> Pg(string db, string sql) => Query(new NpgsqlConnection(PgCs(db)), sql);

    /// <summary>
    /// Pooling is off so that no pooled connection keeps the SQLite file open after the query.
    /// </summary>
    static List<string?> Lite(string file, string sql) => Query(new SqliteConnection($"Data Source={file};Pooling=False"), sql);

    /// <summary>
    /// Opens the connection, runs the SQL, and returns the first column of every row as text, with
    /// NULL as null. The connection is disposed afterwards.
    /// </summary>
    static List<string?> Query(DbConnection connection, string sql)
    {
        using (connection)
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var values = new List<string?>();
            // The do/while steps through every result set, so a batch of several statements
            // returns the rows of all of them.
            do while (reader.Read()) values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
            while (reader.NextResult());
            return values;
        }
    }

    /// <summary>A PostgreSQL database of its own, dropped at the end.</summary>
    sealed class PgDb : IDisposable
    {
        /// <summary>
        /// Each instance gets a unique name from a new GUID.
        /// </summary>
        public string Name { get; } = "trek_import_" + Guid.NewGuid().ToString("N")[..12];

        /// <summary>
        /// The database is created through the base database named in PgBase.
        /// </summary>
        public PgDb() => Pg(new NpgsqlConnectionStringBuilder(PgBase).Database!, $"CREATE DATABASE {Name}");

        /// <summary>
        /// WITH (FORCE) ends any sessions still on the database so the drop succeeds, and IF EXISTS
        /// allows a drop after a failed create.
        /// </summary>
        public void Dispose() => Pg(new NpgsqlConnectionStringBuilder(PgBase).Database!, $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
    }
}
