/*
 * Immutable record pairing an owner string with an optional target type string.
 */
#nullable enable

namespace Lanrafen.Trek.Conversion
{
    public sealed record ExpressionSite(string Owner, string? TargetType = null);
}
