/*
 * Sends queued password recovery mails to migrated customers in bounded batches, driven by pending
 * generic attributes stored under the Customer key group. SendPendingAsync reads the oldest
 * pending rows by Id, checks that an active recovery template exists, then handles each customer
 * in turn: it sends if eligible and unsent, and removes the pending row. A failure for one
 * customer is counted inside that row's value by GetFailures and a rewrite, so a bad account is
 * retried a limited number of times.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Queued, rate limited replacement for Woo's native password reset mail. During
/// the bulk import migrated accounts are marked as pending; this service sends the
/// nopCommerce password recovery mail for up to the batch size accounts, leaving the
/// rest pending for subsequent ticks of the scheduled task.
/// </summary>
public class PasswordRecoveryService
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILogger _logger;
    protected readonly IMessageTemplateService _messageTemplateService;
    /// <summary>
    /// Queried directly so that pending rows can be found across all customers in one ordered
    /// query, rather than looked up one entity at a time.
    /// </summary>
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IStoreContext _storeContext;
    protected readonly IWorkflowMessageService _workflowMessageService;

    /// <summary>
    /// Failed send attempts after which a pending account is given up on.
    /// </summary>
    protected const int MaxFailures = 2;

    #endregion

    #region Ctor

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IMessageTemplateService messageTemplateService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IStoreContext storeContext,
        IWorkflowMessageService workflowMessageService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _messageTemplateService = messageTemplateService;
        _genericAttributeRepository = genericAttributeRepository;
        _storeContext = storeContext;
        _workflowMessageService = workflowMessageService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Reads the failure counter stored after the last '|' in a pending value: "x|1" gives 1, while
    /// "x", "x|abc" or null give 0.
    /// </summary>
    protected static int GetFailures(string? value)
    {
        //no stored value has no separator either, hence -1
        var separator = value?.LastIndexOf('|') ?? -1;

        return separator >= 0 && int.TryParse(value![(separator + 1)..], out var failures) ? failures : 0;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns how many recovery mails were queued in this call; rows that are skipped or removed
    /// without sending are not counted.
    /// </summary>
    public virtual async Task<int> SendPendingAsync(int batchSize)
    {
        var key = WooCommerceMigrationDefaults.PasswordRecoveryPendingAttribute;

        const string keyGroup = nameof(Customer);

        // Rows are taken oldest first by Id, and a batch size of zero or below still takes one
        // row, so each tick makes progress.
        var pending = await (from ga in _genericAttributeRepository.Table
                where ga.KeyGroup == keyGroup && ga.Key == key
                orderby ga.Id
            select ga
        ).Take(Math.Max(1, batchSize)).ToListAsync();

        if (!pending.Any())
            return 0;

        var store = await _storeContext.GetCurrentStoreAsync();
        var messageTemplates =
            await _messageTemplateService.GetMessageTemplatesByNameAsync(MessageTemplateSystemNames.CustomerPasswordRecoveryMessage, store.Id);

        // Returning here leaves every fetched row pending, so the batch is retried once a template
        // is activated.
        if (!messageTemplates.Any(template => template.IsActive))
        {
            //no active password recovery template, sending would fail for every tick
            await _logger.WarningAsync($"{WooCommerceMigrationDefaults.SystemName} - Skipping pending password recovery mails. " +
                $"Message template '{MessageTemplateSystemNames.CustomerPasswordRecoveryMessage}' is missing or inactive.");

            return 0;
        }

        // Fallback for customers without a language of their own: the first language returned, or
        // 0 when there is none.
        var languageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
        var count = 0;

        foreach (var attribute in pending)
        {
            Customer? customer = null;

            try
            {
                customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);

                // Only active, non-deleted customers with a real address are mailed; for example,
                // an address ending in "@" plus the placeholder domain, in any letter case, is
                // skipped and its row is still removed below.
                if (customer is { Deleted: false, Active: true } &&
                    !string.IsNullOrEmpty(customer.Email) &&
                    !customer.Email.EndsWith(string.Concat('@', WooCommerceMigrationDefaults.PlaceholderEmailDomain), StringComparison.OrdinalIgnoreCase))
                {
                    //a mail already sent for this account is not sent again
                    var lastSent = await _genericAttributeService
                        .GetAttributeAsync<DateTime?>(customer, WooCommerceMigrationDefaults.PasswordRecoverySentAttribute);

                    if (lastSent == null)
                    {
                        // The token and its generation date are stored before queuing, so the
                        // recovery mail can carry a fresh token.
                        await _genericAttributeService.SaveAttributeAsync(customer,
                            NopCustomerDefaults.PasswordRecoveryTokenAttribute, Guid.NewGuid().ToString());

                        await _genericAttributeService.SaveAttributeAsync(customer,
                            NopCustomerDefaults.PasswordRecoveryTokenDateGeneratedAttribute, DateTime.UtcNow);

                        var queued = await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer,
                            customer.LanguageId ?? languageId);

                        // The current row is not deleted on this path, so this customer is retried
                        // with the rest on a later tick.
                        if (!queued.Any())
                        {
                            await _logger.WarningAsync($"{WooCommerceMigrationDefaults.SystemName} - Skipping pending password recovery mails. " +
                                $"Message template '{MessageTemplateSystemNames.CustomerPasswordRecoveryMessage}' did not queue a mail for '{customer.Email}'.");

                            //nothing gets queued, the remaining accounts stay pending
                            return count;
                        }

                        // The sent stamp is written only after a mail is queued, so any other
                        // pending row for the same customer is removed without a second mail.
                        await _genericAttributeService.SaveAttributeAsync(customer,
                            WooCommerceMigrationDefaults.PasswordRecoverySentAttribute, DateTime.UtcNow);

                        count++;
                    }
                }

                //no longer pending, it was sent now or before, or the customer is gone, inactive or carries a placeholder address
                await _genericAttributeService.DeleteAttributeAsync(attribute);
            }
            catch (Exception exception)
            {
                // One more than the count already stored in this row; a first failure on a value
                // with no counter gives 1.
                var failures = GetFailures(attribute.Value) + 1;

                await _logger.ErrorAsync($"{WooCommerceMigrationDefaults.SystemName} - Password recovery mail failed for " +
                    $"'{customer?.Email ?? attribute.EntityId.ToString()}' (attempt {failures} of {MaxFailures}): {exception.Message}", exception);

                //the pending attribute carries the failure counter next to its value
                try
                {
                    // With MaxFailures at 2, a row that already holds "|1" reaches 2 here and is
                    // dropped, so each account gets one retry.
                    if (failures >= MaxFailures)
                    {
                        //permanent failure, give up rather than retry on every task interval
                        await _genericAttributeService.DeleteAttributeAsync(attribute);
                    }
                    else
                    {
                        // The text before the first '|' is kept and the counter replaced, so "x|1"
                        // would become "x|2" rather than growing a chain of suffixes.
                        attribute.Value = $"{attribute.Value?.Split('|')[0] ?? string.Empty}|{failures}";

                        await _genericAttributeService.UpdateAttributeAsync(attribute);
                    }
                }
                catch (Exception exception2)
                {
                    // This catch keeps a failed attribute write from stopping the loop; the row
                    // keeps its previous value and is tried again on a later tick.
                    await _logger.ErrorAsync($"{WooCommerceMigrationDefaults.SystemName} - Could not update the pending password recovery attribute of customer {attribute.EntityId}: {exception2.Message}", exception2);
                }
            }
        }

        return count;
    }

    #endregion
}
