/*
 * Carries a BillId and PayId pair as strings.
 */
namespace Symero.Apart.Presentation.Models.Inax;

public class CheckBillRequestModel
{
    public string BillId { get; set; }
    public string PayId { get; set; }
}
