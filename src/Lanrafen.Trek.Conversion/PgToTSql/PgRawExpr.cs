/*
 * Expression node that keeps its content only as a single raw text string, with no child
 * expressions.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgRawExpr(string Text) : PgExpr;
