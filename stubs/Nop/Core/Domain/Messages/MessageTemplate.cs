// Stand-in for nopCommerce's message templates (Nop.Core.Domain.Messages): a template and the system names of the ones in use.
namespace Nop.Core.Domain.Messages;

public partial class MessageTemplate : BaseEntity
{
    public string Name { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsActive { get; set; }
    public int EmailAccountId { get; set; }
}

public static partial class MessageTemplateSystemNames
{
    public const string CustomerPasswordRecoveryMessage = "Customer.PasswordRecovery";
}
