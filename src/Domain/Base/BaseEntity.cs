/*
 * Base for entities whose primary key Id has a chosen type.
 */
namespace Symero.Apart.Domain.Base;

public abstract class BaseEntity<TKey>
{
    public TKey Id { get; set; }
}
