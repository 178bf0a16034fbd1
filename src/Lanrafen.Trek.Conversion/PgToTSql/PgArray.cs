/*
 * Immutable expression node, compared by value, carrying an ordered read-only list of element
 * expressions.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgArray(IReadOnlyList<PgExpr> Elements) : PgExpr;
