/*
 * Runs hand-written PostgreSQL scripts through the statement splitter and the linter and checks
 * the batches and diagnostics that come back: how quoting, COPY data and psql meta-commands shape
 * batches, and which statements are flagged under which change flags.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.PostgreSql;

namespace Lanrafen.Trek.Tests;

public class PostgresRulesTests
{
    [Fact]
    public void SplitterKeepsQuotedSemicolonsTakesCopyDataAndRunsPsqlCommands()
    {
        var batches = new PostgreSqlStatementSplitter().Split("""
            /* outer /* nested; */ still; */ SELECT 'a;''b', E'c\'; d', "e;f", $q$ $$; $q$ FROM t; -- ; here
            CREATE FUNCTION f() RETURNS int LANGUAGE sql AS $$ SELECT 1; $$;
            COPY t (v) FROM STDIN;
            x;y
            \.
            \set name 'o''k'
            \if :{?name}
            INSERT INTO :"name" VALUES (:'name', 1::int);
            \else
            SELECT 'skipped';
            \endif
            \echo done
            SELECT n FROM g \gexec
            """);
        // Six batches: the quoted SELECT, the function, the COPY, the substituted INSERT, the echo
        // and the gexec query, so the \set, \if and skipped \else lines add none.
        Assert.Equal(6, batches.Count);
        Assert.EndsWith("""$q$ $$; $q$ FROM t;""", batches[0].Text);
        // The trailing -- comment of the first statement travels with the second batch, whose
        // StartLine is still 2, the CREATE FUNCTION line.
        Assert.Equal((2, "-- ; here\nCREATE FUNCTION f() RETURNS int LANGUAGE sql AS $$ SELECT 1; $$;"), (batches[1].StartLine, batches[1].Text));
        Assert.Equal((3, "x;y\n"), (batches[2].StartLine, batches[2].CopyData));
        // :"name" becomes the identifier "o'k", :'name' the literal 'o''k', and the ::int cast is
        // untouched; \if :{?name} holds because name was set.
        Assert.Equal("""INSERT INTO "o'k" VALUES ('o''k', 1::int);""", batches[3].Text);
        Assert.Equal(8, batches[3].StartLine);
        Assert.Contains("done", batches[4].Text);
        Assert.True(batches[5].ExecuteResults);
        Assert.Throws<MigrationException>(() => new PostgreSqlStatementSplitter().Split("\\connect other\nSELECT 1;"));
        var copy = new PostgreSqlStatementSplitter().Split("COPY t (v) FROM STDIN\n\\g\nz\n\\.\nSELECT 1;");
        Assert.Equal(("z\n", 5), (copy[0].CopyData, copy[1].StartLine));
    }

    [Fact]
    public void LinterFlagsTransactionBlockStatementsOnlyInTransactionalChanges()
    {
        var script = """
            -- a comment first
            CREATE INDEX CONCURRENTLY i ON t(x);
            BEGIN;
            DO $$ BEGIN PERFORM 1; END $$;
            ROLLBACK TO SAVEPOINT s;
            ALTER TYPE mood ADD VALUE 'x';
            \connect other
            """;
        var linter = new PostgreSqlLinter();
        var codes = linter.Lint(script, new LintContext("c", "deploy", ChangeFlags.None)).Select(d => (d.Code, d.Line));
        // Line numbers count the leading comment; BEGIN inside the DO body's dollar quotes and
        // ROLLBACK TO SAVEPOINT are not flagged.
        Assert.Equal([("TREK001", 2), ("TREK003", 3), ("TREK007", 6), ("TREK005", 7)], codes);
        // Under NoTransaction only the \connect meta-command is still reported.
        Assert.Equal(["TREK005"], linter.Lint(script, new LintContext("c", "deploy", ChangeFlags.NoTransaction)).Select(d => d.Code));
    }
}
