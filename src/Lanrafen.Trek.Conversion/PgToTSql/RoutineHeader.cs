namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>A normalized view of a PostgreSQL <c>CREATE FUNCTION</c> or <c>CREATE PROCEDURE</c> statement.</summary>
/// <param name="Name">The (possibly schema-qualified) routine name.</param>
/// <param name="Procedure">True for <c>CREATE PROCEDURE</c>, false for functions.</param>
/// <param name="Args">The declared arguments in positional order.</param>
/// <param name="Returns">The <c>RETURNS</c> type keyword, or <c>null</c> when a procedure declares no return type.</param>
/// <param name="ReturnsTable">For <c>RETURNS TABLE(...)</c> functions, the output columns; otherwise <c>null</c>.</param>
/// <param name="SetOf">True for <c>RETURNS SETOF x</c>.</param>
/// <param name="Language">The implementation language.</param>
/// <param name="Body">The routine body.</param>
internal sealed record RoutineHeader(
    PgName Name,
    bool Procedure,
    IReadOnlyList<RoutineArg> Args,
    string? Returns,
    IReadOnlyList<(string Name, string Type)>? ReturnsTable,
    bool SetOf,
    string Language,
    string Body)
{
    /// <summary>True when the routine returns <c>trigger</c>.</summary>
    public bool ReturnsTrigger => Returns == "trigger";
}

/// <summary>One declared routine argument.</summary>
/// <param name="Mode">The explicit argument mode (<c>IN</c>/<c>OUT</c>/<c>INOUT</c>/<c>VARIADIC</c>), or <c>null</c> when omitted.</param>
/// <param name="Name">The argument name, or <c>null</c> for unnamed arguments.</param>
/// <param name="Type">The type exactly as written.</param>
/// <param name="Default">The default expression, or <c>null</c> when the caller must supply the argument.</param>
internal sealed record RoutineArg(string? Mode, string? Name, string Type, PgExpr? Default);
