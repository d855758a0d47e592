/*
 * Exposes read-only HTTP endpoints for products and product categories. Each action queries a
 * repository's TableNoTracking source, keeps only rows whose IsDeleted is false, and returns the
 * result with a 200 response. Single-item lookups throw NotFoundException when nothing matches.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Product;
using WebFramework.Api;
using Asp.Versioning;

namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class ProductController : BaseController
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;

        public ProductController(IRepository<Product> productRepository, IRepository<ProductCategory> productCategoryRepository)
        {
            _productRepository = productRepository;
            _productCategoryRepository = productCategoryRepository;
        }

        [HttpGet("")]
        public virtual async Task<ActionResult> Get(CancellationToken cancellationToken)
        {
            // Include loads each product's ProductCategory in the same query, so the response
            // carries the category.
            var products = await _productRepository.TableNoTracking.Where(p => p.IsDeleted == false).Include(p=>p.ProductCategory).ToListAsync(cancellationToken);

            return Ok(products);
        }

        [HttpGet("{id}")]
        public virtual async Task<ActionResult> GetAsync([FromRoute] Guid id, CancellationToken cancellationToken)
        {
            // A soft-deleted product fails the IsDeleted check, so it raises the same not-found
            // error as an unknown id.
            var product = await _productRepository.TableNoTracking.Where(p => p.Id==id && p.IsDeleted==false).Include(p=>p.ProductCategory).FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException(Translate.invalid_product_id);

            return Ok(product);
        }

        [HttpGet("Types/{name}")]
        public virtual async Task<ActionResult> GetTypeProductAsync([FromRoute] string name, CancellationToken cancellationToken)
        {
            // The name must match exactly. If several products share it, the first row returned
            // wins, and ProductCategory is not included here.
            var product = await _productRepository.TableNoTracking.Where(p => p.Name == name && p.IsDeleted == false).FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException(Translate.invalid_product_id);

            return Ok(product);
        }

        [HttpGet("category")]
        public virtual async Task<ActionResult> GetCategories(CancellationToken cancellationToken)
        {
            // Categories use the same soft-delete filter as products.
            var productCategories = await _productCategoryRepository.TableNoTracking.Where(p=>p.IsDeleted==false).ToListAsync(cancellationToken);

            return Ok(productCategories);
        }


    }
}
