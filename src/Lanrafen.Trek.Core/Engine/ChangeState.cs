using Lanrafen.Trek.Core.Hashing;
using Lanrafen.Trek.Core.Project;

namespace Lanrafen.Trek.Core.Engine;

/// <summary>
/// HashMismatch means the change is recorded but its script changed. It is neither pending nor
/// cleanly applied.
/// </summary>
public enum ChangeState
{
    /// <summary>In the plan, not yet in the database.</summary>
    Pending,

    /// <summary>Recorded and the script still matches.</summary>
    Applied,

    /// <summary>Recorded, but the script no longer matches - edited after it ran.</summary>
    HashMismatch,
}
