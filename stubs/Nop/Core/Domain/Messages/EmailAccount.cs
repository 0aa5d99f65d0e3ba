// Stand-in for nopCommerce's e-mail accounts (Nop.Core.Domain.Messages): an account mail is sent from, and which one is the default.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Messages;

public partial class EmailAccount : BaseEntity
{
    public string Email { get; set; }
    public string DisplayName { get; set; }
}

public partial class EmailAccountSettings : ISettings
{
    public int DefaultEmailAccountId { get; set; }
}
