using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;

namespace Symero.Apart.Domain.services;

/// <summary>
/// A user's service request (factor) for one skill, at a saved address (AddressId) or a managed
/// building (BuildingId). Status is "0" new, "1" offered, "2" accepted, "3" assigned, "4"
/// invoiced, "5" paid, "-1" cancelled; FactorStatus keeps one row per worker and step.
/// </summary>
public class ServiceFactor : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public string TrackingId { get; set; }
    public int UserId { get; set; }
    public User User { get; set; }
    public Guid CategoryId { get; set; }
    public WorkerSkill Category { get; set; }
    public Guid? AddressId { get; set; }
    public AspNetUserAddress Address { get; set; }
    public Guid? BuildingId { get; set; }
    public Domain.Building.Building Building { get; set; }
    public string? Coupon { get; set; }
    public string? Description { get; set; }
    public string? Details { get; set; }
    public decimal TotalOriginal { get; set; }
    public decimal TotalFinal { get; set; }
    public string Status { get; set; }
    public ICollection<ServiceFactorItems> FactorItems { get; set; }
    public ICollection<ServiceFactorStatus> FactorStatus { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class ServiceFactorConfiguration : IEntityTypeConfiguration<ServiceFactor>
{
    public void Configure(EntityTypeBuilder<ServiceFactor> builder)
    {
        builder.HasIndex(f => f.TrackingId).IsUnique();
        builder.HasMany(f => f.FactorItems).WithOne().HasForeignKey(i => i.FactorId);
        builder.HasMany(f => f.FactorStatus).WithOne(s => s.Factor).HasForeignKey(s => s.FactorId);
    }
}
