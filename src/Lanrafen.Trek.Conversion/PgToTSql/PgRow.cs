/*
 * Immutable expression node carrying an ordered read-only list of field expressions, compared by
 * value.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgRow(IReadOnlyList<PgExpr> Fields) : PgExpr;
