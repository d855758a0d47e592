/*
 * Request models for buying a direct charge, where the gateway variant inherits every base field
 * and adds PayAmount.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.Models.Inax;

public class BuyDirectChargeRequestModel
{
    public decimal Amount { get; set; }

    /// <summary>
    /// Requires 11 characters, 09 followed by nine digits, so a leading +98 or spaces fail, while
    /// null or empty input passes this attribute.
    /// </summary>
    [RegularExpression("^09[0-9]{9}$", ErrorMessage = "فرمت موبایل صحیح نیست")]

    public string Mobile { get; set; }
    public string ChargeType { get; set; }
    public string OperatorName { get; set; }

    public Guid ProductId { get; set; }
}

public class BuyDirectChargeRequestModelGateway : BuyDirectChargeRequestModel
{
    public decimal PayAmount { get; set; }
}
