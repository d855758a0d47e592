/*
 * Contract for a unit's resident costs and unit removal: setting a cost, attaching a file to it,
 * reading costs back for a user, resolving the building a unit belongs to, and deleting a unit.
 * The Guid returned when a cost is set is the value the upload call later takes as
 * residentCostForUnitId.
 */
using Microsoft.AspNetCore.Http;
using System.Threading;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.Unit;

namespace Symero.Apart.Presentation.EndUser.Services.Unit.Contracts
{
    public interface IUnitService
    {
        Task<Guid> SetResidentCostForUnitAsync(
                SetResidentCostForUnitAsyncServiceRequest model,
                CancellationToken cancellationToken);

        /// <summary>
        /// Takes the acting user id along with the file and reports the outcome only as a bool.
        /// </summary>
        Task<bool> UploadAttachmentForResidentCostForUnitAsync(
            Guid residentCostForUnitId,
            int userId,
            IFormFile file,
            CancellationToken cancellationToken);

        Task<Guid> GetBuildingIdByUnitIdAsync(
                    Guid unitId,
                    CancellationToken cancellationToken);

        Task<List<GetResidentCostForUnitServiceResponse>> GetAllResidentCostForUnitAsync(
                    int userId,
                    CancellationToken cancellationToken);

        /// <summary>
        /// Takes the user id as well as the cost id, while the list call above takes only the user
        /// id.
        /// </summary>
        Task<GetResidentCostForUnitServiceResponse>
            GetResidentCostForUnitByIdAsync(
                    int userId,
                    Guid id,
                    CancellationToken cancellationToken);

        /// <summary>
        /// Deletes the unit with its payments. A manager's user id limits it to the buildings that
        /// user manages; the admin panel passes none.
        /// </summary>
        Task DeleteUnitAsync(Guid id, string managerUserId, CancellationToken cancellationToken);
    }
}
