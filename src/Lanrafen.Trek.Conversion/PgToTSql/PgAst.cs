namespace Lanrafen.Trek.Conversion.PgToTSql;

using System.Collections.Generic;

/// <summary>
/// A simple PostgreSQL <c>SELECT</c> …
/// </summary>
internal sealed record PgSelectCore(
    bool Distinct,
    IReadOnlyList<PgExpr> DistinctOn,
    IReadOnlyList<PgTarget> Targets,
    IReadOnlyList<PgFrom> From,
    PgExpr? Where,
    IReadOnlyList<PgExpr> GroupBy,
    PgExpr? Having) : PgQueryBody
{
    /// <summary>
    /// An INTO clause target list, if present.
    /// </summary>
    public IReadOnlyList<PgExpr> Into { get; init; } = [];

    /// <summary>
    /// Whether the query is <c>SELECT … INTO STRICT</c>.
    /// </summary>
    public bool IntoStrict { get; init; }
}

/// <summary>
/// A set operation: UNION / INTERSECT / EXCEPT.
/// </summary>
internal sealed record PgSetOp(
    string Op, // UNION, INTERSECT, EXCEPT
    bool All,
    PgQueryBody Left,
    PgQueryBody Right) : PgQueryBody;

/// <summary>
/// A nested query expression in a query-body position.
/// </summary>
internal sealed record PgNestedQuery(PgQuery Query) : PgQueryBody;

/// <summary>
/// The inline VALUES body of a query.
/// </summary>
internal sealed record PgValuesBody(
    IReadOnlyList<IReadOnlyList<PgExpr>> Rows) : PgQueryBody;

/// <summary>
/// A common table expression (<c>name AS (…)</c>) in a WITH clause.
/// </summary>
internal sealed record PgCte(
    string Name,
    IReadOnlyList<string> Columns,
    PgStatement Body);

/// <summary>
/// A PostgreSQL query: optional WITH, query body, then a trailing
/// ORDER BY / LIMIT / OFFSET.
/// </summary>
internal sealed record PgQuery(
    IReadOnlyList<PgCte> With,
    bool Recursive,
    PgQueryBody Body,
    IReadOnlyList<PgOrder> OrderBy,
    PgExpr? Limit,
    PgExpr? Offset) : PgNode
{
    /// <summary>
    /// Whether the query ends in a <c>FOR UPDATE</c> / <c>FOR SHARE</c>
    /// locking clause.
    /// </summary>
    public bool LockingClause { get; init; }
}

/// <summary>
/// A statement in a tree: either a query or a DML/command statement.
/// </summary>
internal abstract record PgStatement : PgNode
{
    /// <summary>
    /// The source text of the statement (empty if synthesised).
    /// </summary>
    public string Source { get; init; } = string.Empty;
}
