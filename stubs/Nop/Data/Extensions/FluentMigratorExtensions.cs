// Stand-in for nopCommerce's Nop.Data.Extensions.FluentMigratorExtensions: creates an entity's table from its properties.
using System;
using System.Collections.Generic;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    private static readonly Dictionary<Type, Func<ICreateTableColumnAsTypeSyntax, ICreateTableColumnOptionOrWithColumnSyntax>> _types = new()
    {
        [typeof(int)] = column => column.AsInt32(),
        [typeof(long)] = column => column.AsInt64(),
        [typeof(short)] = column => column.AsInt16(),
        [typeof(byte)] = column => column.AsByte(),
        [typeof(bool)] = column => column.AsBoolean(),
        [typeof(decimal)] = column => column.AsDecimal(18, 4),
        [typeof(double)] = column => column.AsDouble(),
        [typeof(float)] = column => column.AsFloat(),
        [typeof(DateTime)] = column => column.AsDateTime2(),
        [typeof(DateTimeOffset)] = column => column.AsDateTimeOffset(),
        [typeof(Guid)] = column => column.AsGuid(),
        [typeof(string)] = column => column.AsString(int.MaxValue),
        [typeof(byte[])] = column => column.AsBinary(int.MaxValue)
    };

    /// <summary>
    /// Columns come only from property types; unlike nopCommerce, no entity builder is looked up,
    /// so any extra mapping such a builder would add is not applied.
    /// </summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var table = expressionRoot.Table(NameCompatibility.GetTableName(typeof(TEntity)));
        foreach (var property in NameCompatibility.GetColumns(typeof(TEntity)))
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type.IsEnum)
                type = Enum.GetUnderlyingType(type);
            if (!_types.TryGetValue(type, out var asType))
                continue;

            var column = asType(table.WithColumn(property.Name));
            if (property.Name == nameof(BaseEntity.Id))
                column.PrimaryKey().Identity();
            else if (type == property.PropertyType && type.IsValueType)
                column.NotNullable();
            else
                column.Nullable();
        }
    }
}
