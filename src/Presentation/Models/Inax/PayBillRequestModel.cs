/*
 * Request models for paying a bill by BillId and PayId, where the gateway variant inherits these
 * fields and adds PayAmount.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.Models.Inax;

public class PayBillRequestModel
{
    public decimal Amount { get; set; }

    /// <summary>
    /// Accepts only 09 followed by nine digits, while null or empty input passes this attribute.
    /// </summary>
    [RegularExpression("^09[0-9]{9}$", ErrorMessage = "فرمت موبایل صحیح نیست")]

    public string Mobile { get; set; }

    public string BillId { get; set; }
    public string PayId { get; set; }
    public Guid ProductId { get; set; }
}

public class PayBillRequestModelGateway : PayBillRequestModel
{
    public decimal PayAmount { get; set; }
}
