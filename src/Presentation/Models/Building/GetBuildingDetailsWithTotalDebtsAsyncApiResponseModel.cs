/*
 * Response for one building's details and debt total, which carries the charge share type as the
 * domain ChargeShareType instead of as a string.
 */
using Symero.Apart.Domain.Charge;

namespace Symero.Apart.Presentation.Models.Building;

public class GetBuildingDetailsWithTotalDebtsAsyncApiResponseModel
{
    

    public string Direction { get; set; }

    public bool HassElevator { get; set; }
    public bool HasLobby { get; set; }

    public Guid Id { get; set; }

    public string Name { get; set; }
    public int UnitCount { get; set; }

    public string Address { get; set; }

    public int Meterage { get; set; }
    public decimal TotalDebts { get; set; }

    public ChargeShareType ChargeShareType { get; set; }
}
