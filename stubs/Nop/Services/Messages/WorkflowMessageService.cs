// Stand-in for nopCommerce's workflow message service: queues the password recovery e-mail from its message template,
// replacing the tokens %Store.Name%, %Store.URL%, %Customer.Email%, %Customer.Username%, %Customer.FullName%,
// %Customer.PasswordRecoveryURL% plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Services.Messages;

public partial interface IWorkflowMessageService
{
    /// <returns>Ids of the queued e-mails (none when no active template or sender account exists)</returns>
    Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId);
}

public partial class WorkflowMessageService : IWorkflowMessageService
{
    protected readonly EmailAccountSettings _emailAccountSettings;
    protected readonly IEmailAccountService _emailAccountService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IMessageTemplateService _messageTemplateService;
    protected readonly IRepository<QueuedEmail> _queuedEmailRepository;
    protected readonly IStoreContext _storeContext;

    public WorkflowMessageService(EmailAccountSettings emailAccountSettings,
        IEmailAccountService emailAccountService,
        IGenericAttributeService genericAttributeService,
        IMessageTemplateService messageTemplateService,
        IRepository<QueuedEmail> queuedEmailRepository,
        IStoreContext storeContext)
    {
        _emailAccountSettings = emailAccountSettings;
        _emailAccountService = emailAccountService;
        _genericAttributeService = genericAttributeService;
        _messageTemplateService = messageTemplateService;
        _queuedEmailRepository = queuedEmailRepository;
        _storeContext = storeContext;
    }

    /// <summary>Templates are not translated here, so every language gets the template's own text</summary>
    public virtual async Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var templates = (await _messageTemplateService.GetMessageTemplatesByNameAsync(MessageTemplateSystemNames.CustomerPasswordRecoveryMessage, store.Id))
            .Where(template => template.IsActive).ToList();
        if (!templates.Any())
            return new List<int>();

        var storeUrl = (store.Url ?? string.Empty).TrimEnd('/') + "/";
        var token = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute);
        var fullName = $"{customer.FirstName} {customer.LastName}".Trim();
        var tokens = new Dictionary<string, string>
        {
            ["%Store.Name%"] = store.Name,
            ["%Store.URL%"] = storeUrl,
            ["%Customer.Email%"] = customer.Email,
            ["%Customer.Username%"] = customer.Username,
            ["%Customer.FullName%"] = fullName,
            ["%Customer.PasswordRecoveryURL%"] =
                $"{storeUrl}passwordrecovery/confirm?token={Uri.EscapeDataString(token ?? string.Empty)}&guid={customer.CustomerGuid}"
        };
        // Values are inserted unencoded in both subject and body here, while nopCommerce's
        // tokenizer HTML-encodes token values in the body.
        string Replace(string text) => tokens.Aggregate(text ?? string.Empty, (result, pair) => result.Replace(pair.Key, pair.Value ?? string.Empty));

        var ids = new List<int>();
        foreach (var template in templates)
        {
            var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(template.EmailAccountId)
                ?? await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();
            if (emailAccount == null)
                continue;

            // Here the template's BCC addresses, attached download and send delay are not carried
            // over and no priority is set, while nopCommerce copies them and queues with high
            // priority.
            var email = new QueuedEmail
            {
                From = emailAccount.Email,
                FromName = emailAccount.DisplayName,
                To = customer.Email,
                ToName = fullName,
                Subject = Replace(template.Subject),
                Body = Replace(template.Body),
                EmailAccountId = emailAccount.Id,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _queuedEmailRepository.InsertAsync(email);
            ids.Add(email.Id);
        }

        return ids;
    }
}
