/*
 * Moves WooCommerce customers into nopCommerce in two phases: extraction pages through the source
 * customers once per configured role and stages each raw JSON item, and loading turns each staged
 * row into a nopCommerce customer with roles, a password and addresses. Loading finds the target
 * customer through the migration map first, then by email, then through a guest mapping keyed by
 * email, and creates a new customer only when none of these finds one. The map's CreatedByPlugin
 * flag records ownership, and ownership decides whether profile fields may be overwritten on later
 * runs. Addresses are matched by their own map key or by equal content before a new one is
 * inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>Migrates WordPress/WooCommerce customers into nopCommerce customers and addresses.</summary>
public class CustomerMigrator : EntityMigratorBase
{
    /// <summary>
    /// Decides whether usernames are assigned and which password format SetPasswordAsync writes.
    /// </summary>
    protected readonly CustomerSettings _customerSettings;
    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly IEncryptionService _encryptionService;

    public CustomerMigrator(
        MigrationServices services,
        CustomerSettings customerSettings,
        IAddressService addressService,
        ICustomerService customerService,
        IEncryptionService encryptionService)
        : base(services)
    {
        _customerSettings = customerSettings;
        _addressService = addressService;
        _customerService = customerService;
        _encryptionService = encryptionService;
    }

    public override MigrationStepType StepType => MigrationStepType.Customers;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        var step = context.Step;
        var roles = MigrationSettingsService.GetCustomerRoles(context.Settings);
        // Resumes at the role whose prefix starts the saved cursor, e.g. roles [customer,
        // subscriber] with a cursor starting "customer-role:subscriber|" gives index 1. A null or
        // unrelated cursor makes FindIndex return -1, which Math.Max turns into 0, the first role.
        var index = Math.Max(0, roles.ToList().FindIndex(role => step.ExtractCursor?.StartsWith($"customer-role:{role}|", StringComparison.Ordinal) == true));
        while (index < roles.Count)
        {
            var prefix = $"customer-role:{roles[index]}|";
            // The cursor is reset to the bare prefix only when it does not already belong to this
            // role, so a partly paged role keeps its position; saving before paging means a
            // restart comes back to this role.
            if (step.ExtractCursor?.StartsWith(prefix, StringComparison.Ordinal) != true)
            {
                step.ExtractCursor = prefix;
                await SaveStepAsync(context);
            }

            // Each source item becomes exactly one staging row keyed by "customer" and its id,
            // with a missing id giving 0; the role filter restricts the source query to the
            // current role.
            await ExtractPagedAsync(
                context,
                WooFamily.Customer,
                SourceFilter.Of(("role", roles[index])),
                (item, position) => Task.FromResult<IList<MigrationStaging>>([
                    NewRow(context, WooEntityType.Customer, WooKey.For("customer", WooJson.Long(item, "id") ?? 0), null, position, item.GetRawText())
                ]), null, prefix);
            // Moves to the next role only after ExtractPagedAsync has returned for this one.
            index++;
        }

        await EndExtractAsync(context);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Map rows are prefetched for the customer key and for the "/billing" and "/shipping" keys
        // that SaveAddressAsync uses, so one batch query covers every map lookup a row makes.
        await LoadRootsAsync(
            context,
            [WooEntityType.Customer],
            WooCommerceMigrationDefaults.LoadBatchCustomers,
            async batch => await _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.SourceKey).Concat(
                batch.Select(row => $"{row.SourceKey}/billing")).Concat(batch.Select(row => $"{row.SourceKey}/shipping"))),
            (row, json) => LoadCustomerAsync(context, row, json));
    }

    /// <summary>
    /// Returns Skipped when the row is rejected or unchanged, otherwise Inserted or Updated with
    /// the nopCommerce customer id.
    /// </summary>
    protected async Task<LoadResult> LoadCustomerAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var id = WooJson.Long(json, "id") ?? WooKey.Id(row.SourceKey);
        // Falls back to "user_email", then trims and lowercases so email lookups and the email
        // slug stored in the map compare the same way.
        var email = (WooJson.Str(json, "email") ?? WooJson.Str(json, "user_email"))?.Trim().ToLowerInvariant();
        // An invalid address is warned about and dropped unless AllowInvalidEmails is set; a
        // dropped email is then handled like a missing one, while an empty email produces no
        // warning.
        if (!string.IsNullOrEmpty(email) && !CommonHelper.IsValidEmail(email) && !settings.AllowInvalidEmails)
        {
            await WarnAsync(context, $"Customer '{email}' is not a valid email. WooCommerce customer '{id}'.", WooEntityType.Customer, row.SourceKey);
            email = null;
        }

        var guestPlaceholder = string.IsNullOrEmpty(email);
        if (guestPlaceholder)
        {
            if (!settings.ImportCustomersWithoutEmailAsGuests)
            {
                return LoadResult.Skipped("Customer has no email and guest import is disabled.");
            }

            // A synthetic email built from the source id, e.g. id 42 gives "42@" followed by the
            // placeholder domain; guestPlaceholder stays true, so this customer later gets no
            // password recovery and skips the guest lookup.
            email = $"{id}@{WooCommerceMigrationDefaults.PlaceholderEmailDomain}";
        }

        var sourceDate = WooJson.Date(json, "date_modified_gmt") ?? WooJson.Date(json, "date_modified");
        // The hash of the raw staged JSON, together with sourceDate, is what ShouldUpdate compares
        // and what the final map save stores.
        var sourceHash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var customer = map == null ? null : await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        // A deleted customer is revived only when the plugin created it; otherwise the mapping is
        // ignored and the lookup falls through to email matching.
        if (customer?.Deleted == true && map?.CreatedByPlugin != true)
        {
            customer = null;
        }

        // Unchanged live customers are skipped; a deleted plugin-owned customer bypasses this
        // check so it gets restored below.
        if (customer != null && !customer.Deleted && !ShouldUpdate(context, map, sourceDate, sourceHash))
        {
            return LoadResult.Skipped(nopEntityId: customer.Id);
        }

        // Ownership defaults to true when there is no map row, and becomes false when the email
        // matches a customer that no map row points to.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        customer ??= await GetCustomerByEmailAsync(email);
        if (customer != null && map == null)
        {
            createdByPlugin = false;
        }

        // Only real emails are checked against a guest mapping whose slug is the email, and only a
        // live guest customer is reused, keeping that mapping's ownership.
        if (customer == null && !guestPlaceholder)
        {
            var guestMap = await _services.MapService.GetBySlugAsync(context.StoreId, WooEntityType.Customer, email);
            var existing = guestMap?.NopEntityId > 0 ? await _customerService.GetCustomerByIdAsync(guestMap.NopEntityId) : null;
            if (existing != null && !existing.Deleted && await _customerService.IsGuestAsync(existing))
            {
                customer = existing;
                createdByPlugin = guestMap!.CreatedByPlugin;
            }
        }

        if (customer?.Deleted == true)
        {
            customer.Deleted = false;
        }

        // isNew is true only when the map, email and guest lookups all failed.
        var isNew = customer == null;
        var now = DateTime.UtcNow;
        if (isNew)
        {
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Active = true,
                CreatedOnUtc = now,
                LastActivityDateUtc = now
            };
            // The bare customer is inserted first to obtain an Id, and the map row is saved right
            // away with ownership true so the next run finds this customer through the map.
            await _customerService.InsertCustomerAsync(customer!);
            await _services.MapService.SaveAsync(
                context.StoreId, WooEntityType.Customer, row.SourceKey, nameof(Customer), customer.Id, context.Run.Id, true, email);
        }

        var billing = WooJson.Get(json, "billing");
        var shipping = WooJson.Get(json, "shipping");
        var wpUsername = WooJson.Str(json, "username");
        var firstName = WooJson.Str(json, "first_name");
        var lastName = WooJson.Str(json, "last_name");
        // Name fallback order is the top-level names, then the billing names, then the WordPress
        // username as first name.
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName) && billing.HasValue)
        {
            firstName = WooJson.Str(billing.Value, "first_name");
            lastName = WooJson.Str(billing.Value, "last_name");
        }

        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
        {
            firstName = wpUsername;
        }

        // Profile fields are written only for new or plugin-owned customers, or when
        // OverwriteExisting is set; customers that existed before keep their data otherwise.
        if (isNew || createdByPlugin || settings.OverwriteExisting)
        {
            customer!.Email = CommonHelper.EnsureMaximumLength(email!, 1000);
            // A username is assigned only when none is set, preferring the WordPress username and
            // falling back to the email when that username is blank or belongs to another
            // customer.
            if (_customerSettings.UsernamesEnabled && string.IsNullOrEmpty(customer.Username))
            {
                var username = string.IsNullOrWhiteSpace(wpUsername) ? customer.Email : CommonHelper.EnsureMaximumLength(wpUsername.Trim(), 1000);
                var taken = await _customerService.GetCustomerByUsernameAsync(username);
                customer.Username = taken == null || taken.Id == customer.Id ? username : customer.Email;
            }

            customer.FirstName = CommonHelper.EnsureMaximumLength(firstName!, 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(lastName!, 1000);

            if (billing.HasValue)
            {
                var country = await _services.AddressHelper.GetCountryAsync(WooJson.Str(billing.Value, "country"));
                // The state is looked up only when the country resolved, and the same source value
                // is passed for both state arguments.
                var state = country == null ? null : await _services.AddressHelper.GetStateAsync(country.Id, WooJson.Str(billing.Value, "state"), WooJson.Str(billing.Value, "state"));
                customer.Company = WooJson.Str(billing.Value, "company");
                customer.StreetAddress = WooJson.Str(billing.Value, "address_1");
                customer.StreetAddress2 = WooJson.Str(billing.Value, "address_2");
                customer.City = WooJson.Str(billing.Value, "city");
                customer.ZipPostalCode = WooJson.Str(billing.Value, "postcode");
                // An unresolved country or state is stored as 0.
                customer.CountryId = country?.Id ?? 0;
                customer.StateProvinceId = state?.Id ?? 0;
                customer.Phone = WooJson.Str(billing.Value, "phone");
            }

            customer.AdminComment = $"WooCommerce customer {id}. Role: {WooJson.Str(json, "role")}. Username: {wpUsername}. paying_customer: {WooJson.Bool(json, "is_paying_customer")}" +
                                    (guestPlaceholder ? $"{Environment.NewLine}WooCommerce customer has no email address." : string.Empty);
        }

        // These fields are set regardless of ownership, and an existing RegisteredInStoreId is
        // kept.
        customer!.Active = true;
        customer.RegisteredInStoreId = customer.RegisteredInStoreId > 0 ? customer.RegisteredInStoreId : context.StoreId;
        customer.LastActivityDateUtc = sourceDate ?? now;
        if (isNew)
        {
            customer.CreatedOnUtc = WooJson.Date(json, "date_created") ?? now;
        }

        await _customerService.UpdateCustomerAsync(customer);

        var generatedPassword = false;
        // Every loaded customer gets the Registered role; a blank default role or one equal to
        // Registered is not added twice.
        await AddRoleAsync(customer, await GetOrCreateRoleAsync(context, NopCustomerDefaults.RegisteredRoleName, null));

        if (!string.IsNullOrWhiteSpace(settings.DefaultCustomerRoleSystemName) && !string.Equals(settings.DefaultCustomerRoleSystemName.Trim(), NopCustomerDefaults.RegisteredRoleName, StringComparison.OrdinalIgnoreCase))
        {
            await AddRoleAsync(customer, await GetOrCreateRoleAsync(context, settings.DefaultCustomerRoleSystemName, settings.DefaultCustomerRoleSystemName));
        }

        // A customer reused from a guest account loses the Guests role once it is registered, so
        // it does not hold both roles.
        var guestRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName) && await _customerService.IsRegisteredAsync(customer))
        {
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);
        }

        // Existing passwords are left untouched; a password is generated only for new customers or
        // for those without a current password.
        if (isNew || await _customerService.GetCurrentPasswordAsync(customer.Id) == null)
        {
            await SetPasswordAsync(context, customer);
            generatedPassword = true;
        }

        // Generated random passwords force a change at next login; fixed-password mode leaves the
        // flag alone.
        if (generatedPassword && settings.PasswordMode != PasswordMode.FixedPasswordFromSetting && !customer.MustChangePassword)
        {
            customer.MustChangePassword = true;
            await _customerService.UpdateCustomerAsync(customer);
        }

        if (!string.IsNullOrWhiteSpace(settings.ExtraCustomerRoleSystemName))
        {
            await AddRoleAsync(customer, await GetOrCreateRoleAsync(context, settings.ExtraCustomerRoleSystemName, settings.ExtraCustomerRoleSystemName));
        }

        var wpRole = WooJson.Str(json, "role");
        if (context.Settings.ImportWordPressRolesAsRoles && !string.IsNullOrWhiteSpace(wpRole))
        {
            // WordPress roles are imported under the configured prefix, e.g. "subscriber" becomes
            // the prefix followed by "subscriber".
            var role = WooCommerceMigrationDefaults.RolePrefix + wpRole.Trim();
            await AddRoleAsync(customer, await GetOrCreateRoleAsync(context, role, role));
        }

        // The address list is loaded once and shared by both SaveAddressAsync calls, which append
        // inserted addresses, so shipping can match a billing address inserted moments earlier.
        var existingAddresses = (await _customerService.GetAddressesByCustomerIdAsync(customer.Id)).ToList();
        var personName = $"{customer.FirstName} {customer.LastName}".Trim();
        var billingAddress = AddressHelper.IsEmpty(billing) ? null : await SaveAddressAsync(context, customer, $"{row.SourceKey}/billing", await _services.AddressHelper.BuildAsync(billing!.Value, customer.Email, personName, (key, message) => WarnOnceAsync(context, key, message)), existingAddresses);
        var shippingAddress = AddressHelper.IsEmpty(shipping) ? null : await _services.AddressHelper.BuildAsync(shipping!.Value, customer.Email, personName, (key, message) => WarnOnceAsync(context, key, message));
        // Equal billing and shipping collapse into one address, and no separate shipping map row
        // is saved in that case.
        if (shippingAddress != null && billingAddress != null && AddressHelper.AddressesEqual(billingAddress, shippingAddress))
        {
            shippingAddress = billingAddress;
        }
        else if (shippingAddress != null)
        {
            shippingAddress = await SaveAddressAsync(context, customer, $"{row.SourceKey}/shipping", shippingAddress, existingAddresses);
        }

        // Default addresses follow the ownership rule, or are filled when the customer has no
        // billing address; each side falls back to the other when only one exists.
        if ((billingAddress != null || shippingAddress != null) && (isNew || createdByPlugin || settings.OverwriteExisting || customer.BillingAddressId == null))
        {
            customer.BillingAddressId = (billingAddress ?? shippingAddress)!.Id;
            customer.ShippingAddressId = (shippingAddress ?? billingAddress)!.Id;
            await _customerService.UpdateCustomerAsync(customer);
        }

        // Password recovery is queued by tagging the customer with the run id, only for generated
        // passwords on real emails in the recovery mode, optionally limited to paying customers.
        if (generatedPassword && !guestPlaceholder && settings.PasswordMode == PasswordMode.RandomPasswordAndQueuePasswordRecovery &&
            (!settings.SendPasswordRecoveryOnlyToPayingCustomers || WooJson.Bool(json, "is_paying_customer")))
        {
            await _services.GenericAttributeService.SaveAttributeAsync(customer, WooCommerceMigrationDefaults.PasswordRecoveryPendingAttribute, context.Run.Id);
        }

        var details = new System.Text.Json.Nodes.JsonObject
        {
            ["role"] = wpRole,
            ["username"] = wpUsername,
            ["paying_customer"] = WooJson.Bool(json, "is_paying_customer"),
            ["guestPlaceholder"] = guestPlaceholder
        }.ToJsonString();
        // The final map save records ownership, the email slug, source date, content hash and a
        // JSON summary of role, username and flags for later runs.
        await _services.MapService.SaveAsync(
            context.StoreId, WooEntityType.Customer, row.SourceKey, nameof(Customer), customer.Id, context.Run.Id,
            createdByPlugin, customer.Email, 0, sourceDate, sourceHash, details);
        return isNew ? LoadResult.Inserted(customer.Id) : LoadResult.Updated(customer.Id);
    }

    /// <summary>
    /// Returns null for a blank system name, which AddRoleAsync ignores; roles are cached per
    /// migration context with case-insensitive keys after trimming and truncating to 255
    /// characters.
    /// </summary>
    public async Task<CustomerRole?> GetOrCreateRoleAsync(MigrationContext context, string? systemName, string? name)
    {
        if (string.IsNullOrWhiteSpace(systemName))
        {
            return null;
        }

        systemName = CommonHelper.EnsureMaximumLength(systemName.Trim(), 255);
        var roles = await context.GetOrAddAsync(
            "customerRoles", () => Task.FromResult(new Dictionary<string, CustomerRole>(StringComparer.OrdinalIgnoreCase)));
        if (roles.TryGetValue(systemName, out var cached))
        {
            return cached;
        }

        // A missing role is created as an active non-system role named after name, or after the
        // system name when name is null.
        var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName);
        if (role == null)
        {
            role = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name ?? systemName, 255),
                SystemName = systemName,
                Active = true,
                IsSystemRole = false
            };
            await _customerService.InsertCustomerRoleAsync(role);
        }

        roles[systemName] = role;
        return role;
    }

    protected async Task AddRoleAsync(Customer customer, CustomerRole? role)
    {
        // Adding is idempotent: a role the customer already holds is not mapped again.
        if (role == null || await _customerService.IsInCustomerRoleAsync(customer, role.SystemName))
        {
            return;
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
    }

    protected async Task SetPasswordAsync(MigrationContext context, Customer customer)
    {
        // The fixed password is used only in fixed mode with a non-empty setting; otherwise 24
        // random bytes are Base64-encoded into a 32-character password.
        var password = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting &&
                       !string.IsNullOrEmpty(context.Settings.FixedPassword)
            ? context.Settings.FixedPassword
            : Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));

        var passwordInfo = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The stored value follows the store's default format, and the hashed case creates a fresh
        // salt per password; any other format leaves Password unset.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                passwordInfo.Password = password;
                break;
            case PasswordFormat.Encrypted:
                passwordInfo.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(NopCustomerServicesDefaults.PasswordSaltKeySize);
                passwordInfo.PasswordSalt = saltKey;
                passwordInfo.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(passwordInfo);
    }

    /// <summary>
    /// Matches an existing address by its map key first and by equal content second, inserting and
    /// linking the built address only when neither matches; returns the address actually stored.
    /// </summary>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, Customer customer, string key, Address built, IList<Address> existing)
    {
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var address = map == null ? null : existing.FirstOrDefault(o => o.Id == map.NopEntityId);
        address ??= existing.FirstOrDefault(o => AddressHelper.AddressesEqual(o, built));
        var inserted = false;
        if (address == null)
        {
            inserted = true;
            await _addressService.InsertAddressAsync(built);
            await _customerService.InsertCustomerAddressAsync(customer, built);
            address = built;
            // Adding the inserted address to the shared list lets the caller's next
            // SaveAddressAsync call match it.
            existing.Add(address);
        }
        else if (map != null && !AddressHelper.AddressesEqual(address, built))
        {
            // Only a map-identified address whose content differs is overwritten field by field; a
            // content match is already equal and needs no update.
            address.FirstName = built.FirstName;
            address.LastName = built.LastName;
            address.Email = built.Email;
            address.Company = built.Company;
            address.CountryId = built.CountryId;
            address.StateProvinceId = built.StateProvinceId;
            address.County = built.County;
            address.City = built.City;
            address.Address1 = built.Address1;
            address.Address2 = built.Address2;
            address.ZipPostalCode = built.ZipPostalCode;
            address.PhoneNumber = built.PhoneNumber;
            await _addressService.UpdateAddressAsync(address);
        }

        // The address map row keeps existing ownership or marks plugin ownership when inserted,
        // and references the customer id as parent.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.CustomerAddress, key, nameof(Address), address.Id, context.Run.Id, map?.CreatedByPlugin ?? inserted, null, customer.Id);
        return address;
    }
}
