// Stand-in for nopCommerce's Nop.Core.Domain.Messages.QueuedEmail: an e-mail waiting to be sent.
using System;

namespace Nop.Core.Domain.Messages;

public partial class QueuedEmail : BaseEntity
{
    public string From { get; set; }
    public string FromName { get; set; }
    public string To { get; set; }
    public string ToName { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public int EmailAccountId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
