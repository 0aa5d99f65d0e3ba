// Stand-in for nopCommerce's Nop.Core.Domain.News.NewsComment: a comment on a news item (named by the plug-in only).
namespace Nop.Core.Domain.News;

public partial class NewsComment : BaseEntity
{
}
