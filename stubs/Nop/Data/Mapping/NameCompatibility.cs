// Stand-in for nopCommerce's Nop.Data.Mapping naming rules: a table is named after its entity class, a column after its property.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LinqToDB.Mapping;

namespace Nop.Data.Mapping;

public static partial class NameCompatibility
{
    public static string GetTableName(Type entityType) => entityType.Name;

    /// <summary>
    /// Gets the stored properties of an entity: public, readable and writable, not marked [NotColumn]
    /// </summary>
    public static IEnumerable<PropertyInfo> GetColumns(Type entityType) =>
        entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetCustomAttribute<NotColumnAttribute>() == null)
            .OrderBy(property => property.Name != "Id");
}
