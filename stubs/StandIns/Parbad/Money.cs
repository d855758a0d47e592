// Stand-in for the Parbad online-payment package: the Money amount type (namespace Parbad).
namespace Parbad;

/// <summary>An amount in the gateway's unit (Rials for ZarinPal).</summary>
public readonly struct Money
{
    public Money(decimal value)
    {
        Value = value;
    }

    public decimal Value { get; }

    public static implicit operator Money(decimal value) => new(value);

    public static implicit operator Money(long value) => new(value);
}
