/*
 * Immutable expression node holding a type name and a value, both kept as plain strings.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
namespace Lanrafen.Trek.Conversion.PgToTSql;

internal sealed record PgTypedLiteral(string Type, string Value) : PgExpr;
