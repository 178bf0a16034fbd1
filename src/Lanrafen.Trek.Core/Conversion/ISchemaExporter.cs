using Lanrafen.Trek.Core.Providers;

namespace Lanrafen.Trek.Core.Conversion;

/// <summary>
/// Reads a database's schema into a <see cref="PortableSchema"/>. Each provider exports what its model can represent and reports the rest as issues.
/// </summary>
public interface ISchemaExporter
{
    /// <summary>
    /// Anything the provider's model can't represent comes back as issues in the result, not as an
    /// exception.
    /// </summary>
    Task<PortableSchema> ExportAsync(IDatabaseSession session, ExportOptions options, CancellationToken cancellationToken);
}
