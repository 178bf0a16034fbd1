namespace Lanrafen.Trek.Core.Import;

/// <summary>
/// Parses a T-SQL script into a provider-neutral model.
/// </summary>
public interface ISqlObjectParser
{
    /// <summary>
    /// Returns a provider-neutral result built from the T-SQL text.
    /// </summary>
    SqlParseResult Parse(string script);
}
