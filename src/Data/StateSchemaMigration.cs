/*
 * Adds a per-store state table in a separate migration, which runs after the base schema because
 * its NopMigration timestamp is later. Up creates the table and a unique index on Name plus
 * StoreId, each only if it does not exist yet, so a given name can appear once per store. Down
 * drops the table.
 */
using FluentMigrator;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Data;

/// <summary>
/// Tables that exist independent of base schema
/// </summary>
[NopMigration("2026/11/12 20:16:52:7391846", "MelveVo.FortnoxIntegration state table")]
public class StateSchemaMigration : Migration
{
    #region Ctor

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        //tables for this plugin
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxState))).Exists())
            Create.TableFor<FortnoxState>();

        // ----- ZENDATRA_FNX_State -----
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxState)))
            .Index("IX_ZENDATRA_FNX_State_Name_StoreId").Exists())
            Create.Index("IX_ZENDATRA_FNX_State_Name_StoreId")
                .OnTable(NameCompatibilityManager.GetTableName(typeof(FortnoxState)))
                .OnColumn(nameof(FortnoxState.Name)).Ascending()
                .OnColumn(nameof(FortnoxState.StoreId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
    }

    /// <summary>
    /// Collect the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // The existence check lets Down succeed when the table was never created or is already
        // gone, and the unique index is dropped along with the table.
        if (Schema.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxState))).Exists())
            Delete.Table(NameCompatibilityManager.GetTableName(typeof(FortnoxState)));
    }

    #endregion
}
