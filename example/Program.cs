/*
 * Reads the connection string from the command line, registers the SQL Server data source and
 * prints the connection string of one unopened connection.
 */
using System.Data.Common;
using Ixvidor.Data.SqlServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

IConfiguration configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
string? name = configuration["Name"];

ServiceCollection services = new();
services.AddSingleton(configuration);
services.AddSqlServerDatabase(name);

using ServiceProvider provider = services.BuildServiceProvider();
DbDataSource dataSource = name is null
    ? provider.GetRequiredService<DbDataSource>()
    : provider.GetRequiredKeyedService<DbDataSource>(name);
using DbConnection connection = dataSource.CreateConnection();
Console.WriteLine(connection.ConnectionString);
