/*
 * Immutable records hold parsed PostgreSQL data-modification statements and PL/pgSQL assignments
 * as PgStatement subtypes, with CTE lists, target table, optional alias and nullable RETURNING and
 * INTO lists where present.
 */
using System.Collections.Generic;

namespace Lanrafen.Trek.Conversion.PgToTSql;

// ---- DML statements ----

internal sealed record PgSelectStatement(PgQuery Query) : PgStatement;

internal sealed record PgInsert(
	IReadOnlyList<PgCte> With,
	PgName Table,
	string? Alias,
	IReadOnlyList<string>? Columns,
	PgQuery? Rows,
	bool DefaultValues,
	IReadOnlyList<PgTarget>? Returning,
	IReadOnlyList<PgExpr>? Into) : PgStatement
{
	/// <summary>
	/// OnConflict is a plain string that can be set only through an object initializer, not the
	/// positional constructor.
	/// </summary>
	public string? OnConflict { get; init; }
}

/// <summary>
/// Sets pairs each target column name with its value expression.
/// </summary>
internal sealed record PgUpdate(
	IReadOnlyList<PgCte> With,
	PgName Table,
	string? Alias,
	IReadOnlyList<(string Column, PgExpr Value)> Sets,
	IReadOnlyList<PgFrom> From,
	PgExpr? Where,
	IReadOnlyList<PgTarget>? Returning,
	IReadOnlyList<PgExpr>? Into) : PgStatement;

/// <summary>
/// Using holds the FROM-style sources of the DELETE.
/// </summary>
internal sealed record PgDelete(
	IReadOnlyList<PgCte> With,
	PgName Table,
	string? Alias,
	IReadOnlyList<PgFrom> Using,
	PgExpr? Where,
	IReadOnlyList<PgTarget>? Returning,
	IReadOnlyList<PgExpr>? Into) : PgStatement;

// ---- PL/pgSQL assignments ----

internal sealed record PgAssign(PgExpr Target, PgExpr Value) : PgStatement;
