// Stand-in for the Inax web service: reads an Iranian utility bill from its bill id (شناسه قبض) and payment id (شناسه پرداخت).
namespace StandInServer;

/// <summary>
/// Bill id: 6 to 13 digits; the last digit checks the others, the one before it is the bill type
/// (1 water, 2 electricity, 3 gas, 4 fixed phone, 5 mobile, 6 municipality, 8 tax, 9 traffic fines).
/// Payment id: 6 to 13 digits = amount in thousands of Rials, then year digit, two period digits,
/// and two check digits: the first checks the payment id's digits before it, the second checks the
/// bill id followed by the payment id without its last digit.
/// A check digit of a digit string: weights 2,3,4,5,6,7,2,3,... from the rightmost digit; r = sum mod 11;
/// the digit is 0 when r is 0 or 1, otherwise 11 - r.
/// </summary>
public sealed class Bill
{
    private static readonly Dictionary<char, (string En, string Fa)> Types = new()
    {
        ['1'] = ("Water", "آب"),
        ['2'] = ("Elec", "برق"),
        ['3'] = ("Gas", "گاز"),
        ['4'] = ("Phone", "تلفن ثابت"),
        ['5'] = ("Mobile", "تلفن همراه"),
        ['6'] = ("City", "عوارض شهرداری"),
        ['8'] = ("Tax", "مالیات"),
        ['9'] = ("TrafficFines", "جرایم رانندگی"),
    };

    private Bill()
    {
    }

    public string BillId { get; private init; }
    public string PayId { get; private init; }
    public string TypeEn { get; private init; }
    public string TypeFa { get; private init; }
    public long AmountRial { get; private init; }

    /// <summary>The amount in Toman (Rials / 10), the program's unit.</summary>
    public long AmountToman => AmountRial / 10;

    public string Key => BillId + "/" + PayId;

    /// <summary>Returns null and the bill, or a description of what is wrong.</summary>
    public static string TryDecode(string billId, string payId, out Bill bill)
    {
        bill = null;
        if (!IsDigits(billId, 6, 13))
            return "billId must be 6 to 13 digits";
        if (!IsDigits(payId, 6, 13))
            return "payId must be 6 to 13 digits";
        if (CheckDigit(billId[..^1]) != billId[^1] - '0')
            return "billId check digit does not match";
        if (!Types.TryGetValue(billId[^2], out var type))
            return $"billId has an unknown bill type digit '{billId[^2]}'";
        if (CheckDigit(payId[..^2]) != payId[^2] - '0' || CheckDigit(billId + payId[..^1]) != payId[^1] - '0')
            return "payId check digits do not match";

        long thousands = long.Parse(payId[..^5]);
        if (thousands <= 0)
            return "payId carries no amount";

        bill = new Bill
        {
            BillId = billId,
            PayId = payId,
            TypeEn = type.En,
            TypeFa = type.Fa,
            AmountRial = thousands * 1000,
        };
        return null;
    }

    public static int CheckDigit(string digits)
    {
        int sum = 0;
        int weight = 2;
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            sum += (digits[i] - '0') * weight;
            weight = weight == 7 ? 2 : weight + 1;
        }

        int remainder = sum % 11;
        return remainder < 2 ? 0 : 11 - remainder;
    }

    private static bool IsDigits(string value, int minLength, int maxLength) =>
        value != null && value.Length >= minLength && value.Length <= maxLength && value.All(char.IsAsciiDigit);
}
