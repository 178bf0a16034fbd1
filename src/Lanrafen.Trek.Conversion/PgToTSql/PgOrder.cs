/*
 * Ordering item rather than a PgExpr: an expression, a descending flag, and an optional Nulls
 * string that may be null.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgOrder(PgExpr Expr, bool Descending, string? Nulls);
