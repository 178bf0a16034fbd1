/*
 * Runs small SQLite scripts through the statement splitter and the linter and checks where
 * statements start, what each batch holds, and which codes the linter reports under different
 * options and change flags.
 */
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.Sqlite;

namespace Lanrafen.Trek.Tests;

public class SqliteRulesTests
{
    [Fact]
    public void SplitterKeepsTriggerBodiesStringsAndCommentsInOneStatement()
    {
        var batches = new SqliteStatementSplitter().Split("""
            -- lead; comment
            create table t(a text); /* x; y */
            insert into t values('a;b');
            create temp trigger tr after insert on t begin
              update t set a = case when new.a = 'x' then 'y' end;
              select 'end;';
            end;
            ;
            select 1
            """);
        Assert.Equal([2, 3, 4, 9], batches.Select(b => b.StartLine));
        Assert.Equal("insert into t values('a;b');", batches[1].Text);
        Assert.StartsWith("create temp trigger", batches[2].Text);
        // Semicolons in the trigger body and in the 'end;' string stay inside one statement that
        // ends at the final end;; line endings are normalized before comparing.
        Assert.EndsWith("select 'end;';\nend;", batches[2].Text.ReplaceLineEndings("\n"));
        Assert.Equal("select 1", batches[3].Text);
    }

    [Fact]
    public void LinterFlagsTransactionBreakersShellCommandsAndDropColumnByVersion()
    {
        const string script = "vacuum;\nbegin;\nsavepoint s;\nrollback to s;\n.read x.sql\nalter table t drop column c;\ncommit;";
        string[] Codes(SqliteOptions options, ChangeFlags flags) =>
            new SqliteLinter(options).Lint(script, new LintContext("c", "deploy", flags)).Select(d => $"{d.Line}:{d.Code}").ToArray();
        // With default options savepoint and rollback to pass, while begin and commit both give
        // TREK003 and drop column gives TREK006.
        Assert.Equal(["1:TREK001", "2:TREK003", "5:TREK005", "6:TREK006", "7:TREK003"], Codes(SqliteOptions.Default, ChangeFlags.None));
        // With minimum version 3.35 and NoTransaction together, only the .read shell command is
        // still reported.
        Assert.Equal(["5:TREK005"], Codes(new SqliteOptions { MinVersion = new Version(3, 35) }, ChangeFlags.NoTransaction));
    }
}
