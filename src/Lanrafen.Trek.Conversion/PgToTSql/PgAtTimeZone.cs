/*
 * Immutable expression node pairing an operand expression with a separate zone expression,
 * compared by value.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgAtTimeZone(PgExpr Operand, PgExpr Zone) : PgExpr;
