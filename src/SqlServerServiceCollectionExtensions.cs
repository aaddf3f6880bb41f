/*
 * Adds a SQL Server data source to a service collection, reading its connection string from
 * configuration. Both public overloads lead to RegisterDatabase, which passes AddDatabase a
 * factory along with the caller's name. When the factory runs, it reads and parses the named
 * connection string, then lets the caller's callback change the parsed settings. It then builds a
 * SqlServerDataSource whose per-connection callback also receives the same provider. A connection
 * string that is missing or cannot be parsed raises InvalidOperationException naming its
 * ConnectionStrings key.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Data.SqlServer;

/// <summary>Extension methods for registering a SQL Server database.</summary>
public static class SqlServerServiceCollectionExtensions
{
    /// <summary>Registers the SQL Server data source and database services from the connection string with the given name, or <c>Default</c> when no name is given.</summary>
    public static IServiceCollection AddSqlServerDatabase(this IServiceCollection services,
        string? name = null,
        Action<SqlConnectionStringBuilder>? configure = null,
        Action<IServiceProvider, SqlConnection>? configureConnection = null)
        => RegisterDatabase(services, name, configure is null ? null : (_, builder) => configure(builder), configureConnection);

    /// <summary>Registers the SQL Server data source and database services from the connection string with the given name, or <c>Default</c> when no name is given.</summary>
    public static IServiceCollection AddSqlServerDatabase(this IServiceCollection services,
        Action<IServiceProvider, SqlConnectionStringBuilder> configure,
        string? name = null,
        Action<IServiceProvider, SqlConnection>? configureConnection = null)
    {
        // Here the callback is required; the other overload turns its optional builder-only
        // callback into this shape by ignoring the provider.
        ArgumentNullException.ThrowIfNull(configure);

        return RegisterDatabase(services, name, configure, configureConnection);
    }

    private static IServiceCollection RegisterDatabase(IServiceCollection services,
        string? name,
        Action<IServiceProvider, SqlConnectionStringBuilder>? configure,
        Action<IServiceProvider, SqlConnection>? configureConnection)
    {
        ArgumentNullException.ThrowIfNull(services);

        return services.AddDatabase(provider =>
        {
            // Only the configuration lookup falls back to "Default"; AddDatabase still gets the
            // caller's name, so a null name reads ConnectionStrings:Default while passing null.
            SqlConnectionStringBuilder builder = ReadBuilder(provider.GetRequiredService<IConfiguration>(), name ?? "Default");
            // Runs after parsing, so anything the callback sets replaces the value read from
            // configuration.
            configure?.Invoke(provider, builder);

            // The per-connection callback is wrapped so it keeps using the provider that built
            // this data source.
            return new SqlServerDataSource(builder.ConnectionString,
                configureConnection is null ? null : connection => configureConnection(provider, connection));
        }, name);
    }

    private static SqlConnectionStringBuilder ReadBuilder(IConfiguration configuration, string name)
    {
        string? connectionString = configuration.GetConnectionString(name);
        // A value that is only whitespace counts as missing, as does one that is absent.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException($"ConnectionStrings:{name} must be configured for the SQL Server database.");
        }

        try
        {
            return new SqlConnectionStringBuilder(connectionString);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
        {
            // Only parse errors are turned into this message; other exceptions pass through
            // unchanged.
            throw new InvalidOperationException($"ConnectionStrings:{name} is not a valid SQL Server connection string.");
        }
    }
}
