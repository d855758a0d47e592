/*
 * Defines the building entity and its EF Core mapping. A building links to its province and city
 * and, through navigation collections, to its managers, units, charge records, custom per-unit
 * charges, extra costs and notifications. The configuration hides soft-deleted rows from every
 * query, makes DisplayId a unique number the database generates, and stores GeoLocation as a
 * geography column.
 */
using Symero.Apart.Domain.Base;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.ExtraCost;
using Symero.Apart.Domain.Notification;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Symero.Apart.Domain.Building;

public class Building : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public string Name { get; set; }
    public string Location { get; set; }
    /// <summary>
    /// Newtonsoft serializes this Point through NewtonPointConverter instead of walking the Point's
    /// own properties.
    /// </summary>
    [JsonConverter(typeof(NewtonPointConverter))]
    public Point GeoLocation { get; set; }
    public string Address { get; set; }
    public int Meterage { get; set; }
    /// <summary>
    /// Filled by the database on insert; the configuration below sets its start value and its
    /// unique index.
    /// </summary>
    public int DisplayId { get; set; }
    public string? Usage { get; set; }
    public int UnitsCount { get; set; }
    public string? Direction { get; set; }
    public Guid ProvinceId { get; set; }
    public Province Province { get; set; }
    public Guid CityId { get; set; }
    public City City { get; set; }
    public bool HasRamp { get; set; }
    public string? ConstrationYear { get; set; }
    public bool HasElevator { get; set; }
    public int? ElevatorsCount { get; set; }
    public bool HasLobby { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }

    public ICollection<BuildingManager> Managers { get; set; }
    public ICollection<Symero.Apart.Domain.Notification.Notification> Notifications { get; set; }
    public ICollection<BuildingChargeInfo>? BuildingChargeInfos { get; set; }
    public ICollection<Symero.Apart.Domain.ExtraCost.ExtraCost> ExtraCosts { get; set; }
    public ICollection<Unit> Units { get; set; }
    #region
    public ICollection<CustomBuildingUnitsChargeInfo> CustomBuildingUnitsChargeInfos { get; set; }
    #endregion
}

public class BuildingConfiguration : IEntityTypeConfiguration<Building>
{
    public void Configure(EntityTypeBuilder<Building> builder)
    {
        // Every query on Building skips rows with IsDeleted set unless it calls
        // IgnoreQueryFilters, so soft-deleting means setting IsDeleted rather than removing the
        // row.
        builder.HasQueryFilter(p => !p.IsDeleted);
        // This index has no IsDeleted filter, so soft-deleted buildings still hold their DisplayId
        // and no live building can reuse it.
        builder.HasIndex(x => x.DisplayId).IsUnique();
        // Identity column starting at 1000000, so the first building shows 1000000, the next
        // 1000001, and so on.
        builder.Property(x => x.DisplayId).UseIdentityByDefaultColumn().HasIdentityOptions(startValue: 1000000);
        // After insert, EF ignores changes to DisplayId, so a building keeps the number it got.
        builder.Property(u => u.DisplayId).Metadata.SetAfterSaveBehavior(PropertySaveBehavior.Ignore);
        // Stored as geography, so the database treats coordinates as points on the earth rather
        // than on a flat plane.
        builder.Property(b => b.GeoLocation).HasColumnType("geography");
    }
}
