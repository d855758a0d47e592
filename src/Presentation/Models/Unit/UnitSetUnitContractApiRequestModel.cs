/*
 * Request body setting a unit's contract for the person at Mobile; both contract dates may be
 * null, and the two amounts are in toman.
 */
namespace Symero.Apart.Presentation.Models.Unit;

public class UnitSetUnitContractApiRequestModel
{
    public string Mobile { get; set; }
    public DateTime? ContractStartDateAtUtc { get; set; }
    public DateTime? ContractFinishDateAtUtc { get; set; }
    public int ContractPaymentAt { get; set; }
    public decimal RentPaymentInToman { get; set; }
    public decimal StayPaymentInToman { get; set; }
}
