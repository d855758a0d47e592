using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Building;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using System.Collections.Generic;

namespace Symero.Apart.Domain.Charge;

/// <summary>
/// A recurring charge defined for a building, optionally narrowed to one unit when UnitId is set.
/// </summary>
public class BuildingChargeInfo : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public string Title { get; set; }
    public Guid BuildingId { get; set; }
    public Domain.Building.Building Building { get; set; }
    public decimal Amount { get; set; }
    public DateTime DeadlineAtUtc { get; set; }
    public DateTime MonthlyPaymentAtUtc { get; set; }
    public int periodOfTime {  get; set; }
    public DateTime? periodOfTimeAtUtc { get; set; }
    public string ChargeShareType { get; set; }
    /// <summary>
    /// Days from the payment date to the deadline, taken when the charge is created; each bill
    /// the schedule raises is due this many days after it is raised.
    /// </summary>
    public int differentOfTimeDay { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    /// <summary>
    /// Plain nullable id with no navigation, so no relation to Unit is configured here.
    /// </summary>
    public Guid? UnitId { get; set; }
    public List<CostTypeBuildingCharge>? CostTypeBuildingCharge { get; set; }
}
public class BuildingChargeInfoConfiguration : IEntityTypeConfiguration<BuildingChargeInfo>
{
    public void Configure(EntityTypeBuilder<BuildingChargeInfo> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
