using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Import;
using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// Added also covers an object present in both with different definitions. Changed is kept for
/// definitions that differ.
/// </summary>
public enum SchemaDifferenceKind
{
    /// <summary>In the project, missing or different in the database.</summary>
    Added,

    /// <summary>In the database, absent from the project.</summary>
    Removed,

    /// <summary>Present in both, but the definitions differ.</summary>
    Changed,
}
