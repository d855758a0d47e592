/*
 * Holds an amount and a monthly payment date for one unit of one building, tying the two together
 * through BuildingId and UnitId. Building lists these rows in its CustomBuildingUnitsChargeInfos
 * collection. The configuration applies the soft-delete query filter, so deleted rows drop out of
 * queries and out of that collection when it is loaded.
 */
using Symero.Apart.Domain.Base;
using System;
using Symero.Apart.Domain.Building;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Symero.Apart.Domain.Charge
{
    public class CustomBuildingUnitsChargeInfo : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
    {
        public Guid BuildingId { get; set; }
        public Domain.Building.Building Building { get; set; }
        public Guid UnitId { get; set; }
        public decimal Amount { get; set; }
        public DateTime MonthlyPaymentAtUtc { get; set; }
        public Unit Unit { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
    }

    public class CustomBuildingUnitsChargeInfoConfiguration : IEntityTypeConfiguration<CustomBuildingUnitsChargeInfo>
    {
        public void Configure(EntityTypeBuilder<CustomBuildingUnitsChargeInfo> builder)
        {
            builder.HasQueryFilter(p => !p.IsDeleted);
        }
    }
}
