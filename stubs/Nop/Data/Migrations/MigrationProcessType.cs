// Stand-in for nopCommerce's Nop.Data.Migrations.MigrationProcessType: when the host applies a migration.
namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    Installation,
    Update
}
