// User, Role, Province, City and AspNetUserAddress live in the namespace Entities
// (src/Entities); this declaration only keeps the domain files'
// `using Symero.Apart.Domain.Entities;` lines valid.
namespace Symero.Apart.Domain.Entities
{
}
