namespace Symero.Apart.Presentation.EndUser.Services.Building.Contracts
{
    public interface IBuildingService
    {
        /// <summary>
        /// Soft-deletes the building once it has no units and no unpaid payments. A manager's user
        /// id limits it to the buildings that user manages; the admin panel passes none.
        /// </summary>
        Task DeleteBuildingAsync(Guid id, string managerUserId, CancellationToken cancellationToken);
    }
}
