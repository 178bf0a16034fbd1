namespace Lanrafen.Trek.Core.Bundles;

/// <summary>
/// One file inside a bundle, with its relative path, expected SHA-256, and size in bytes. Used by the
/// manifest schema for verification.
/// </summary>
public sealed record BundleFile(string Path, string Sha256, long Size);
