// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.ProductReview: a customer's review of a product.
using System;

namespace Nop.Core.Domain.Catalog;

public partial class ProductReview : BaseEntity
{
    /// <summary>
    /// Unlike nopCommerce's ProductReview, this stub has no ReplyText.
    /// </summary>
    public int CustomerId { get; set; }
    public int ProductId { get; set; }
    public int StoreId { get; set; }
    public bool IsApproved { get; set; }
    public string Title { get; set; }
    public string ReviewText { get; set; }
    public int Rating { get; set; }
    public int HelpfulYesTotal { get; set; }
    public int HelpfulNoTotal { get; set; }
    public bool CustomerNotifiedOfReply { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
