/*
 * Debt summary: the total owed, the count of units with debts, and the total unit and building
 * counts.
 */
namespace Symero.Apart.Presentation.Models.UserPayment;

public class UserPaymentGetUnitsWithTotalDebtsApiResponseModel
{
    public decimal TotalDebts { get; set; }
    public int UnitWithDebtsCount { get; set; }
    public int UnitsCount { get; set; }
    public int BuildingsCount { get; set; }
}
