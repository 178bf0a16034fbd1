namespace Lanrafen.Trek.Conversion.PgToTSql;

/// <summary>A normalized view of a PostgreSQL trigger definition.</summary>
/// <param name="Name">The trigger name.</param>
/// <param name="Timing">Firing time, such as <c>BEFORE</c> or <c>AFTER</c>.</param>
/// <param name="Event">The triggering event: <c>INSERT</c>, <c>UPDATE</c> or <c>DELETE</c>.</param>
/// <param name="Columns">For <c>UPDATE OF cols</c>, the watched columns; otherwise <c>null</c>.</param>
/// <param name="Table">The (schema-qualified) table the trigger is attached to.</param>
/// <param name="When">The optional <c>WHEN</c> condition.</param>
/// <param name="Body">The statements of the function the trigger invokes.</param>
internal sealed record SqliteTriggerDef(
    string Name,
    string Timing,
    string Event,
    IReadOnlyList<string>? Columns,
    PgName Table,
    PgExpr? When,
    IReadOnlyList<PgStatement> Body);
