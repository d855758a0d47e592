/*
 * Request body naming a building by Guid together with a new user's mobile number as a string.
 */
namespace Symero.Apart.Presentation.Models.ChangeBuildingManager;

public class ChangeBuildingManagerSetAnotherUserAsBuildingManagerApiRequestModel
{
    public Guid BuildingId { get; set; }
    public string NewUserMobileNumber { get; set; }
}
