/*
 * Links one cost type to one building charge record through CostTypeId and BuildingChargeInfoId. A
 * BuildingChargeInfo lists these rows in its CostTypeBuildingCharge collection, so one charge can
 * carry several cost types. The configuration hides soft-deleted links from queries, which also
 * drops them from that collection when it is loaded.
 */
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Charge;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Symero.Apart.Domain.Building;

public class CostTypeBuildingCharge : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid CostTypeId { get; set; }
    public CostType CostType { get; set; }

    public Guid BuildingChargeInfoId { get; set; }
    public BuildingChargeInfo BuildingChargeInfoIds { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class CostTypeBuildingChargeConfiguration : IEntityTypeConfiguration<CostTypeBuildingCharge>
{
    public void Configure(EntityTypeBuilder<CostTypeBuildingCharge> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
    }
}
