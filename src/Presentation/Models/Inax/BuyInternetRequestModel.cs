/*
 * Request models for buying an internet package, which carry both an int InaxProductId and a Guid
 * ProductId, plus the internet, operator and SIM type strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.Models.Inax;

public class BuyInternetRequestModel
{
    public decimal Amount { get; set; }


    public int InaxProductId { get; set; }

    /// <summary>
    /// The same 09-prefixed, 11-digit pattern applies as in the other purchase models, and a null
    /// Mobile is not rejected by it.
    /// </summary>
    [RegularExpression("^09[0-9]{9}$", ErrorMessage = "فرمت موبایل صحیح نیست")]

    public string Mobile { get; set; }
    public string InternetType { get; set; }
    public string OperatorName { get; set; }
    public string SimType { get; set; }
    public Guid ProductId { get; set; }
}

/// <summary>
/// Adds PayAmount to the base request, so one instance holds both Amount and PayAmount.
/// </summary>
public class BuyInternetRequestModelGateway : BuyInternetRequestModel
{
    public decimal PayAmount { get; set; }
}
