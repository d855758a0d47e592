using System.Numerics;
using System.Text.RegularExpressions;

namespace Symero.Apart.WebInfra.ValidateNationalCode;

public static class ValidateBankOperation
{
    /// <summary>
    /// A 16-digit card number whose last digit is its Luhn check digit.
    /// </summary>
    public static bool ValidateBankCard(string cardNumber)
    {
        if (cardNumber == null || !Regex.IsMatch(cardNumber, "^[0-9]{16}$"))
            return false;

        var sum = 0;
        for (var i = 0; i < 16; i++)
        {
            var digit = cardNumber[i] - '0';
            if (i % 2 == 0)
                digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
            sum += digit;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// An Iranian IBAN ("IR" and 24 digits) that passes the ISO 13616 mod-97 check.
    /// </summary>
    public static bool ValidateIBAN(string iban)
    {
        if (iban == null || !Regex.IsMatch(iban, "^IR[0-9]{24}$"))
            return false;

        // "IR" moves behind the digits and becomes 1827 (I = 18, R = 27).
        return BigInteger.Parse(iban.Substring(4) + "1827" + iban.Substring(2, 2)) % 97 == 1;
    }
}
