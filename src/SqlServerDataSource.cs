/*
 * Supplies new SqlConnection objects built from one fixed connection string and runs an optional
 * callback on each before handing it out.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace Ixvidor.Data.SqlServer;

internal sealed class SqlServerDataSource : DbDataSource
{
    private readonly string _connectionString;
    private readonly Action<SqlConnection>? _configureConnection;

    public SqlServerDataSource(string connectionString,
        Action<SqlConnection>? configureConnection)
    {
        _connectionString = connectionString;
        _configureConnection = configureConnection;
    }

    public override string ConnectionString => _connectionString;

    protected override DbConnection CreateDbConnection()
    {
        SqlConnection connection = new(_connectionString);
        try
        {
            // The connection is still unopened here, so the callback can set properties that must
            // be set before opening.
            _configureConnection?.Invoke(connection);
            return connection;
        }
        catch
        {
            // If the callback throws, the connection is disposed and the exception rethrown, so no
            // half-configured connection escapes or stays undisposed.
            connection.Dispose();

            throw;
        }
    }
}
