using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql;
using Lanrafen.Trek.Providers.PostgreSql;
using Lanrafen.Trek.Providers.SqlServer;

namespace Lanrafen.Trek.Tests;

public class ScriptRulesTests
{
    static string[] Split(IScriptParser parser, string script) => parser.Split(script).Select(b => $"{b.StartLine}x{b.RepeatCount}:{b.Text}").ToArray();

    [Fact]
    public void SplittersCutAtSeparatorsButNotInsideStringsCommentsOrBodies()
    {
        Assert.Equal(["1x1:CREATE TABLE t (a int);", "3x3:PRINT 'GO\nGO';\n/* GO\n*/\nSELECT [x\nGO]"],
            Split(new TSqlBatchParser(), "CREATE TABLE t (a int);\nGO\nPRINT 'GO\nGO';\n/* GO\n*/\nSELECT [x\nGO]\ngo 3\n  GO  -- empty batch\n"));
        Assert.Equal(["1x1:CREATE FUNCTION f() RETURNS int AS $$ BEGIN RETURN 1; END; $$ LANGUAGE plpgsql;", "2x1:SELECT $b$ ; $$ $b$;", "2x1:SELECT 'a;b';"],
            Split(new PostgreSqlStatementSplitter(), "CREATE FUNCTION f() RETURNS int AS $$ BEGIN RETURN 1; END; $$ LANGUAGE plpgsql;\nSELECT $b$ ; $$ $b$; SELECT 'a;b';\n"));
        Assert.Equal(["1x1:CREATE TABLE c (id int)", "3x1:CREATE PROCEDURE p()\nBEGIN\n  SELECT 'x//;';\nEND", "8x1:SELECT 2"],
            Split(new MySqlStatementSplitter(), "CREATE TABLE c (id int);\nDELIMITER //\nCREATE PROCEDURE p()\nBEGIN\n  SELECT 'x//;';\nEND //\nDELIMITER ;\nSELECT 2;\n"));
    }
}
