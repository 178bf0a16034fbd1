using Lanrafen.Trek.Providers.MySql.Models;

namespace Lanrafen.Trek.Providers.MySql.Metadata;

/// <summary>Reads a server's databases and a database's schema.</summary>
public interface ISchemaProvider
{
    Task<DatabaseSchemaInfo> LoadSchemaAsync(ConnectionRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<string>> LoadDatabasesAsync(ConnectionRequest request, CancellationToken cancellationToken = default);
}
