/*
 * Kinds of product, each with an explicit numeric value.
 */
namespace Symero.Apart.Domain.Product;

public enum ProductType
{
    Sms = 0,
    PayBill = 1,
    BuyInterneCharge = 2,
    BuyDirectCharge = 3
}
