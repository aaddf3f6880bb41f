/*
 * Tests for AddSqlServerDatabase. Each test builds a provider through Build with an in-memory
 * configuration, resolves the DbDataSource either unkeyed or keyed, and checks connection strings,
 * connection state and callback behavior. The connection string comes from the
 * "ConnectionStrings:Default" key when no name is given and from "ConnectionStrings:" plus the
 * name otherwise.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Ixvidor.Data.SqlServer.Tests;

public class SqlServerServiceCollectionExtensionsTests
{
    private const string Shop = "Data Source=db;Initial Catalog=Shop";

    // Registers an in-memory configuration and the database as an application would.
    private static ServiceProvider Build(Dictionary<string, string?> settings, Action<IServiceCollection> register)
    {
        ServiceCollection services = new();
        // Registered under IConfiguration because that is the service type the callbacks in these
        // tests resolve it by.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        register(services);
        return services.BuildServiceProvider();
    }

    [Fact]
    public void WithoutNameReadsDefaultAndCreatesUnopenedConnections()
    {
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Default"] = Shop }, services => services.AddSqlServerDatabase());

        using DbConnection connection = provider.GetRequiredService<DbDataSource>().CreateConnection();

        Assert.IsType<SqlConnection>(connection);
        Assert.Equal(Shop, connection.ConnectionString);
        Assert.Equal(System.Data.ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void WithNameReadsItsKeyAndRegistersKeyed()
    {
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Reports"] = Shop }, services => services.AddSqlServerDatabase("Reports"));

        Assert.Equal(Shop, provider.GetRequiredKeyedService<DbDataSource>("Reports").ConnectionString);
        // A keyed registration must not also add an unkeyed one. GetService returns null instead
        // of throwing when nothing is registered.
        Assert.Null(provider.GetService<DbDataSource>());
    }

    [Fact]
    public void ConfigureReplacesConfiguredValue()
    {
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Default"] = Shop },
            services => services.AddSqlServerDatabase(configure: builder => builder.InitialCatalog = "Sales"));

        // Parsing the result shows that configure was applied on top of the configured value,
        // changing the catalog "Shop" to "Sales".
        Assert.Equal("Sales", new SqlConnectionStringBuilder(provider.GetRequiredService<DbDataSource>().ConnectionString).InitialCatalog);
    }

    [Fact]
    public void ProviderAwareConfigureGetsProviderAndRequiresCallback()
    {
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Default"] = Shop, ["Catalog"] = "Sales" },
            services => services.AddSqlServerDatabase((sp, builder) => builder.InitialCatalog = sp.GetRequiredService<IConfiguration>()["Catalog"]));

        Assert.Equal("Sales", new SqlConnectionStringBuilder(provider.GetRequiredService<DbDataSource>().ConnectionString).InitialCatalog);
        // The cast picks the provider-aware overload. The null callback must be rejected when it
        // is registered, before any provider is built.
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddSqlServerDatabase((Action<IServiceProvider, SqlConnectionStringBuilder>)null!));
    }

    [Fact]
    public void ConnectionCallbackRunsOnEachConnectionAndItsExceptionReachesCaller()
    {
        List<SqlConnection> seen = [];
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Default"] = Shop },
            services => services.AddSqlServerDatabase(configureConnection: (sp, connection) =>
            {
                // Setting this from the provider lets the assertion on second prove that the
                // callback receives the application's provider.
                connection.StatisticsEnabled = sp.GetService<IConfiguration>() is not null;
                seen.Add(connection);
            }));
        DbDataSource dataSource = provider.GetRequiredService<DbDataSource>();

        using DbConnection first = dataSource.CreateConnection(), second = dataSource.CreateConnection();

        // The callback must run once per connection, in creation order, on the very instances
        // CreateConnection returns.
        Assert.Equal([first, second], seen);
        Assert.True(((SqlConnection)second).StatisticsEnabled);

        // Set by a Disposed handler, so the test can tell whether the connection the callback
        // failed on was disposed before the exception left CreateConnection.
        bool disposed = false;
        using ServiceProvider failing = Build(new() { ["ConnectionStrings:Default"] = Shop },
            services => services.AddSqlServerDatabase(configureConnection: (_, connection) =>
            {
                connection.Disposed += (_, _) => disposed = true;
                throw new TimeoutException("callback");
            }));

        // The callback's exception must reach the caller as its own type and message, not wrapped
        // in another exception.
        Assert.Equal("callback", Assert.Throws<TimeoutException>(() => failing.GetRequiredService<DbDataSource>().CreateConnection()).Message);
        Assert.True(disposed);
    }

    /// <summary>
    /// Null, whitespace-only and unknown-keyword values all let Build succeed. Each must fail only
    /// when the data source is resolved.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("Data Source=db;Bogus Key=1")]
    public void BadConnectionStringThrowsNamingItsKey(string? value)
    {
        using ServiceProvider provider = Build(new() { ["ConnectionStrings:Reports"] = value }, services => services.AddSqlServerDatabase("Reports"));

        InvalidOperationException exception = Assert.Throws<InvalidOperationException>(() => provider.GetRequiredKeyedService<DbDataSource>("Reports"));
        // The message must start with the full configuration key followed by a space.
        Assert.StartsWith("ConnectionStrings:Reports ", exception.Message);
    }
}
