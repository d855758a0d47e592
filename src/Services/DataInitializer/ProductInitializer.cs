using Common;
using Services.DataInitializer;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Product;

namespace Symero.Apart.Services.DataInitializer;

/// <summary>
/// Seeds what the API sells, one category per kind: the Inax services (bought for the amount the
/// buyer gives) and the SMS plans (price, message count, months valid). Seeds nothing once any
/// product exists.
/// </summary>
public class ProductInitializer : IDataInitializer, ITransientDependency
{
    private readonly IRepository<Product> _productRepository;

    public ProductInitializer(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public async Task InitializeData()
    {
        if (_productRepository.Table.Any())
            return;

        var inax = new ProductCategory();
        var sms = new ProductCategory();
        await _productRepository.AddRangeAsync(
        [
            new Product { Name = nameof(ProductType.PayBill), Desc = "پرداخت قبض", Type = ProductType.PayBill, ProductCategory = inax },
            new Product { Name = nameof(ProductType.BuyInterneCharge), Desc = "خرید بسته اینترنت", Type = ProductType.BuyInterneCharge, ProductCategory = inax },
            new Product { Name = nameof(ProductType.BuyDirectCharge), Desc = "خرید شارژ مستقیم", Type = ProductType.BuyDirectCharge, ProductCategory = inax },
            new Product { Name = "بسته پیامکی ۱۰۰ تایی", Desc = "۱۰۰ پیامک، سه ماهه", Type = ProductType.Sms, Price = 50000, Count = 100, Deadline = 3, ProductCategory = sms },
            new Product { Name = "بسته پیامکی ۵۰۰ تایی", Desc = "۵۰۰ پیامک، شش ماهه", Type = ProductType.Sms, Price = 200000, Count = 500, Deadline = 6, ProductCategory = sms },
            new Product { Name = "بسته پیامکی ۱۰۰۰ تایی", Desc = "۱۰۰۰ پیامک، یک ساله", Type = ProductType.Sms, Price = 350000, Count = 1000, Deadline = 12, ProductCategory = sms },
        ]);
    }
}
