namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>
/// PL/pgSQL variable declaration in a DECLARE section.
/// </summary>
internal sealed record PgDeclaration(
    string Name,
    string Type,                              // TEXT, INTEGER, BOOLEAN, etc.
    PgExpr? Default,                          // DEFAULT value or := expr
    bool Constant = false,                    // CONSTANT keyword
    bool NotNull = false                      // NOT NULL
)
{
    /// <summary>
    /// Special variable type: "FOUND" or "ROW_COUNT" (for GET DIAGNOSTICS).
    /// </summary>
    public string? Special { get; init; }
}

/// <summary>
/// PL/pgSQL EXCEPTION handler.
/// </summary>
internal sealed record PgHandler(
    IReadOnlyList<string> Conditions,         // WHEN condition_name [OR ...]
    IReadOnlyList<PgStatement> Body           // Handler body statements
);
