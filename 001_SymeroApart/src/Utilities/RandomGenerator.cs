using System.Security.Cryptography;

namespace Symero.Apart.Utilities.Utilities;

public static class RandomGenerator
{
    // Both bounds are inclusive: Generate(100000, 999999) gives a six-digit number.
    public static int Generate(int min, int max)
    {
        if (min > max)
            throw new ArgumentOutOfRangeException(nameof(min), "min must not be greater than max");

        if (max < int.MaxValue)
            return RandomNumberGenerator.GetInt32(min, max + 1);

        if (min > int.MinValue)
            return RandomNumberGenerator.GetInt32(min - 1, max) + 1;

        Span<byte> bytes = stackalloc byte[4];
        RandomNumberGenerator.Fill(bytes);
        return BitConverter.ToInt32(bytes);
    }
}
