/*
 * Plain request models whose properties InaxService copies one by one into the anonymous JSON
 * bodies it posts. None of them validates its values.
 */
namespace Symero.Apart.Services.Inax;

public class BuySimSharjePinInput
{
    public string Mobile { get; set; }

    public int Amount { get; set; }
    
    public string OperatorName { get; set; }

    public int OrderId { get; set; }

    /// <summary>
    /// Defaults to 1, so a caller that leaves Count unset buys a single pin.
    /// </summary>
    public int Count { get; set; } = 1;
}

public class ProductsListInput
{
    public string Username { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// The default equals the operation name that InaxService sends for its product list. Username
    /// and Password have no defaults.
    /// </summary>
    public string Method { get; set; } = "get_products";
}

public class BuyDirectChargeInput
{
    public string OperatorName { get; set; }

    /// <summary>
    /// Decimal here, whereas the pin and combined inputs carry Amount as int.
    /// </summary>
    public decimal Amount { get; set; }

    public string Mobile { get; set; }

    public string ChargeType { get; set; }

    public int OrderId { get; set; }
}

public class BuyInternetInput
{
    public int Id { get; set; }

    public string OperatorName { get; set; }

    public string Mobile { get; set; }

    public string InternetType { get; set; }

    public string SimType { get; set; }

    public int OrderId { get; set; }
}

public class CheckInaxBillInput
{
    public string BillId { get; set; }

    public string PayId { get; set; }
}

public class PayInaxBillInput
{
    public string BillId { get; set; }

    public string PayId { get; set; }

    public string Mobile { get; set; }

    public int OrderId { get; set; }
}

public class InaxCommunicationInput
{
    /// <summary>
    /// InaxCommunication maps "direct", "pin" and "bill" to their operations. Any other value, null
    /// included, is sent as buy_internet.
    /// </summary>
    public string Type { get; set; }
    public string Mobile { get; set; }
    public string PayType { get; set; }
    public string BillId { get; set; }
    public string PayId { get; set; }
    public int OrderId { get; set; }
    public int Id { get; set; }
    public int Amount { get; set; }
    public string SimType { get; set; }
    /// <summary>
    /// Copied into the request body under the name OperatorName.
    /// </summary>
    public string Operator { get; set; }
    public string ChargeType { get; set; }
    public string InternetType { get; set; }
}


public class GetInaxCreditInput
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string Method { get; set; } = "credit";
}
