// Stand-in for nopCommerce (Nop.Data.Migrations): written from the plugin's calls, not nopCommerce's code.
using FluentMigrator;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations;

/// <summary>
/// Creates the missing table of every entity type of the stand-in (found by reflection).
/// Not versioned: MigrationManager runs it each time the stand-in's assembly is migrated up
/// </summary>
public class HostSchemaMigration : Migration
{
    public override void Up()
    {
        var entityTypes = typeof(BaseEntity).Assembly.GetTypes()
            .Where(type => type.IsClass && !type.IsAbstract && typeof(BaseEntity).IsAssignableFrom(type));

        foreach (var entityType in entityTypes)
        {
            if (!Schema.Table(NameCompatibilityManager.GetTableName(entityType)).Exists())
                Create.TableFor(entityType);
        }
    }

    public override void Down()
    {
    }
}
