/*
 * A province identified by a Guid, with a code and a name.
 */
namespace Entities;

public class Province
{
    public Guid Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
}
