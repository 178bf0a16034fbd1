using System.Text.RegularExpressions;

namespace Lanrafen.Trek.Providers.PostgreSql;

/// <summary>
/// Source-generated patterns used to classify PostgreSQL script statements.
/// </summary>
internal static partial class PgSqlRegexes
{
    /// <summary>
    /// Matches a statement that opens, commits or aborts a transaction
    /// (<c>ROLLBACK TO</c> and <c>ROLLBACK PREPARED</c> excluded), unless the
    /// keyword is directly followed by a dollar-quote.
    /// </summary>
    [GeneratedRegex(@"\A(?:BEGIN|START\s+TRANSACTION|COMMIT|END|ABORT|ROLLBACK(?!\s+TO\b)(?!\s+PREPARED\b))\b(?!\s*;?\s*\$)", RegexOptions.IgnoreCase)]
    internal static partial Regex TransactionControlRegex();

    /// <summary>
    /// Matches <c>ALTER TYPE … ADD VALUE</c>, which adds a value to an enum type.
    /// </summary>
    [GeneratedRegex(@"\AALTER\s+TYPE\b[^;]*\bADD\s+VALUE\b", RegexOptions.IgnoreCase)]
    internal static partial Regex AlterTypeAddValueRegex();

    /// <summary>
    /// Matches a psql meta-command line, capturing the command name in
    /// <c>cmd</c> and the rest of the line in <c>args</c>.
    /// </summary>
    [GeneratedRegex(@"^\\(?<cmd>[A-Za-z_]+|[!?;])(?<args>.*)$", RegexOptions.Singleline)]
    internal static partial Regex MetaCommandRegex();

    /// <summary>
    /// Matches a plain unquoted identifier.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    internal static partial Regex IdentifierRegex();

    /// <summary>
    /// Matches a psql describe command name such as <c>d</c>, <c>dt</c> or <c>d+</c>.
    /// </summary>
    [GeneratedRegex(@"^d[A-Za-z+]*$")]
    internal static partial Regex DWordRegex();
}
