/*
 * Lints a T-SQL change script without running it. Variable placeholders are swapped for a plain
 * identifier, the text is parsed with ScriptDom, and on a clean parse a visitor walks the tree,
 * adding diagnostics to one shared list. Statements that cannot run inside a transaction are
 * errors only when the change is transactional, and USE is always an error. Temporal-table
 * tracking gathers state during the walk and reports it only when Finish runs after Accept.
 */
using System.Text.RegularExpressions;
using Lanrafen.Trek.Core.Plan;
using Lanrafen.Trek.Core.Providers;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Lanrafen.Trek.Providers.SqlServer;

/// <summary>
/// Advises on T-SQL operations that do not belong inside a deployment.
/// Parse-only: never executes, and tokens containing $(...), {...} or ${...} are
/// neutralised first so SQLCMD/PowerShell substitutions cannot break the parse.
/// </summary>
public sealed partial class TSqlLinter : IScriptLinter
{
    public IReadOnlyList<LintDiagnostic> Lint(string script, LintContext context)
    {
        var diagnostics = new List<LintDiagnostic>();
        // Placeholders contain no line breaks, so diagnostic line numbers still match the original
        // script. For example, "FROM $(Schema).T" is parsed as "FROM trek_var.T".
        var neutralized = VariableRegex().Replace(script, "trek_var");
        var parser = new TSql170Parser(initialQuotedIdentifiers: true);

        TSqlFragment fragment;
        IList<ParseError> parseErrors;
        using (var reader = new StringReader(neutralized))
            fragment = parser.Parse(reader, out parseErrors);

        // When the parse fails, no rule runs. At most the first three parse errors are reported,
        // as warnings under TREK000.
        if (parseErrors.Count > 0)
        {
            foreach (var error in parseErrors.Take(3))
                diagnostics.Add(new LintDiagnostic(LintSeverity.Warning, "T-SQL parse error, lint skipped: " + error.Message, error.Line, "TREK000"));
            return diagnostics;
        }

        var visitor = new Visitor(context, diagnostics);
        fragment.Accept(visitor);
        // Must follow Accept, because the temporal check needs the whole script seen before it can
        // tell that versioning was never turned back on.
        visitor.Finish();
        return diagnostics;
    }

    private sealed class Visitor(LintContext context, List<LintDiagnostic> diagnostics) : TSqlFragmentVisitor
    {
        // Tables this change has turned SYSTEM_VERSIONING off for.
        private readonly Dictionary<string, int> versioningTurnedOff = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True unless the change carries the NoTransaction flag. It gates both TREK001 and
        /// TREK003.
        /// </summary>
        private bool Transactional => !context.Flags.HasFlag(ChangeFlags.NoTransaction);

        public override void Visit(AlterTableSetStatement node)
        {
            foreach (var versioning in node.Options.OfType<SystemVersioningTableOption>())
            {
                var table = Name(node.SchemaObjectName);
                if (versioning.OptionState == OptionState.Off)
                    versioningTurnedOff.TryAdd(table, node.StartLine);
                else
                    versioningTurnedOff.Remove(table);
            }
        }

        public override void Visit(DropTableStatement node)
        {
            // Dropping the table is its own problem; do not double-report it below.
            foreach (var table in node.Objects)
                versioningTurnedOff.Remove(Name(table));
        }

        /// <summary>
        /// Each table still in the map after the walk gets one TREK004 warning, pointing at the
        /// line where versioning was first turned off.
        /// </summary>
        public void Finish()
        {
            foreach (var (table, line) in versioningTurnedOff)
            {
                diagnostics.Add(new LintDiagnostic(
                    LintSeverity.Warning,
                    $"SYSTEM_VERSIONING is turned OFF for {table} and not turned back ON in this script, " +
                    $"so the table stops recording history. Add ALTER TABLE {table} SET (SYSTEM_VERSIONING = ON (HISTORY_TABLE = ...)).",
                    line, "TREK004"));
            }
        }

        /// <summary>
        /// A missing schema defaults to dbo, so with the case-insensitive map "Orders" and
        /// "dbo.ORDERS" count as the same table.
        /// </summary>
        private static string Name(SchemaObjectName name) =>
            (name.SchemaIdentifier?.Value ?? "dbo") + "." + name.BaseIdentifier.Value;

        public override void Visit(AlterDatabaseStatement node) => NotInTransaction(node, "ALTER DATABASE");
        public override void Visit(CreateDatabaseStatement node) => NotInTransaction(node, "CREATE DATABASE");
        public override void Visit(DropDatabaseStatement node) => NotInTransaction(node, "DROP DATABASE");
        public override void Visit(BackupStatement node) => NotInTransaction(node, "BACKUP");
        public override void Visit(RestoreStatement node) => NotInTransaction(node, "RESTORE");
        public override void Visit(CreateFullTextCatalogStatement node) => NotInTransaction(node, "CREATE FULLTEXT CATALOG");
        public override void Visit(AlterFullTextCatalogStatement node) => NotInTransaction(node, "ALTER FULLTEXT CATALOG");
        public override void Visit(DropFullTextCatalogStatement node) => NotInTransaction(node, "DROP FULLTEXT CATALOG");
        public override void Visit(CreateFullTextIndexStatement node) => NotInTransaction(node, "CREATE FULLTEXT INDEX");
        public override void Visit(AlterFullTextIndexStatement node) => NotInTransaction(node, "ALTER FULLTEXT INDEX");
        public override void Visit(DropFullTextIndexStatement node) => NotInTransaction(node, "DROP FULLTEXT INDEX");
        public override void Visit(ReconfigureStatement node) => NotInTransaction(node, "RECONFIGURE");

        /// <summary>
        /// Reported whatever the transaction flag, since the database context matters even outside
        /// a transaction.
        /// </summary>
        public override void Visit(UseStatement node) =>
            diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                "USE changes the database context; trek deploys to the profile's database. Remove it.",
                node.StartLine, "TREK002"));

        public override void Visit(BeginTransactionStatement node)
        {
            if (!Transactional) return;
            diagnostics.Add(new LintDiagnostic(LintSeverity.Warning,
                "Explicit BEGIN TRANSACTION inside a change that trek already wraps in a transaction. " +
                "A ROLLBACK here would abort trek's transaction; mark the change !notx if you manage transactions yourself.",
                node.StartLine, "TREK003"));
        }

        public override void Visit(CreateIndexStatement node)
        {
            // Only ONLINE = ON together with RESUMABLE = ON triggers the check; either option
            // alone passes without a diagnostic.
            var online = node.IndexOptions.OfType<OnlineIndexOption>().Any(o => o.OptionState == OptionState.On);
            var resumable = node.IndexOptions.OfType<IndexStateOption>()
                .Any(o => o.OptionKind == IndexOptionKind.Resumable && o.OptionState == OptionState.On);
            if (online && resumable)
                NotInTransaction(node, "CREATE INDEX ... WITH (RESUMABLE = ON)");
        }

        private void NotInTransaction(TSqlFragment node, string statement)
        {
            // In a change flagged NoTransaction, these statements are allowed and nothing is
            // reported.
            if (Transactional)
                diagnostics.Add(new LintDiagnostic(LintSeverity.Error,
                    $"{statement} cannot run inside a transaction. Mark '{context.ChangeName}' with !notx in trek.plan and make the script safe to re-run.",
                    node.StartLine, "TREK001"));
        }
    }

    // SQLCMD :setvar / $(name), {variable} / {{variable}} and dbatools' ${name}.
    [GeneratedRegex(@"\$\([A-Za-z_][A-Za-z0-9_.]*\)|\{\{?[A-Za-z_][A-Za-z0-9_.]*\}\}?")]
    private static partial Regex VariableRegex();
}
