/*
 * Checks the MySQL provider's text rules without a server: how the splitter cuts a script at the
 * current delimiter while ignoring it inside quotes and comments, which lines the linter flags,
 * and how the definition parser finds a trigger body behind a DEFINER clause.
 */
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;
using Lanrafen.Trek.Providers.MySql;
using Lanrafen.Trek.Providers.MySql.Metadata;

namespace Lanrafen.Trek.Tests;

public class MySqlRulesTests
{
    [Fact]
    public void SplitterFollowsDelimiterAndHidesItInQuotesAndComments()
    {
        // Semicolons inside quotes, backticks and all three comment styles must not end a
        // statement, and a lowercase delimiter command still counts.
        var batches = new MySqlStatementSplitter().Split("""
            INSERT INTO t VALUES ('a;b', "c\";", `d;`); -- note; here
            /* only; a comment */
            delimiter $$
            CREATE PROCEDURE p() BEGIN SELECT 1; # x;
              SELECT 2; END $$
            DELIMITER ;
            # trailing; comment
            SELECT 3
            """);
        // StartLine is one-based: the comment and DELIMITER lines start no batch, so the batches
        // begin at the INSERT, the CREATE PROCEDURE and the trailing comment.
        Assert.Equal([1, 4, 7], batches.Select(b => b.StartLine));
        // The terminator and the trailing -- comment are dropped, and the backslash-escaped quote
        // keeps the double-quoted string open past its semicolon.
        Assert.Equal("INSERT INTO t VALUES ('a;b', \"c\\\";\", `d;`)", batches[0].Text);
        Assert.StartsWith("CREATE PROCEDURE", batches[1].Text);
        Assert.EndsWith("SELECT 2; END", batches[1].Text);
        // The last statement has no terminator yet still forms a batch, with the comment before it
        // kept.
        Assert.Equal("# trailing; comment\nSELECT 3", batches[2].Text);
    }

    [Fact]
    public void LinterFlagsUseClientCommandsAndUndelimitedPrograms()
    {
        var found = new MySqlLinter().Lint("""
            -- header
            USE other;
            CREATE TRIGGER t BEFORE INSERT ON x FOR EACH ROW BEGIN SET NEW.a = 1; END;
            source more.sql;
            DELIMITER //
            CREATE PROCEDURE p() BEGIN SELECT 1; END //
            DELIMITER ;
            CREATE FUNCTION f() RETURNS INT RETURN 1;
            """, new LintContext("c", "deploy", ChangeFlags.None));
        Assert.Equal([("TREK009", 2), ("TREK005", 3), ("TREK005", 4)], found.Select(d => (d.Code, d.Line)));
    }

    [Fact]
    public void DefinitionParserSkipsTheDefinerAsTheServerWritesIt()
    {
        var parser = new MySqlDefinitionParser();
        // The body after FOR EACH ROW is found whether DEFINER is written with or without spaces
        // around the equals sign.
        Assert.Equal("SET NEW.a = 1", parser.ParseTriggerDefinition("CREATE DEFINER=`root`@`localhost` TRIGGER t BEFORE INSERT ON x FOR EACH ROW SET NEW.a = 1").BodyDefinition);
        Assert.Equal("SET NEW.a = 1", parser.ParseTriggerDefinition("CREATE DEFINER = `root`@`%` TRIGGER t BEFORE INSERT ON x FOR EACH ROW SET NEW.a = 1").BodyDefinition);
    }
}
