/*
 * Immutable expression node holding a field name string and the source expression it applies to.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgExtract(string Field, PgExpr Source) : PgExpr;
