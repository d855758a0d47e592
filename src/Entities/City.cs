/*
 * A city with a code and a name, belonging to one Province.
 */
namespace Entities;

public class City
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public Guid ProvinceId { get; set; }
    public Province Province { get; set; }
}
