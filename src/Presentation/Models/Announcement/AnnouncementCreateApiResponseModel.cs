/*
 * Sends the Guid of the newly inserted record back in the create response.
 */
namespace Symero.Apart.Presentation.Models.Announcement;

public class AnnouncementCreateApiResponseModel
{
    public Guid NewInsertedId { get; set; }
}
