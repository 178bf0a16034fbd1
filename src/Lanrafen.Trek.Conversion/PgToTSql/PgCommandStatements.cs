namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// PostgreSQL RETURN NEXT statement (used in set-returning functions).
/// </summary>
internal sealed record PgReturnNext(PgExpr Value) : PgStatement;

/// <summary>
/// PostgreSQL RAISE NOTICE/EXCEPTION/WARNING/INFO/DEBUG statement.
/// </summary>
internal sealed record PgRaise(
    string Level,                             // NOTICE, EXCEPTION, WARNING, INFO, DEBUG, LOG
    PgExpr? Format,                           // format string (with %s, %I placeholders)
    IReadOnlyList<PgExpr> Args,               // format arguments
    IReadOnlyDictionary<string, PgExpr> Using  // USING MESSAGE = expr, etc.
) : PgStatement;

/// <summary>
/// PostgreSQL PERFORM statement — execute and discard result.
/// </summary>
internal sealed record PgPerform(PgQuery Query) : PgStatement;

/// <summary>
/// PostgreSQL EXECUTE statement (dynamic SQL).
/// </summary>
internal sealed record PgExecute(
    PgExpr Sql,
    IReadOnlyList<PgExpr> Into,
    IReadOnlyList<PgExpr> Using
) : PgStatement;

/// <summary>
/// PostgreSQL GET DIAGNOSTICS statement.
/// </summary>
internal sealed record PgGetDiagnostics(
    IReadOnlyList<(PgExpr Target, string Item)> Items  // var := ROW_COUNT, etc.
) : PgStatement;

/// <summary>
/// PostgreSQL CALL statement (procedures).
/// </summary>
internal sealed record PgCallStatement(PgCall Call) : PgStatement;

/// <summary>
/// PostgreSQL NULL statement (no-op).
/// </summary>
internal sealed record PgNull() : PgStatement;
