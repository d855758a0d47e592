/*
 * Request body holding a single Otp string bound from the client.
 */
namespace Symero.Apart.Presentation.Models.ChangeBuildingManager;

public class ChangeBuildingManagerGetNewUserAsBuildingManagerApiRequestModel
{
    public string Otp { get; set; }
}
