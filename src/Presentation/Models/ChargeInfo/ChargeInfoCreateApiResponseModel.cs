/*
 * Sends the Guid of the newly inserted charge back in the create response.
 */
namespace Symero.Apart.Presentation.Models.ChargeInfo;

public class ChargeInfoCreateApiResponseModel
{
    public Guid InsertedId { get; set; }
}
