/*
 * Immutable expression node pairing an operand expression with an index expression, both PgExpr
 * children.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgSubscript(PgExpr Operand, PgExpr Index) : PgExpr;
