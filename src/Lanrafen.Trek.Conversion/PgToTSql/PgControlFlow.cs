/*
 * Immutable syntax-tree records for PL/pgSQL control-flow statements, each deriving from
 * PgStatement, with read-only statement lists as bodies and an optional label on each loop.
 */
using System.Collections.Generic;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// AST nodes for the control-flow statements of the PL/pgSQL converter.
/// </summary>
internal sealed record PgIf : PgStatement
{
    /// <summary>
    /// Each branch pairs a condition with its body, kept in list order; Else is a separate list
    /// rather than a final branch.
    /// </summary>
    public PgIf(IReadOnlyList<(PgExpr Condition, IReadOnlyList<PgStatement> Body)> Branches,
        IReadOnlyList<PgStatement> Else) { this.Branches = Branches; this.Else = Else; }
    public IReadOnlyList<(PgExpr Condition, IReadOnlyList<PgStatement> Body)> Branches { get; init; }
    public IReadOnlyList<PgStatement> Else { get; init; }

    public void Deconstruct(out IReadOnlyList<(PgExpr Condition, IReadOnlyList<PgStatement> Body)> Branches,
        out IReadOnlyList<PgStatement> Else) { Branches = this.Branches; Else = this.Else; }
}

internal sealed record PgLoop(string? Label, IReadOnlyList<PgStatement> Body) : PgStatement;

internal sealed record PgWhile(string? Label, PgExpr Condition, IReadOnlyList<PgStatement> Body) : PgStatement;

internal sealed record PgForRange(string? Label, string Variable, PgExpr From, PgExpr To, PgExpr? Step, bool Reverse,
    IReadOnlyList<PgStatement> Body) : PgStatement;

/// <summary>`FOR row|rec IN SELECT …` (Query) or `FOR row|rec IN EXECUTE expr` (Dynamic).</summary>
internal sealed record PgForQuery(string? Label, string Variable, PgQuery? Query, PgExpr? Dynamic,
    IReadOnlyList<PgStatement> Body) : PgStatement;

/// <summary>
/// One record covers both forms, chosen by the Continue flag; a null Label or When means none was
/// given.
/// </summary>
internal sealed record PgExit(bool Continue, string? Label, PgExpr? When) : PgStatement;

// RETURN <value> / RETURN QUERY <query>
internal sealed record PgReturn(PgExpr Value) : PgStatement;
/// <summary>
/// Kept apart from PgReturn, so a query result and a single value are different node types.
/// </summary>
internal sealed record PgReturnQuery(PgQuery Query) : PgStatement;
