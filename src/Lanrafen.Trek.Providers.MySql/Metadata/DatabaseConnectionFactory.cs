using Lanrafen.Trek.Providers.MySql.Models;
using MySqlConnector;

namespace Lanrafen.Trek.Providers.MySql.Metadata;

/// <summary>Opens the connection a <see cref="ConnectionRequest"/> describes.</summary>
internal static class DatabaseConnectionFactory
{
    public static MySqlConnection CreateOpenConnection(ConnectionRequest request)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = request.Server,
            Port = (uint)request.Port,
            Database = request.DatabaseName ?? string.Empty,
            UserID = request.User ?? string.Empty,
            Password = request.Password ?? string.Empty,
        };

        var connection = new MySqlConnection(builder.ConnectionString);
        connection.Open();
        return connection;
    }
}
