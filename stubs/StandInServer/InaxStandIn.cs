// Stand-in for the Inax web service (bills, top-ups, internet packages): answers the methods InaxService sends, in the shape it reads.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer;

/// <summary>
/// One POST address; the JSON body's "method" picks the action and "username"/"password" must
/// match Inax:Username and Inax:Password of the configuration. Field names are matched ignoring
/// case and underscores ("orderId", "order_id" and "OrderId" are one field).
///
/// Every answer is HTTP 200 with "code" (1 = success) and "msg":
///   1 success; -1 wrong username or password; -2 unknown method; -3 a field is missing or not
///   valid; -4 no such product; -5 the bill is already paid; -6 not enough credit on the account.
///
/// Money is in Toman, as in the program. The account starts with Inax:InitialCredit and every
/// purchase (topup, buy_internet, bill, pin) takes its price from it; "credit" reports what is left.
/// State is kept in memory and lost when the server stops.
/// </summary>
public sealed class InaxStandIn
{
    public const string Path = "/inax";

    private static readonly Regex MobilePattern = new(@"^(?:\+98|0098|98|0)?9\d{9}$", RegexOptions.CultureInvariant);

    private readonly object _gate = new();
    private readonly string _username;
    private readonly string _password;
    private readonly JsonObject _products;
    private readonly HashSet<string> _paidBills = new();
    private decimal _credit;
    private long _lastTransactionId;

    public InaxStandIn(IConfiguration configuration, IWebHostEnvironment environment)
    {
        _username = configuration["Inax:Username"] ?? "symero";
        _password = configuration["Inax:Password"] ?? "symero";
        _credit = configuration.GetValue<decimal?>("Inax:InitialCredit") ?? 1_000_000_000m;
        _products = JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(environment.ContentRootPath, "inax-products.json"))).AsObject();
        // Transaction ids grow from a start taken from the clock, so they do not repeat those of
        // an earlier run that the program may have stored.
        _lastTransactionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 10;
    }

    public async Task<JsonObject> HandleAsync(Stream body, CancellationToken cancellationToken)
    {
        JsonObject request;
        try
        {
            request = (await JsonNode.ParseAsync(body, cancellationToken: cancellationToken)) as JsonObject;
        }
        catch (JsonException)
        {
            request = null;
        }

        if (request == null)
            return Error(-3, "بدنه درخواست باید یک شیء JSON باشد (the body must be a JSON object).");

        var fields = new Fields(request);
        if (fields.String("username") != _username || fields.String("password") != _password)
            return Error(-1, "نام کاربری یا رمز عبور اشتباه است (wrong username or password).");

        string method = fields.String("method")?.Trim().ToLowerInvariant();
        return method switch
        {
            "get_products" => GetProducts(),
            "credit" => Credit(),
            "check_bill" => CheckBill(fields),
            "bill" => PayBill(fields),
            "topup" => Topup(fields),
            "buy_internet" => BuyInternet(fields),
            "pin" => Pin(fields),
            _ => Error(-2, $"متد ناشناخته است (unknown method '{method}')."),
        };
    }

    private JsonObject GetProducts()
    {
        var answer = Success("لیست محصولات");
        answer["products"] = _products.DeepClone();
        return answer;
    }

    private JsonObject Credit()
    {
        lock (_gate)
        {
            var answer = Success("اعتبار حساب");
            answer["credit"] = _credit.ToString(CultureInfo.InvariantCulture);
            return answer;
        }
    }

    private JsonObject CheckBill(Fields fields)
    {
        if (!TryReadBill(fields, out Bill bill, out JsonObject error))
            return error;

        lock (_gate)
        {
            if (_paidBills.Contains(bill.Key))
                return Error(-5, "این قبض قبلا پرداخت شده است (the bill is already paid).");
        }

        var answer = Success("استعلام قبض انجام شد");
        answer["type_en"] = bill.TypeEn;
        answer["type_fa"] = bill.TypeFa;
        answer["amount"] = bill.AmountToman;
        answer["pay_type"] = "Credit";
        answer["bill_id"] = bill.BillId;
        answer["pay_id"] = bill.PayId;
        return answer;
    }

    private JsonObject PayBill(Fields fields)
    {
        if (!TryReadBill(fields, out Bill bill, out JsonObject error))
            return error;
        if (!TryReadMobile(fields, out string mobile, out error) || !TryReadOrderId(fields, out long orderId, out error))
            return error;

        string source = fields.String("source")?.Trim().ToLowerInvariant();
        if (source != "credit")
            return Error(-3, "فقط پرداخت از اعتبار حساب پشتیبانی می‌شود (source must be \"credit\").");

        lock (_gate)
        {
            if (_paidBills.Contains(bill.Key))
                return Error(-5, "این قبض قبلا پرداخت شده است (the bill is already paid).");
            if (!TryTakeCredit(bill.AmountToman, out error))
                return error;
            _paidBills.Add(bill.Key);

            var answer = Purchase("قبض با موفقیت پرداخت شد", orderId, bill.AmountToman, mobile);
            answer["pay_type"] = "Credit";
            answer["bill_id"] = bill.BillId;
            answer["pay_id"] = bill.PayId;
            return answer;
        }
    }

    private JsonObject Topup(Fields fields)
    {
        if (!TryReadMobile(fields, out string mobile, out JsonObject error) || !TryReadOrderId(fields, out long orderId, out error))
            return error;

        string operatorName = fields.String("operatorName");
        JsonObject topup = _products["topup"]!.AsArray().OfType<JsonObject>()
            .FirstOrDefault(p => string.Equals((string)p["operator"], operatorName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (topup == null)
            return Error(-3, $"اپراتور نامعتبر است (operatorName must be one of {string.Join(", ", _products["topup"]!.AsArray().Select(p => (string)p["operator"]))}).");

        decimal? amount = fields.Decimal("amount");
        decimal min = (decimal)topup["min_amount"], max = (decimal)topup["max_amount"];
        if (amount == null || amount != decimal.Truncate(amount.Value) || amount < min || amount > max)
            return Error(-3, $"مبلغ شارژ نامعتبر است (amount must be a whole number of Toman from {min} to {max}).");

        string chargeType = fields.String("chargeType");
        if (!string.IsNullOrWhiteSpace(chargeType) &&
            !topup["charge_types"]!.AsArray().Any(t => string.Equals((string)t, chargeType.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Error(-3, $"نوع شارژ نامعتبر است (chargeType must be one of {string.Join(", ", topup["charge_types"]!.AsArray().Select(t => (string)t))}).");

        lock (_gate)
        {
            if (!TryTakeCredit(amount.Value, out error))
                return error;
            return Purchase("شارژ با موفقیت انجام شد", orderId, amount.Value, mobile);
        }
    }

    private JsonObject BuyInternet(Fields fields)
    {
        if (!TryReadMobile(fields, out string mobile, out JsonObject error) || !TryReadOrderId(fields, out long orderId, out error))
            return error;

        long? id = fields.Long("id");
        if (id == null)
            return Error(-3, "شناسه بسته اینترنت لازم است (id is required).");
        JsonObject product = _products["internet"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => (long)p["id"] == id);
        if (product == null)
            return Error(-4, $"بسته اینترنت پیدا نشد (no internet package with id {id}).");

        string operatorName = fields.String("operatorName");
        if (!string.IsNullOrWhiteSpace(operatorName) &&
            !string.Equals(operatorName.Trim(), (string)product["operator"], StringComparison.OrdinalIgnoreCase))
            return Error(-3, $"اپراتور با بسته نمی‌خواند (package {id} is for operator {(string)product["operator"]}).");

        decimal price = (decimal)product["amount"];
        lock (_gate)
        {
            if (!TryTakeCredit(price, out error))
                return error;
            var answer = Purchase("بسته اینترنت با موفقیت فعال شد", orderId, price, mobile);
            answer["product_id"] = id.Value;
            return answer;
        }
    }

    private JsonObject Pin(Fields fields)
    {
        if (!TryReadOrderId(fields, out long orderId, out JsonObject error))
            return error;

        string operatorName = fields.String("operatorName");
        if (!_products["topup"]!.AsArray().Any(p => string.Equals((string)p["operator"], operatorName?.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Error(-3, "اپراتور نامعتبر است (operatorName is not valid).");

        decimal? amount = fields.Decimal("amount");
        if (amount == null || amount <= 0 || amount != decimal.Truncate(amount.Value))
            return Error(-3, "مبلغ نامعتبر است (amount must be a positive whole number of Toman).");

        long count = fields.Long("count") ?? 1;
        if (count < 1 || count > 100)
            return Error(-3, "تعداد نامعتبر است (count must be from 1 to 100).");

        lock (_gate)
        {
            if (!TryTakeCredit(amount.Value * count, out error))
                return error;
            var answer = Purchase("کارت شارژ صادر شد", orderId, amount.Value * count, fields.String("mobile"));
            var pins = new JsonArray();
            for (int i = 0; i < count; i++)
            {
                pins.Add(new JsonObject
                {
                    ["pin"] = Digits(16),
                    ["serial"] = Digits(10),
                });
            }
            answer["pins"] = pins;
            return answer;
        }
    }

    // Must be called inside the lock.
    private bool TryTakeCredit(decimal price, out JsonObject error)
    {
        if (price > _credit)
        {
            error = Error(-6, "اعتبار حساب کافی نیست (not enough credit on the account).");
            return false;
        }

        _credit -= price;
        error = null;
        return true;
    }

    // Must be called inside the lock.
    private JsonObject Purchase(string message, long orderId, decimal price, string mobile)
    {
        var answer = Success(message);
        answer["trans_id"] = (++_lastTransactionId).ToString(CultureInfo.InvariantCulture);
        answer["ref_code"] = Digits(12);
        answer["order_id"] = orderId;
        answer["amount"] = price;
        if (mobile != null)
            answer["mobile"] = mobile;
        return answer;
    }

    private static bool TryReadMobile(Fields fields, out string mobile, out JsonObject error)
    {
        mobile = fields.String("mobile")?.Trim();
        if (mobile == null || !MobilePattern.IsMatch(mobile))
        {
            error = Error(-3, "شماره موبایل نامعتبر است (mobile must be an Iranian mobile number such as 09121234567).");
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryReadOrderId(Fields fields, out long orderId, out JsonObject error)
    {
        long? value = fields.Long("orderId");
        if (value == null || value <= 0)
        {
            orderId = 0;
            error = Error(-3, "شماره سفارش لازم است (orderId must be a positive number).");
            return false;
        }

        orderId = value.Value;
        error = null;
        return true;
    }

    private static bool TryReadBill(Fields fields, out Bill bill, out JsonObject error)
    {
        string billId = fields.String("billId")?.Trim();
        string payId = fields.String("payId")?.Trim();
        string problem = Bill.TryDecode(billId, payId, out bill);
        if (problem != null)
        {
            error = Error(-3, $"شناسه قبض یا پرداخت نامعتبر است ({problem}).");
            return false;
        }

        error = null;
        return true;
    }

    private static JsonObject Success(string message) => new() { ["code"] = 1, ["msg"] = message };

    private static JsonObject Error(int code, string message) => new() { ["code"] = code, ["msg"] = message };

    private static string Digits(int count)
    {
        var chars = new char[count];
        chars[0] = (char)('1' + Random.Shared.Next(9));
        for (int i = 1; i < count; i++)
            chars[i] = (char)('0' + Random.Shared.Next(10));
        return new string(chars);
    }

    /// <summary>The request's fields, looked up ignoring case and underscores.</summary>
    private sealed class Fields
    {
        private readonly Dictionary<string, JsonNode> _values = new();

        public Fields(JsonObject request)
        {
            foreach (var (name, value) in request)
                _values[Normalize(name)] = value;
        }

        private static string Normalize(string name) => name.Replace("_", "").ToLowerInvariant();

        private JsonValue Value(string name) =>
            _values.TryGetValue(Normalize(name), out JsonNode node) ? node as JsonValue : null;

        public string String(string name)
        {
            JsonValue value = Value(name);
            if (value == null)
                return null;
            return value.GetValueKind() == JsonValueKind.String
                ? value.GetValue<string>()
                : value.ToJsonString();
        }

        public decimal? Decimal(string name)
        {
            JsonValue value = Value(name);
            if (value == null)
                return null;
            if (value.GetValueKind() == JsonValueKind.Number)
                return value.GetValue<decimal>();
            return decimal.TryParse(String(name), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : null;
        }

        public long? Long(string name)
        {
            decimal? d = Decimal(name);
            return d != null && d == decimal.Truncate(d.Value) && d >= long.MinValue && d <= long.MaxValue ? (long)d.Value : null;
        }
    }
}
