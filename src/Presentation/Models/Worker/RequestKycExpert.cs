/*
 * Request whose only field is the city id, named cityId.
 */
namespace Symero.Apart.Presentation.Models.Worker;

public class RequestKycExpert
{
    public Guid cityId { get; set; }
}
