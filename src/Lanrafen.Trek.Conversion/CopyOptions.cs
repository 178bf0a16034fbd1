namespace Lanrafen.Trek.Conversion;

using Lanrafen.Trek.Core.Conversion;

/// <summary>
/// Determines which tables a data copy touches and whether it truncates the target first.
/// </summary>
public sealed record CopyOptions
{
    /// <summary>Which tables to copy; defaults to every table in the model.</summary>
    public Func<PortableName, bool> Include { get; init; } = _ => true;

    /// <summary>When true, empty each included target table before copying into it.</summary>
    public bool Truncate { get; init; }
}
