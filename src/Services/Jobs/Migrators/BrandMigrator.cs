/*
 * Pulls WooCommerce brand terms page by page into staging rows, then turns each staged row into a
 * nopCommerce vendor or manufacturer according to the BrandMode setting. Extract makes no API call
 * when the mode is None, and it treats a not-found response as zero brands. Load reads the map
 * entry for each row and skips rows whose content hash is unchanged. When no mapped entity is
 * found, it adopts an existing entity with the same name or inserts a new one. Only entities the
 * plugin created get their name, description and picture overwritten. Brand images get their own
 * media map entry, which stores the image URL so that an unchanged URL reuses the existing
 * picture.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Messages;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Loads WooCommerce brands (a taxonomy term, not a post) as nopCommerce
/// <see cref="Manufacturer"/>s or <see cref="Vendor"/>s, per the chosen target mode.
/// </summary>
public class BrandMigrator(MigrationServices services,
    CatalogSettings catalogSettings,
    EmailAccountSettings emailAccountSettings,
    IEmailAccountService emailAccountService,
    IManufacturerService manufacturerService,
    IManufacturerTemplateService manufacturerTemplateService,
    IVendorService vendorService,
    VendorSettings vendorSettings) : EntityMigratorBase(services)
{
    /// <summary>
    /// Catalog and vendor settings only supply page size defaults for newly inserted entities, and
    /// the email services only resolve the vendor email.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings = catalogSettings;
    protected readonly EmailAccountSettings _emailAccountSettings = emailAccountSettings;
    protected readonly IEmailAccountService _emailAccountService = emailAccountService;
    protected readonly IManufacturerService _manufacturerService = manufacturerService;
    protected readonly IManufacturerTemplateService _manufacturerTemplateService = manufacturerTemplateService;
    protected readonly IVendorService _vendorService = vendorService;
    protected readonly VendorSettings _vendorSettings = vendorSettings;

    /// <summary>
    /// Gets the email address used when creating a vendor. Brand contact details are not
    /// imported, so the default email account (or a placeholder for the migration) is used.
    /// </summary>
    protected async Task<string> GetVendorEmailAsync(MigrationContext context) =>
        await context.GetOrAddAsync("vendorMigrationEmail", async () =>
        {
            // The default email account is looked up by id first; if that returns null, the first
            // of all accounts is used, and with no accounts emailAccount stays null.
            var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

            var email = emailAccount?.Email;
            // A missing account or an account whose email is blank both fall back to a placeholder
            // address on the plugin's placeholder domain.
            if (string.IsNullOrWhiteSpace(email))
                email = "migration@" + WooCommerceMigrationDefaults.PlaceholderEmailDomain;

            // The warning is raised inside the factory given to GetOrAddAsync, so it goes with
            // resolving the address for this context rather than with each vendor.
            await WarnOnceAsync(context, "VendorEmail",
                "Brand vendors require an email address; brand contact details are not imported, so '" + email + "' is used.");

            return email;
        });

    /// <summary>Downloads the brand image (if any) and returns its picture id, or 0.</summary>
    protected async Task<int> GetPictureIdAsync(MigrationContext context, JsonElement json, string sourceKey, string name, int parentId)
    {
        // Returning 0 means "no new picture", and callers then keep whatever PictureId the entity
        // already has.
        var imageUrl = WooJson.Str(json, "image");

        if (!context.Settings.DownloadImages || string.IsNullOrEmpty(imageUrl))
            return 0;

        // The media key prefixes the brand key's id part with "b", so brand images sit apart from
        // other media entries in the map.
        var imageKey = WooKey.For("media", "b" + WooKey.Id(sourceKey));

        var imageMap = await _services.MapService.GetAsync(context.StoreId, imageKey);
        var picture = imageMap is not null
            ? await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId)
            : null;

        // If the mapped picture still exists and the stored URL matches the current one, the image
        // is not downloaded again.
        if (picture is not null && imageMap.ExtraJson == imageUrl)
            return picture.Id;

        // A single URL is downloaded, and the result dictionary is indexed by that same URL to get
        // the bytes, MIME type and warning text.
        var (bytes, mimeType, warn) = (await DownloadImagesAsync(context, new[] { imageUrl }))[imageUrl];

        if (bytes is null)
        {
            // A failed download is logged against the brand, and the previously imported picture
            // id is returned so an earlier image is not dropped.
            await WarnAsync(context, "brand image for " + name + " (" + warn, WooEntityType.Brand, sourceKey, parentId);

            return picture?.Id ?? 0;
        }

        // An existing picture is overwritten in place, so the picture id the brand already
        // references stays the same.
        picture = picture is null
            ? await InsertPictureAsync(bytes, mimeType, name, name)
            : await UpdatePictureAsync(picture, bytes, mimeType, name, name);

        // The URL saved as extraJson is the value that the reuse check above compares against on
        // the next run.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Media, imageKey, nameof(Picture), picture.Id, context.Run.Id, true, null, parentId, extraJson: imageUrl);

        return picture.Id;
    }

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Brands;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // With brands disabled, the step still ends, with a total of zero.
        if (context.Settings.BrandMode == BrandMode.None)
        {
            await EndExtractAsync(context, 0);
            return;
        }

        try
        {
            // Each API item becomes exactly one staging row keyed from "brand" and its id; a
            // missing id becomes 0. The raw JSON is kept so Load can parse and hash it.
            var total = await ExtractPagedAsync(context, WooFamily.Brand, SourceFilter.None, (item, position) =>
            {
                var id = WooJson.Long(item, "id") ?? 0;

                IList<MigrationStaging> rows =
                [
                    NewRow(context, WooEntityType.Brand, WooKey.For("brand", id), null, position, item.GetRawText())
                ];

                return Task.FromResult(rows);
            });

            await EndExtractAsync(context, total);
        }
        catch (WooApiException ex) when (ex.IsNotFound)
        {
            // The brands taxonomy is optional: WooCommerce does not expose it without the Brands feature.
            await LogAsync(context, MigrationLogLevel.Info, "no WooCommerce brands taxonomy found - skipping brands");
            await EndExtractAsync(context, 0);
        }
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Staged Brand rows are loaded in batches of the default size, and each row is handed to
        // LoadBrandAsync.
        await LoadRootsAsync(context, new[] { WooEntityType.Brand }, WooCommerceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadBrandAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadBrandAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        // CommonHelper.EnsureMaximumLength truncates without ellipsis.
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WebUtility.HtmlDecode(WooJson.Str(json, "name") ?? row.SourceKey)), 400);
        var slug = WooJson.Str(json, "slug");
        // The hash of the raw staged JSON is what ShouldUpdate compares, so an unchanged brand is
        // skipped without any writes.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var sourcePath = GetSourcePath(context, WooJson.Str(json, "link"));
        // The parent id (0 when absent) and the term count are kept only as extra map data;
        // neither affects the created entity.
        var extra = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["parent"] = WooJson.Long(json, "parent") ?? 0,
            ["count"] = WooJson.Int(json, "count")
        });

        if (settings.BrandMode == BrandMode.Vendor)
        {
            // A map entry is only used when it points at a Vendor. An entry left over from
            // manufacturer mode yields null, so a vendor is adopted or created instead.
            var vendor = map?.NopEntityName == nameof(Vendor)
                ? await _vendorService.GetVendorByIdAsync(map.NopEntityId)
                : null;

            // A soft-deleted vendor is treated as missing, so it is replaced by adoption or
            // insertion rather than updated.
            if (vendor?.Deleted == true)
                vendor = null;

            if (vendor is not null && !ShouldUpdate(context, map, null, hash))
                return LoadResult.Skipped(null, vendor.Id);

            var description = await CleanHtmlAsync(context, WooJson.Str(json, "description"), name);
            // Ownership comes from the map. It defaults to true only when there is no map, and it
            // is reset below whenever a vendor must be found again.
            var createdByPlugin = map?.CreatedByPlugin ?? true;
            var isNew = false;

            if (vendor is null)
            {
                // Adopt an existing vendor of the same name (allow duplicate names is off by default).
                var existing = await _vendorService.GetAllVendorsAsync(name, pageIndex: 0, pageSize: int.MaxValue, showHidden: true);
                // The service's name filter is narrowed by an exact, case-insensitive comparison,
                // and the first match wins if there are several.
                vendor = existing.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            
                if (vendor is not null)
                    createdByPlugin = false;
                else
                {
                    isNew = true;
                    createdByPlugin = true;
                    vendor = new Vendor
                    {
                        Name = name,
                        Email = await GetVendorEmailAsync(context),
                        Description = description,
                        AdminComment = "Imported from WooCommerce brand id " + WooKey.Id(row.SourceKey) + ".",
                        Active = true,
                        MetaTitle = name,
                        PageSize = 6,
                        AllowCustomersToSelectPageSize = true,
                        PageSizeOptions = string.IsNullOrEmpty(_vendorSettings.DefaultVendorPageSizeOptions)
                            ? "6, 3, 9"
                            : _vendorSettings.DefaultVendorPageSizeOptions
                    };

                    await _vendorService.InsertVendorAsync(vendor);
                    // The map is saved right after the insert and before the picture and slug
                    // steps, so a failure later still lets the next run find this vendor through
                    // the map instead of inserting it again.
                    await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Brand, row.SourceKey, nameof(Vendor), vendor.Id, context.Run.Id, createdByPlugin: true, slug: slug ?? string.Empty);
                }
            }

            // Only plugin-owned vendors are overwritten with source data; adopted ones only get
            // slug repair and a map refresh.
            if (createdByPlugin)
            {
                vendor.Name = name;
                vendor.Description = description;

                if (string.IsNullOrWhiteSpace(vendor.Email))
                    vendor.Email = await GetVendorEmailAsync(context);

                var pictureId = await GetPictureIdAsync(context, json, row.SourceKey, name, vendor.Id);
                // A zero picture id, whether no image, images turned off or a failed first
                // download, keeps the vendor's current picture.
                vendor.PictureId = pictureId > 0 ? pictureId : vendor.PictureId;

                await _vendorService.UpdateVendorAsync(vendor);
            }

            // A brand vendor must have an active URL record, or the storefront and the vendor admin
            // (which edits by slug) cannot reach it - and a brand adopted by name is never given a
            // slug. Repair the slug for new vendors and for ones whose record has gone missing.
            if (isNew || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(vendor.Id, nameof(Vendor), 0)))
                await _services.SlugHelper.EnsureSlugAsync(vendor, slug, name);

            // The final save records ownership, the content hash, the extra data and the source
            // path. The hash is what decides a skip on the next run.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Brand, row.SourceKey, nameof(Vendor), vendor.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, contentHash: hash, extraJson: extra, sourcePath: sourcePath);

            // An adopted vendor reports Updated even though only its map entry and possibly its
            // slug changed.
            return isNew ? LoadResult.Inserted(vendor.Id) : LoadResult.Updated(vendor.Id);
        }

        // The manufacturer branch mirrors the vendor branch and runs for any BrandMode other than
        // Vendor.
        var manufacturer = map?.NopEntityName == nameof(Manufacturer)
            ? await _manufacturerService.GetManufacturerByIdAsync(map.NopEntityId)
            : null;

        // A soft-deleted manufacturer is treated as missing, just as in the vendor branch.
        if (manufacturer?.Deleted == true)
            manufacturer = null;

        if (manufacturer is not null && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(null, manufacturer.Id);

        var manufacturerDescription = await CleanHtmlAsync(context, WooJson.Str(json, "description"), name);
        var isCreated = map?.CreatedByPlugin ?? true;
        var inserted = false;

        if (manufacturer is null)
        {
            // Adopt an existing manufacturer of the same name rather than creating a duplicate.
            var existing = await _manufacturerService.GetAllManufacturersAsync(name, showHidden: true);
            // The exact, case-insensitive name comparison picks the manufacturer to adopt, and the
            // first of several matches wins.
            manufacturer = existing.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

            if (manufacturer is not null)
                isCreated = false;
            else
            {
                inserted = true;
                isCreated = true;
                // A new manufacturer takes the first template (0 if there are none) and falls back
                // to a page size of 6 when the catalog setting is zero or negative.
                manufacturer = new Manufacturer
                {
                    Name = name,
                    Description = manufacturerDescription,
                    MetaTitle = name,
                    ManufacturerTemplateId = (await _manufacturerTemplateService.GetAllManufacturerTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                    PageSize = _catalogSettings.DefaultManufacturerPageSize > 0 ? _catalogSettings.DefaultManufacturerPageSize : 6,
                    AllowCustomersToSelectPageSize = true,
                    PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultManufacturerPageSizeOptions)
                        ? "6, 3, 9, 18"
                        : _catalogSettings.DefaultManufacturerPageSizeOptions,
                    Published = true,
                    LimitedToStores = settings.LimitToTargetStore,
                    CreatedOnUtc = DateTime.UtcNow,
                    UpdatedOnUtc = DateTime.UtcNow
                };

                await _manufacturerService.InsertManufacturerAsync(manufacturer);
                // The store mapping is written after the insert, when the manufacturer has an id,
                // and only for inserted manufacturers; adopted ones keep their own mappings.
                await SaveStoreMappingAsync(context, manufacturer);
                // Saving the map right after the insert means a later failure cannot cause a
                // duplicate insert on the next run.
                await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Brand, row.SourceKey, nameof(Manufacturer), manufacturer.Id, context.Run.Id, createdByPlugin: true, slug: slug ?? string.Empty);
            }
        }

        if (isCreated)
        {
            manufacturer.Name = name;
            manufacturer.Description = manufacturerDescription;
            // UpdatedOnUtc is refreshed only when the plugin owns the manufacturer and has
            // rewritten its fields.
            manufacturer.UpdatedOnUtc = DateTime.UtcNow;

            var pictureId = await GetPictureIdAsync(context, json, row.SourceKey, name, manufacturer.Id);
            // As with vendors, a zero picture id leaves the current picture in place.
            manufacturer.PictureId = pictureId > 0 ? pictureId : manufacturer.PictureId;

            await _manufacturerService.UpdateManufacturerAsync(manufacturer);
        }

        // Ensure an active URL record, or the storefront and the manufacturer admin (which edits by
        // slug) cannot reach it - and a manufacturer adopted by name is never given a slug.
        if (inserted || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(manufacturer.Id, nameof(Manufacturer), 0)))
            await _services.SlugHelper.EnsureSlugAsync(manufacturer, slug, name);

        // The ownership flag saved here is false for adopted manufacturers, so later runs keep
        // leaving their content alone.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Brand, row.SourceKey, nameof(Manufacturer), manufacturer.Id, context.Run.Id, isCreated, slug ?? string.Empty, contentHash: hash, extraJson: extra, sourcePath: sourcePath);

        // Adopted or already mapped manufacturers report Updated, and only a fresh insert reports
        // Inserted.
        return inserted ? LoadResult.Inserted(manufacturer.Id) : LoadResult.Updated(manufacturer.Id);
    }
}
