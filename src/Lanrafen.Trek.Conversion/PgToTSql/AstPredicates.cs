/*
 * Immutable PostgreSQL predicate and subquery expression nodes, all deriving from PgExpr so they
 * nest within expressions; each Not flag marks the negated form.
 */
using System.Collections.Generic;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// A null Input means a searched CASE with conditions in Whens, and a null Else means no ELSE
/// branch.
/// </summary>
internal sealed record PgCase(PgExpr? Input, IReadOnlyList<(PgExpr Cond, PgExpr Result)> Whens, PgExpr? Else) : PgExpr;

internal sealed record PgIs(PgExpr Operand, string What, bool Not) : PgExpr;

internal sealed record PgIsDistinct(PgExpr Left, PgExpr Right, bool Not) : PgExpr;

internal sealed record PgBetween(PgExpr Operand, PgExpr Low, PgExpr High, bool Not) : PgExpr;

internal sealed record PgInList(PgExpr Operand, IReadOnlyList<PgExpr> Values, bool Not) : PgExpr;

internal sealed record PgInQuery(PgExpr Operand, PgQuery Query, bool Not) : PgExpr;

/// <summary>
/// Escape is null when no ESCAPE clause was given.
/// </summary>
internal sealed record PgLike(PgExpr Operand, string Op, PgExpr Pattern, PgExpr? Escape, bool Not) : PgExpr;

internal sealed record PgExists(PgQuery Query) : PgExpr;

internal sealed record PgSubquery(PgQuery Query) : PgExpr;
