/*
 * Carries a set of platform-wide counts, one integer for each kind of record, as a plain data
 * holder with no logic of its own.
 */
namespace Symero.Apart.Services.SuperAdminServices.Overview.Models;

public class OverviewGetSummaryServiceResponseModel
{
    public int AllUsersCount { get; set; }
    public int AllBuildingsCount { get; set; }
    public int AllBuildingManagersCount { get; set; }
    public int AllUnitsCount { get; set; }
    public int AllUnitResidentsCount { get; set; }
    public int AllUnitOwnersCount { get; set; }
    public int AllWithdrawRequestsCount { get; set; }
}
