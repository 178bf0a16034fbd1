using System;
using System.Collections.Generic;

namespace Lanrafen.Trek.Conversion.PgToTSql;

// ---------------------------------------------------------------------------
//  PostgreSQL DML AST.
// ---------------------------------------------------------------------------
//  Grammar-interpreter style: a deliberately thin, tree-shaped description of
//  the DML the translator accepts. Parsing (PgParser) only *builds* these
//  nodes — all normalization and rewriting happens in a later pass — and
//  emission (PgToTSqlTranslator) only *prints* them, falling back to the original
//  text for anything outside this grammar.

/// <summary>Root of a PostgreSQL DML parse tree.</summary>
internal abstract record PgNode;

// ----- expressions ---------------------------------------------------------

internal abstract record PgExpr : PgNode;

/// <summary>A literal PostgreSQL value, carried as its source text plus a kind tag.</summary>
internal sealed record PgLiteral(LiteralKind Kind, string Value) : PgExpr;

/// <summary>A (possibly schema/table-qualified) column or other name.</summary>
internal sealed record PgName(IReadOnlyList<string> Parts) : PgExpr
{
    /// <summary>The final part — the column name itself.</summary>
    public string Last => Parts[^1];
}

/// <summary>An unqualified or table-qualified <c>*</c>; only legal as a function argument.</summary>
internal sealed record PgStar(PgName? Qualifier) : PgExpr;

/// <summary>A bind parameter or a <c>?</c> placeholder, by 1-based index.</summary>
internal sealed record PgParam(int Index) : PgExpr;

/// <summary>An inline <c>OVER ( … )</c> window specification.</summary>
internal sealed record PgWindow(
    IReadOnlyList<PgExpr> PartitionBy,
    IReadOnlyList<PgOrder> OrderBy,
    string? Frame);

/// <summary>A function (or aggregate) call, possibly windowed.</summary>
internal sealed record PgCall(
    PgName Function,
    IReadOnlyList<PgExpr> Args)
    : PgExpr
{
    /// <summary>A <c>DISTINCT</c> modifier on the argument list — only meaningful
    /// inside an aggregate.</summary>
    public bool Distinct { get; init; }

    /// <summary><c>count(*)</c> and its windowed forms.</summary>
    public bool StarArg { get; init; }

    /// <summary>
    /// The aggregate's own ORDER BY inside the argument list, as in string_agg(x, ',' ORDER BY y);
    /// empty rather than null when absent, so emitters can test Count without a null check.
    /// </summary>
    public IReadOnlyList<PgOrder> OrderBy { get; init; } = Array.Empty<PgOrder>();

    /// <summary>
    /// The FILTER (WHERE …) condition on an aggregate; null when the call has none.
    /// </summary>
    public PgExpr? Filter { get; init; }

    /// <summary>
    /// Null means a plain call; non-null means the call is windowed, even when the window has no
    /// partition, order or frame.
    /// </summary>
    public PgWindow? Over { get; init; }

    /// <summary><c>name =&gt; value</c> argument labels, matched up positionally with
    /// <see cref="Args"/>; blank for an unlabelled argument.</summary>
    public IReadOnlyList<string> ArgNames { get; init; } = Array.Empty<string>();
}

/// <summary>A prefix operator, e.g. <c>NOT x</c>, <c>+x</c>, <c>-x</c>.</summary>
internal sealed record PgUnary(string Op, PgExpr Operand) : PgExpr;

/// <summary>A binary operator, e.g. <c>a = b</c>, <c>a AND b</c>, <c>a || b</c>.</summary>
internal sealed record PgBinary(string Op, PgExpr Left, PgExpr Right) : PgExpr;

/// <summary>A <c>value::type</c> shortcut, <c>X::Y</c>.</summary>
/// <param name="Operand">The expression being cast.</param>
/// <param name="Type">The target type, source text as written.</param>
internal sealed record PgCast(PgExpr Operand, string Type) : PgExpr;
