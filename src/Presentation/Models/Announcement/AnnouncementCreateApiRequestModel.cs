/*
 * Holds the fields bound from a request to create an announcement for a building, where UnitId and
 * Description are nullable and may be omitted.
 */
namespace Symero.Apart.Presentation.Models.Announcement;

public class AnnouncementCreateApiRequestModel
{
    public Guid BuildingId { get; set; }
    public Guid? UnitId { get; set; }

    public string Title { get; set; }

    public string? Description { get; set; }

    public DateTime ExpiredAtUtc { get; set; }

    public bool IsActive { get; set; }
}
