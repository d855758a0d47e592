/*
 * Binds a request to add an extra cost to a building, with a nullable array of unit Guids and a
 * PayBy value from the domain payments types.
 */
using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Presentation.Models.ExtraCost;

public class ExtraCostCreateApiRequestModel
{
    public Guid BuildingId { get; set; }

    public string Title { get; set; }

    public string? Description { get; set; }

    public Guid[]? Units { get; set; }

    public PayBy PayBy { get; set; }

    public decimal Amount { get; set; }
    public DateTime DeletedAtUtc { get; set; }

    public DateTime DeadlineAtUtc { get; set; }
}
