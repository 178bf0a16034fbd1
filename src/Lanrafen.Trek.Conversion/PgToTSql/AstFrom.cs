using System.Collections.Generic;
using Lanrafen.Trek.Core;

namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>One item in a SELECT list: <c>expr [AS alias]</c>, or a whole-row / qualified-<c>*</c> target.</summary>
internal sealed record PgTarget(PgExpr Expr, string? Alias);

/// <summary>A FROM-list item: relation, subquery, function call, or any join shape.</summary>
internal abstract record PgFrom : PgNode;

/// <summary>A base relation (or CTE), with an optional alias and optional column renames.</summary>
internal sealed record PgTableRef(PgName Name, string? Alias, IReadOnlyList<string>? ColumnAliases) : PgFrom;

/// <summary>A parenthesised subquery in FROM with its (mandatory) alias.</summary>
internal sealed record PgSubqueryRef(PgQuery Query, string Alias, IReadOnlyList<string>? ColumnAliases, bool Lateral) : PgFrom;

/// <summary>A function call in FROM, with its alias and column renames.</summary>
internal sealed record PgFunctionRef(PgCall Call, string? Alias, IReadOnlyList<string>? ColumnAliases, bool Lateral, bool Ordinality) : PgFrom;

/// <summary>A <c>VALUES (...), (...)</c> list in FROM with its alias and column renames.</summary>
internal sealed record PgValuesRef(IReadOnlyList<IReadOnlyList<PgExpr>> Rows, string? Alias, IReadOnlyList<string>? ColumnAliases) : PgFrom;

/// <summary>A join between two FROM items, with its kind and qualifier.</summary>
internal sealed record PgJoin(PgFrom Left, PgFrom Right, string Kind, PgExpr? On, IReadOnlyList<string>? Using, bool Natural) : PgFrom;

/// <summary>A query body.</summary>
internal abstract record PgQueryBody : PgNode;
