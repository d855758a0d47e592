/*
 * Request to transfer Price, tied to the building given by BuildingId.
 */
namespace Symero.Apart.Presentation.Models.Wallet;

public class TransferApiRequestModel
{
    public Guid BuildingId { get; set; }
    public decimal Price { get; set; }
}
