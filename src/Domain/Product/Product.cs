using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Product;

/// <summary>
/// Something a user can buy: an SMS plan (Count messages for Deadline months) or an Inax
/// service. Desc "Gift" marks the starter SMS plan a building gets with its first message.
/// </summary>
public class Product : BaseEntity<Guid>, ISoftDelete
{
    public string Name { get; set; }
    public string? Desc { get; set; }
    public ProductType Type { get; set; }
    public decimal Price { get; set; }
    public int Count { get; set; }
    public int Deadline { get; set; }
    public Guid? ProductCategoryId { get; set; }
    public ProductCategory ProductCategory { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
