using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Order;

/// <summary>
/// A purchase of a product (bill, top-up, internet) sent to Inax; DisplayId is the number Inax
/// receives as the order id.
/// </summary>
public class Order : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int DisplayId { get; set; }
    public int UserId { get; set; }
    public User User { get; set; }
    public Guid ProductId { get; set; }
    public Domain.Product.Product Product { get; set; }
    public decimal Price { get; set; }
    public OrderStatus Status { get; set; }
    public string? RequestJson { get; set; }
    public string? ResponseJson { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class OrderConfiguration : IEntityTypeConfiguration<Order>
{
    public void Configure(EntityTypeBuilder<Order> builder)
    {
        builder.HasIndex(o => o.DisplayId).IsUnique();
        // Identity column, so each new order gets the next number.
        builder.Property(o => o.DisplayId).UseIdentityByDefaultColumn();
        builder.Property(o => o.DisplayId).Metadata.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
    }
}
