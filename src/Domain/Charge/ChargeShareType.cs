/*
 * Holds the string value used for a unit-based charge share type.
 */
namespace Symero.Apart.Domain.Charge;

public class ChargeShareType
{
    public const string UnitBasedCharge = "private";
}
