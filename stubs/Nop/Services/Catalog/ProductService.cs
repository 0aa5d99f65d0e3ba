// Stand-in for nopCommerce's product service: products, stock, tier prices, pictures, linked products and discounts, stored through repositories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task UpdateProductAsync(Product product);
    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<TierPrice> GetTierPriceByIdAsync(int tierPriceId);
    Task InsertTierPriceAsync(TierPrice tierPrice);
    Task UpdateTierPriceAsync(TierPrice tierPrice);
    Task DeleteTierPriceAsync(TierPrice tierPrice);
    Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId);
    Task InsertProductPictureAsync(ProductPicture productPicture);
    Task UpdateProductPictureAsync(ProductPicture productPicture);
    Task DeleteProductPictureAsync(ProductPicture productPicture);
    Task<IList<RelatedProduct>> GetRelatedProductsByProductId1Async(int productId1, bool showHidden = false);
    RelatedProduct FindRelatedProduct(IList<RelatedProduct> source, int productId1, int productId2);
    Task InsertRelatedProductAsync(RelatedProduct relatedProduct);
    Task<IList<CrossSellProduct>> GetCrossSellProductsByProductId1Async(int productId1, bool showHidden = false);
    CrossSellProduct FindCrossSellProduct(IList<CrossSellProduct> source, int productId1, int productId2);
    Task InsertCrossSellProductAsync(CrossSellProduct crossSellProduct);
    Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId);
    Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping);
}

public partial class ProductService : IProductService
{
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IRepository<CrossSellProduct> _crossSellProductRepository;
    protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductPicture> _productPictureRepository;
    protected readonly IRepository<RelatedProduct> _relatedProductRepository;
    protected readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;
    protected readonly IRepository<TierPrice> _tierPriceRepository;

    public ProductService(IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IRepository<CrossSellProduct> crossSellProductRepository,
        IRepository<DiscountProductMapping> discountProductMappingRepository,
        IRepository<Product> productRepository,
        IRepository<ProductPicture> productPictureRepository,
        IRepository<RelatedProduct> relatedProductRepository,
        IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
        IRepository<TierPrice> tierPriceRepository)
    {
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _crossSellProductRepository = crossSellProductRepository;
        _discountProductMappingRepository = discountProductMappingRepository;
        _productRepository = productRepository;
        _productPictureRepository = productPictureRepository;
        _relatedProductRepository = relatedProductRepository;
        _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        _tierPriceRepository = tierPriceRepository;
    }

    #region Products

    public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    public virtual Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return Task.FromResult<Product>(null);

        sku = sku.Trim();
        return _productRepository.Table.Where(p => !p.Deleted && p.Sku == sku).OrderBy(p => p.Id).FirstOrDefaultAsync();
    }

    public virtual Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

    public virtual Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

    #endregion

    #region Inventory

    public virtual Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity,
        int warehouseId = 0, string message = "", int? combinationId = null)
    {
        if (quantityAdjustment == 0)
            return Task.CompletedTask;

        return _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        if (quantityToChange == 0)
            return;

        // Only the product's own StockQuantity or the matching combination's changes here.
        // nopCommerce also handles stock spread over multiple warehouses, runs low-stock actions
        // such as disabling the buy button or unpublishing, and adjusts products tied to attribute
        // values.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
        {
            product.StockQuantity += quantityToChange;
            await UpdateProductAsync(product);
            await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
        }
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
        {
            var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
            if (combination == null)
                return;

            combination.StockQuantity += quantityToChange;
            await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, message: message, combinationId: combination.Id);
        }
    }

    #endregion

    #region Tier prices

    public virtual Task<TierPrice> GetTierPriceByIdAsync(int tierPriceId) => _tierPriceRepository.GetByIdAsync(tierPriceId);

    public virtual Task InsertTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.InsertAsync(tierPrice);

    public virtual Task UpdateTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.UpdateAsync(tierPrice);

    public virtual Task DeleteTierPriceAsync(TierPrice tierPrice) => _tierPriceRepository.DeleteAsync(tierPrice);

    #endregion

    #region Pictures

    public virtual async Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId) =>
        await _productPictureRepository.Table.Where(pp => pp.ProductId == productId).OrderBy(pp => pp.DisplayOrder).ThenBy(pp => pp.Id).ToListAsync();

    public virtual Task InsertProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.InsertAsync(productPicture);

    public virtual Task UpdateProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.UpdateAsync(productPicture);

    public virtual Task DeleteProductPictureAsync(ProductPicture productPicture) => _productPictureRepository.DeleteAsync(productPicture);

    #endregion

    #region Related and cross-sell products

    public virtual async Task<IList<RelatedProduct>> GetRelatedProductsByProductId1Async(int productId1, bool showHidden = false)
    {
        return await (from rp in _relatedProductRepository.Table
                      join p in _productRepository.Table on rp.ProductId2 equals p.Id
                      where rp.ProductId1 == productId1 && !p.Deleted && (showHidden || p.Published)
                      orderby rp.DisplayOrder, rp.Id
                      select rp).ToListAsync();
    }

    public virtual RelatedProduct FindRelatedProduct(IList<RelatedProduct> source, int productId1, int productId2) =>
        source.FirstOrDefault(rp => rp.ProductId1 == productId1 && rp.ProductId2 == productId2);

    public virtual Task InsertRelatedProductAsync(RelatedProduct relatedProduct) => _relatedProductRepository.InsertAsync(relatedProduct);

    public virtual async Task<IList<CrossSellProduct>> GetCrossSellProductsByProductId1Async(int productId1, bool showHidden = false)
    {
        return await (from csp in _crossSellProductRepository.Table
                      join p in _productRepository.Table on csp.ProductId2 equals p.Id
                      where csp.ProductId1 == productId1 && !p.Deleted && (showHidden || p.Published)
                      orderby csp.Id
                      select csp).ToListAsync();
    }

    public virtual CrossSellProduct FindCrossSellProduct(IList<CrossSellProduct> source, int productId1, int productId2) =>
        source.FirstOrDefault(csp => csp.ProductId1 == productId1 && csp.ProductId2 == productId2);

    public virtual Task InsertCrossSellProductAsync(CrossSellProduct crossSellProduct) => _crossSellProductRepository.InsertAsync(crossSellProduct);

    #endregion

    #region Discounts

    public virtual Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId) =>
        _discountProductMappingRepository.Table.FirstOrDefaultAsync(m => m.EntityId == productId && m.DiscountId == discountId);

    public virtual Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping) =>
        _discountProductMappingRepository.InsertAsync(discountProductMapping);

    #endregion
}
