/*
 * Expression node holding a left operand, operator and quantifier strings, and both an Array
 * expression and a Query.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgQuantified(PgExpr Left, string Op, string Quantifier, PgExpr Array, PgQuery Query) : PgExpr;
