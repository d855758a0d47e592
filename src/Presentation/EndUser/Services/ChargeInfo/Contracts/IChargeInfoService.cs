using Symero.Apart.Presentation.Models.ChargeInfo;

namespace Symero.Apart.Presentation.EndUser.Services.ChargeInfo.Contracts
{
    public interface IChargeInfoService
    {
        /// <summary>
        /// Creates the building's monthly charge with its cost types and returns its id. A manager's
        /// user id limits it to the buildings that user manages; the admin panel passes none.
        /// </summary>
        Task<Guid> CreateAsync(ChargeInfoCreateApiRequestModel model, string managerUserId, CancellationToken cancellationToken);
    }
}
