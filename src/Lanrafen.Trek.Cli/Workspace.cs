/*
 * Carries three directory path strings and a BundleManifest together as one value-equal record.
 */
using Lanrafen.Trek.Core.Bundles;

namespace Lanrafen.Trek.Cli;

public sealed record Workspace(string ProjectDir, string ConfigDir, string BaseDir, BundleManifest Bundle);
