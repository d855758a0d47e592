/*
 * Returns only the identifier the new unit was created with.
 */
namespace Symero.Apart.Presentation.Models.Unit;

public class UnitCreateApiResponseModel
{
    public Guid CreatedUnitId { get; set; }
}
