/*
 * Immutable expression node wrapping an operand expression together with a collation name kept as
 * a string.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgCollate(PgExpr Operand, string Collation) : PgExpr;
