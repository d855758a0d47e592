using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Charge;
using System;

namespace Symero.Apart.Domain.Payments;

/// <summary>
/// One bill or money movement of a user: building charges, extra costs, orders, packages, SMS
/// plans, service factors, wallet transfers. At most one of the source ids is set; DisplayId is
/// the short public number used in pay links.
/// </summary>
public class UserPayment : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public long DisplayId { get; set; }
    public int UserId { get; set; }
    public User User { get; set; }
    public decimal Amount { get; set; }
    public bool IsPaid { get; set; }
    public DateTime? PaymentAtUtc { get; set; }
    public DateTime? DeadlineAtUtc { get; set; }
    public long TrackingNumber { get; set; }
    public PayBy PayBy { get; set; }
    public UserPaymentType UserPaymentType { get; set; }
    public UserPaymentSource UserPaymentSource { get; set; }

    public Guid? BuildingId { get; set; }
    public Domain.Building.Building building { get; set; }
    public Guid? UnitId { get; set; }
    public Domain.Building.Unit Unit { get; set; }
    public Guid? BuildingChargeInfoId { get; set; }
    public BuildingChargeInfo BuildingChargeInfo { get; set; }
    public Guid? CustomBuildingUnitsChargeInfoId { get; set; }
    public CustomBuildingUnitsChargeInfo CustomBuildingUnitsChargeInfo { get; set; }
    public Guid? ExtraCostId { get; set; }
    public Domain.ExtraCost.ExtraCost ExtraCost { get; set; }
    public Guid? ResidentCostForUnitId { get; set; }
    public Domain.Building.ResidentCostForUnit ResidentCostForUnit { get; set; }
    public Guid? TransferPaymentId { get; set; }
    public TransferPayment TransferPayment { get; set; }
    public Guid? OrderId { get; set; }
    public Domain.Order.Order Order { get; set; }
    public Guid? FactorId { get; set; }
    public Domain.services.ServiceFactor Factor { get; set; }
    public Guid? PackageManagerId { get; set; }
    public Guid? SmsPurchaseId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class UserPaymentConfiguration : IEntityTypeConfiguration<UserPayment>
{
    public void Configure(EntityTypeBuilder<UserPayment> builder)
    {
        // Soft-deleted payments (for example the debit of a failed order) drop out of queries; the
        // wallet sums use IgnoreQueryFilters and test IsDeleted themselves.
        builder.HasQueryFilter(p => !p.IsDeleted);
        builder.HasIndex(p => p.DisplayId).IsUnique();
        // Identity column, so each new payment gets the next number for its pay link.
        builder.Property(p => p.DisplayId).UseIdentityByDefaultColumn();
        builder.Property(p => p.DisplayId).Metadata.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
        builder.HasOne(p => p.building).WithMany().HasForeignKey(p => p.BuildingId);
        // Deleting a charge, custom charge, extra cost or resident cost removes the bills raised
        // for it; the controllers delete some of these before their bills.
        builder.HasOne(p => p.BuildingChargeInfo).WithMany().HasForeignKey(p => p.BuildingChargeInfoId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(p => p.CustomBuildingUnitsChargeInfo).WithMany().HasForeignKey(p => p.CustomBuildingUnitsChargeInfoId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(p => p.ExtraCost).WithMany().HasForeignKey(p => p.ExtraCostId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(p => p.ResidentCostForUnit).WithMany().HasForeignKey(p => p.ResidentCostForUnitId).OnDelete(DeleteBehavior.Cascade);
    }
}
