/*
 * Registers a DbDataSource built by a factory as a singleton: unkeyed when no name is given, keyed
 * by the name otherwise.
 */
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvidor.Data;

/// <summary>Extension methods for registering a database data source.</summary>
public static class DatabaseServiceCollectionExtensions
{
    /// <summary>Registers the data source built by <paramref name="factory"/>, keyed by <paramref name="name"/> when one is given.</summary>
    public static IServiceCollection AddDatabase(this IServiceCollection services,
        Func<IServiceProvider, DbDataSource> factory,
        string? name = null)
        => name is null
            ? services.AddSingleton(factory)
            : services.AddKeyedSingleton(name, (provider, _) => factory(provider));
}
