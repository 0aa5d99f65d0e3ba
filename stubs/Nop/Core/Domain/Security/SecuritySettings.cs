// Stand-in for nopCommerce's Nop.Core.Domain.Security.SecuritySettings: the key text encryption uses.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Security;

public partial class SecuritySettings : ISettings
{
    public string EncryptionKey { get; set; }
}
