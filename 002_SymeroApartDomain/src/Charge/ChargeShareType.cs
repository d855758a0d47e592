namespace Symero.Apart.Domain.Charge;

public enum ChargeShareType
{
    UnitBasedCharge = 0
}
