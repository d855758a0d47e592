// Stand-in for the Parbad online-payment package: the Money amount type (namespace Parbad).
namespace Parbad;

/// <summary>An amount in the gateway's unit (Rials for ZarinPal).</summary>
public readonly struct Money : IEquatable<Money>
{
    public Money(decimal value)
    {
        Value = value;
    }

    public decimal Value { get; }

    public static implicit operator Money(decimal value) => new(value);

    public static implicit operator Money(long value) => new(value);

    public bool Equals(Money other) => Value == other.Value;

    public override bool Equals(object obj) => obj is Money other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
