using System;

namespace Lanrafen.Trek.Core;

/// <summary>
/// Raised by application-layer code when a migration progression or script
/// lookup fails in a way the CLI can report as user-facing.
/// </summary>
public class MigrationException : Exception
{
    public MigrationException(string message) : base(message)
    {
    }

    public MigrationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
