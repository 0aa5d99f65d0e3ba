// Stand-in for nopCommerce's Nop.Data.Migrations.NopMigrationAttribute: a migration versioned by its date and applied at install or update.
using System;
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public partial class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    public MigrationProcessType TargetMigrationProcess { get; }
}
