// Stand-in for nopCommerce (Nop.Data.Migrations): written from the plugin's calls, not nopCommerce's code.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

/// <summary>
/// FluentMigrator's in-process runner on the SQLite database; applied versions are kept in its VersionInfo table
/// </summary>
public class MigrationManager : IMigrationManager
{
    private static readonly object _lock = new();
    private readonly string _connectionString;

    public MigrationManager(string connectionString)
    {
        _connectionString = connectionString;
    }

    public void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        Run(assembly, runner =>
        {
            if (HasVersionedMigrations(assembly))
                runner.MigrateUp();

            //the host's own tables: created every time, so entity types added later get a table too
            if (assembly == typeof(HostSchemaMigration).Assembly)
                runner.Up(new HostSchemaMigration());
        });
    }

    private static bool HasVersionedMigrations(Assembly assembly) =>
        assembly.GetTypes().Any(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<MigrationAttribute>() is not null);

    private void Run(Assembly assembly, Action<MigrationRunner> action)
    {
        lock (_lock)
        {
            using var serviceProvider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(builder => builder
                    .AddSQLite()
                    .WithGlobalConnectionString(_connectionString)
                    .ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = serviceProvider.CreateScope();

            action((MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
        }
    }
}
