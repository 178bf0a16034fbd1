namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Outcome of a single <see cref="ISqlObjectParser.Parse"/> call. <see cref="Errors"/> holds one
/// entry per parse failure.
/// </summary>
public sealed record SqlParseResult(
    IReadOnlyList<SqlStatementInfo> Statements,
    IReadOnlyList<string> Errors);
