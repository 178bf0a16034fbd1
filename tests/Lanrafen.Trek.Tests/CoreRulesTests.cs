/*
 * Checks three core rules. Plan lines are parsed into changes, tags and errors and formatted back
 * unchanged. The preprocessor substitutes both variable syntaxes and rejects unknown names. Schema
 * entries are diffed by key into changed, removed and added.
 */
using Lanrafen.Trek.Core;
using Lanrafen.Trek.Core.Engine;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Preprocessing;

namespace Lanrafen.Trek.Tests;

public class CoreRulesTests
{
    [Fact]
    public void PlanParsesRequiresFlagsTagsAndReportsBadLines()
    {
        // The fourth and fifth lines are malformed: a name starting with a dash, and a tag
        // followed by extra text.
        var plan = PlanFile.Parse("""
            001-users
            002-orders [001-users] !notx @2026-03-01T14:11Z alice  # orders table
            @v1
            -bad
            @v2 trailing
            """);
        Assert.Equal(["001-users", "002-orders"], plan.Changes.Select(c => c.Name));
        var orders = plan.Changes[1];
        Assert.Equal(["001-users"], orders.Requires);
        Assert.Equal(ChangeFlags.NoTransaction, orders.Flags);
        Assert.Equal("alice", orders.Author);
        Assert.Equal("orders table", orders.Note);
        // The tag line after the change attaches to that change, so only the well-formed tag ends
        // up in its list.
        Assert.Equal(["v1"], orders.Tags);
        Assert.Equal([4, 5], plan.Errors.Select(e => e.LineNumber));
        var line = PlanFile.FormatChange(orders);
        Assert.Equal("002-orders [001-users] !notx @2026-03-01T14:11Z alice  # orders table", line);
        // Parsing the formatted line and formatting it again must give the same text, so the two
        // steps round-trip.
        Assert.Equal(line, PlanFile.FormatChange(PlanFile.Parse(line).Changes[0]));
    }

    [Fact]
    public void PreprocessorExpandsBothSyntaxesAndReportsUnknownVariables()
    {
        var pre = new ScriptPreprocessor([], [new VariableInfo("schema", "app", VariableSource.Config)]);
        var ctx = new ScriptContext("001", "deploy", "h");
        // Both {name} and $(name) expand, while the doubled braces in {{x}} come out as a literal
        // {x}.
        var result = pre.Render("create table {schema}.t(); select '$(schema)', '{{x}}';", ctx);
        Assert.Equal("create table app.t(); select 'app', '{x}';", result.Text);
        Assert.Equal(["schema"], result.Variables);
        var error = Assert.Throws<MigrationException>(() => pre.Render("select {nope};", ctx));
        Assert.Contains("nope", error.Message);
        // The directive line is 23 characters including its newline, so the slice leaves only the
        // statement, which passes through unexpanded.
        Assert.Equal("select {nope};", pre.Render("-- trek:preprocess off\nselect {nope};", ctx).Text[23..]);
    }

    [Fact]
    public void SchemaDiffNamesSidesAddedRemovedChanged()
    {
        var left = new[] { new Lanrafen.Trek.Core.Providers.SchemaEntry("table a", "create table a(x int)"), new Lanrafen.Trek.Core.Providers.SchemaEntry("table b", "create table b(x int)") };
        var right = new[] { new Lanrafen.Trek.Core.Providers.SchemaEntry("table a", "create table a(x bigint)"), new Lanrafen.Trek.Core.Providers.SchemaEntry("table c", "create table c(x int)") };
        // Entries are matched by key: a key on both sides whose text differs is Changed, one only
        // on the left is Removed, and one only on the right is Added.
        var kinds = SchemaDiff.Compare(left, right).ToDictionary(d => d.Key, d => d.Kind);
        Assert.Equal(SchemaDifferenceKind.Changed, kinds["table a"]);
        Assert.Equal(SchemaDifferenceKind.Removed, kinds["table b"]);
        Assert.Equal(SchemaDifferenceKind.Added, kinds["table c"]);
    }
}
