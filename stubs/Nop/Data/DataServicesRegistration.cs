// Stand-in for nopCommerce (Nop.Data): written from the plugin's calls, not nopCommerce's code.
using LinqToDB;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace Nop.Data;

public static class DataServicesRegistration
{
    /// <summary>
    /// The SQLite database (Microsoft.Data.Sqlite connection string, e.g. "Data Source=/path/nop.db"): a linq2db
    /// data context per scope, IRepository&lt;T&gt; and IMigrationManager. Create the host's tables with
    /// IMigrationManager.ApplyUpMigrations(typeof(BaseEntity).Assembly)
    /// </summary>
    public static IServiceCollection AddNopData(this IServiceCollection services, string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        var dataOptions = new DataOptions()
            .UseSQLite(connectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(new NopMappingSchema());

        services.AddSingleton(dataOptions);
        services.AddScoped<IDataContext>(_ => new DataContext(dataOptions));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IMigrationManager>(new MigrationManager(connectionString));

        return services;
    }
}
