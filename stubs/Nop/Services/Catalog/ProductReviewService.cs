// Stand-in for nopCommerce's product review service: reviews and the rating totals kept on their product.
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductReviewService
{
    Task<ProductReview> GetProductReviewByIdAsync(int productReviewId);
    Task InsertProductReviewAsync(ProductReview productReview);
    Task UpdateProductReviewAsync(ProductReview productReview);
    Task UpdateProductReviewTotalsAsync(Product product);
}

public partial class ProductReviewService : IProductReviewService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductReview> _productReviewRepository;

    public ProductReviewService(IRepository<Product> productRepository, IRepository<ProductReview> productReviewRepository)
    {
        _productRepository = productRepository;
        _productReviewRepository = productReviewRepository;
    }

    public virtual Task<ProductReview> GetProductReviewByIdAsync(int productReviewId) => _productReviewRepository.GetByIdAsync(productReviewId);

    public virtual Task InsertProductReviewAsync(ProductReview productReview) => _productReviewRepository.InsertAsync(productReview);

    public virtual Task UpdateProductReviewAsync(ProductReview productReview) => _productReviewRepository.UpdateAsync(productReview);

    /// <summary>Recounts the product's approved and not approved reviews and rating sums</summary>
    public virtual async Task UpdateProductReviewTotalsAsync(Product product)
    {
        var reviews = await _productReviewRepository.Table.Where(r => r.ProductId == product.Id).ToListAsync();

        product.ApprovedTotalReviews = reviews.Count(r => r.IsApproved);
        product.ApprovedRatingSum = reviews.Where(r => r.IsApproved).Sum(r => r.Rating);
        product.NotApprovedTotalReviews = reviews.Count(r => !r.IsApproved);
        product.NotApprovedRatingSum = reviews.Where(r => !r.IsApproved).Sum(r => r.Rating);

        await _productRepository.UpdateAsync(product);
    }
}
