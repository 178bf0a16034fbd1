using System.Text.Json.Serialization;

namespace Lanrafen.Trek.Core.Bundles;

/// <summary>trek-bundle.json inside a project bundle.</summary>
public sealed record BundleManifest
{
    /// <summary>
    /// Read refuses any manifest whose Format is above this value, so raise it only when an older
    /// reader could no longer check a bundle correctly.
    /// </summary>
    public const int CurrentFormat = 1;

    public required int Format { get; init; }
    public required string Provider { get; init; }

    /// <summary>The plan head's chain id; null for an empty plan.</summary>
    public string? PlanHead { get; init; }

    public required int Changes { get; init; }
    public required int Repeatables { get; init; }
    public required string ToolVersion { get; init; }

    /// <summary>True when trek.yaml was included.</summary>
    public required bool IncludesConfig { get; init; }

    /// <summary>
    /// Paths are relative and use forward slashes. Create lists them in ordinal order, one entry
    /// per path.
    /// </summary>
    public required IReadOnlyList<BundleFile> Files { get; init; }

    /// <summary>Canonical hash of the file list (path + sha256), so a manifest can't be edited without the bundle changing.</summary>
    public required string ContentHash { get; init; }
}
