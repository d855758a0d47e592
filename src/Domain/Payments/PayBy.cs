/*
 * Ways a payment can be settled; None, zero, is the default value.
 */
namespace Symero.Apart.Domain.Payments;

public enum PayBy
{
    None = 0,
    Owner = 1,
    Online = 2,
    Cash = 3,
    Credit = 4,
    Automatic = 5,
    Parbad = 6,
    Shetab = 7,
    City = 8
}
