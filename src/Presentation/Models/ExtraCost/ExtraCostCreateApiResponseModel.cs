/*
 * Sends the Guid of the newly inserted extra cost back to the caller.
 */
namespace Symero.Apart.Presentation.Models.ExtraCost;

public class ExtraCostCreateApiResponseModel
{
    public Guid NewInsertedId { get; set; }
}
