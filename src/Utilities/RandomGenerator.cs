using System.Security.Cryptography;

namespace Symero.Apart.Utilities.Utilities;

public static class RandomGenerator
{
    // Both bounds are inclusive: Generate(100000, 999999) gives a six-digit number.
    public static int Generate(int min, int max) => RandomNumberGenerator.GetInt32(min, max + 1);
}
