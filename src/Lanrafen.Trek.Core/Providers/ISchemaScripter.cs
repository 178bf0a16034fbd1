using Lanrafen.Trek.Core.Conversion;

namespace Lanrafen.Trek.Core.Providers;

/// <summary>
/// Turns the schema diff between two databases into deploy statements.</summary>
public interface ISchemaScripter
{
    /// <summary>
    /// The statements bring the target side to match the source side.
    /// </summary>
    Task<SchemaScript> ScriptAsync(IDatabaseSession from, IDatabaseSession to, SchemaScriptOptions options, CancellationToken cancellationToken);
}
