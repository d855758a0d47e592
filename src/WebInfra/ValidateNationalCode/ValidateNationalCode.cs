namespace Symero.Apart.WebInfra.ValidateNationalCode;

public class ValidateNationalCode
{
    // Iranian national code: ten ASCII digits, not all the same, with a mod-11 check digit.
    // Callers store the value they passed, so padded or non-ASCII input is rejected, not trimmed.
    public static bool NationalCode(string code)
    {
        if (code is null || code.Length != 10)
            return false;

        foreach (var c in code)
        {
            if (c < '0' || c > '9')
                return false;
        }

        if (code.All(c => c == code[0]))
            return false;

        var sum = 0;
        for (var i = 0; i < 9; i++)
            sum += (code[i] - '0') * (10 - i);

        var remainder = sum % 11;
        var check = code[9] - '0';

        return remainder < 2 ? check == remainder : check == 11 - remainder;
    }
}
