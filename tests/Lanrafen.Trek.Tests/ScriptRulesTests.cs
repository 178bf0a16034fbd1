/*
 * Checks that the T-SQL batch parser splits only at real GO lines and reads a count after GO.
 */
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.SqlServer;

namespace Lanrafen.Trek.Tests;

public class ScriptRulesTests
{
    static string[] Split(IScriptParser parser, string script) => parser.Split(script).Select(b => $"{b.StartLine}x{b.RepeatCount}:{b.Text}").ToArray();

    [Fact]
    public void TSqlBatchesCutAtGoButNotInsideStringsCommentsOrBrackets()
    {
        // GO inside the string, the block comment and the brackets stays text; "go 3" gives the
        // second batch RepeatCount 3, and the final GO with only a comment adds no batch.
        Assert.Equal(["1x1:CREATE TABLE t (a int);", "3x3:PRINT 'GO\nGO';\n/* GO\n*/\nSELECT [x\nGO]"],
            Split(new TSqlBatchParser(), "CREATE TABLE t (a int);\nGO\nPRINT 'GO\nGO';\n/* GO\n*/\nSELECT [x\nGO]\ngo 3\n  GO  -- empty batch\n"));
    }
}
