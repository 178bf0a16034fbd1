namespace Lanrafen.Trek.Conversion;

/// <summary>How database object names are rendered in the converted script.</summary>
public enum NameStyle
{
    /// <summary>Names kept as they are in the source.</summary>
    Keep,

    /// <summary>Names in lower case.</summary>
    Lower,

    /// <summary>Names in snake_case.</summary>
    Snake,
}
