// Stand-in for nopCommerce's message template and e-mail account services: stored templates and accounts.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

public partial interface IMessageTemplateService
{
    Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
}

public partial interface IEmailAccountService
{
    Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
    Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
}

/// <summary>Templates are not limited to stores here: every store sees every template</summary>
public partial class MessageTemplateService : IMessageTemplateService
{
    protected readonly IRepository<MessageTemplate> _messageTemplateRepository;

    public MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository)
    {
        _messageTemplateRepository = messageTemplateRepository;
    }

    /// <summary>
    /// storeId is never read here; nopCommerce keeps only the templates that are mapped to the
    /// given store or not limited to stores.
    /// </summary>
    public virtual async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null) =>
        await _messageTemplateRepository.Table.Where(mt => mt.Name == messageTemplateName).OrderBy(mt => mt.Id).ToListAsync();
}

public partial class EmailAccountService : IEmailAccountService
{
    protected readonly IRepository<EmailAccount> _emailAccountRepository;

    public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
    {
        _emailAccountRepository = emailAccountRepository;
    }

    public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

    public virtual async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
        await _emailAccountRepository.Table.OrderBy(ea => ea.Id).ToListAsync();
}
