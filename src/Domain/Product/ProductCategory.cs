/*
 * A soft-deletable product category keyed by a Guid, with no other data.
 */
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Product;

public class ProductCategory : BaseEntity<Guid>, ISoftDelete
{
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
