#nullable enable

namespace Lanrafen.Trek.Conversion
{
    /// <summary>What one source type means in PostgreSQL, and anything that is worth knowing about it.</summary>
    public sealed record TypeMapping(string Type, string? Check = null, string? Note = null, bool Text = false) { public bool IsText => Text; }
}
