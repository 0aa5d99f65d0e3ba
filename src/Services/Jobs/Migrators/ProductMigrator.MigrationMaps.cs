using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Diagnostics;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Nested classes

    /// <summary>
    /// The map rows of the product being loaded, by source key: read and set without a database call,
    /// loaded by <see cref="LoadMigrationMapsAsync"/> and saved by <see cref="SaveMigrationMapsAsync"/>.
    /// </summary>
    protected class MigrationMaps : Dictionary<string, MigrationMap>
    {
        public MigrationMaps() : base(StringComparer.Ordinal)
        {
        }

        /// <summary>Gets the rows held for the ids of a family, by key.</summary>
        public IDictionary<string, MigrationMap> Get(string family, IList<long> ids)
            => ids.Select(id => WooKey.For(family, id)).Distinct().Where(ContainsKey).ToDictionary(key => key, key => this[key]);
    }

    #endregion

    #region Fields

    protected readonly List<Diag> _diagnostics = new();

    #endregion

    #region Utilities

    protected MigrationMap GetMigrationMap(string key)
        => _migrationMaps.GetValueOrDefault(key);

    /// <summary>Sets a map row; it is saved with the others by <see cref="SaveMigrationMapsAsync"/>.</summary>
    protected void SetMigrationMap(string key, string nopEntityName, int nopEntityId, string extra)
        => _migrationMaps[key] = new MigrationMap { SourceKey = key, NopEntityName = nopEntityName, NopEntityId = nopEntityId, ExtraJson = extra };

    protected void CollectDiagnostic(Diag diagnostic)
        => _diagnostics.Add(diagnostic);

    protected async Task LoadMigrationMapsAsync(MigrationContext context, IEnumerable<string> keys)
    {
        _migrationMaps.Clear();
        _diagnostics.Clear();
        foreach (var (key, map) in await _services.MapService.GetManyAsync(context.StoreId, keys))
            _migrationMaps[key] = map;
    }

    /// <summary>Saves the map rows set since they were loaded and logs the collected diagnostics.</summary>
    protected async Task SaveMigrationMapsAsync(MigrationContext context)
    {
        foreach (var (key, map) in _migrationMaps.Where(item => item.Value.Id == 0))
            await _services.MapService.SaveAsync(context.StoreId, WooKey.ToEntityType(key, WooEntityType.Media), key, map.NopEntityName, map.NopEntityId, context.Run.Id, true, null, 0, null, null, map.ExtraJson);

        foreach (var diagnostic in _diagnostics)
            await LogAsync(context, diagnostic.Level, diagnostic.Message);

        _migrationMaps.Clear();
        _diagnostics.Clear();
    }

    /// <summary>Gets the file name of a URL's path.</summary>
    protected static string ExtractFileName(string url)
        => Path.GetFileName(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url);

    /// <summary>Gets the picture SEO name of a URL: its file name without the extension.</summary>
    protected static string ExtractSeName(string url)
        => Path.GetFileNameWithoutExtension(ExtractFileName(url));

    #endregion
}
