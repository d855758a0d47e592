/*
 * Holds a history of manager changes, each giving the user's id and name with a start time and an
 * optional finish time, plus a separately set ChangesCount.
 */
namespace Symero.Apart.Services.SuperAdminServices.UserPayment.Models;

public class BuildingGetManagerChangesHistoriesServiceResponseModel
{
    public BuildingGetManagerChangesHistoriesServiceResponseModel()
    {
        Changes = [];
    }
    public int ChangesCount { get; set; }
    public List<ManagerChange> Changes { get; set; }

    public class ManagerChange
    {
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime StartAtUtc { get; set; }
        /// <summary>
        /// Nullable, so a change can be stored without a finish time.
        /// </summary>
        public DateTime? FinishAtUtc { get; set; }
    }
}
