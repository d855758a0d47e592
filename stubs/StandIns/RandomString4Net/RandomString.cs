// Stand-in for the RandomString4Net package: random strings drawn from a character set.
using System.Security.Cryptography;

namespace RandomString4Net;

public enum Types
{
    ALPHABET_UPPERCASE
}

public static class RandomString
{
    public static string GetString(Types types, int length)
    {
        const string alphabetUppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        return RandomNumberGenerator.GetString(alphabetUppercase, length);
    }
}
