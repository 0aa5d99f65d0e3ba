// Stand-in for nopCommerce's blog service: blog posts and comments stored through repositories.
using System.Threading.Tasks;
using Nop.Core.Domain.Blogs;
using Nop.Data;

namespace Nop.Services.Blogs;

public partial interface IBlogService
{
    Task<BlogPost> GetBlogPostByIdAsync(int blogPostId);
    Task InsertBlogPostAsync(BlogPost blogPost);
    Task UpdateBlogPostAsync(BlogPost blogPost);
    Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId);
    Task InsertBlogCommentAsync(BlogComment blogComment);
    Task UpdateBlogCommentAsync(BlogComment blogComment);
}

public partial class BlogService : IBlogService
{
    protected readonly IRepository<BlogComment> _blogCommentRepository;
    protected readonly IRepository<BlogPost> _blogPostRepository;

    public BlogService(IRepository<BlogComment> blogCommentRepository, IRepository<BlogPost> blogPostRepository)
    {
        _blogCommentRepository = blogCommentRepository;
        _blogPostRepository = blogPostRepository;
    }

    public virtual Task<BlogPost> GetBlogPostByIdAsync(int blogPostId) => _blogPostRepository.GetByIdAsync(blogPostId);

    public virtual Task InsertBlogPostAsync(BlogPost blogPost) => _blogPostRepository.InsertAsync(blogPost);

    public virtual Task UpdateBlogPostAsync(BlogPost blogPost) => _blogPostRepository.UpdateAsync(blogPost);

    public virtual Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId) => _blogCommentRepository.GetByIdAsync(blogCommentId);

    public virtual Task InsertBlogCommentAsync(BlogComment blogComment) => _blogCommentRepository.InsertAsync(blogComment);

    public virtual Task UpdateBlogCommentAsync(BlogComment blogComment) => _blogCommentRepository.UpdateAsync(blogComment);
}
