/*
 * Maps a saved address whose optional point is stored as a PostGIS geography column and travels in
 * JSON as a lat/lng object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Symero.Apart.Domain.Base;

namespace Entities;

/// <summary>
/// An address a user saves for service requests, beside the buildings the user manages.
/// </summary>
public class AspNetUserAddress
{
    public Guid Id { get; set; }
    /// <summary>
    /// UserId, ProvinceId and CityId are plain keys with no navigation properties, so no
    /// relationship is configured for them here.
    /// </summary>
    public int UserId { get; set; }
    public string? AddressName { get; set; }
    public string? Address { get; set; }
    [JsonConverter(typeof(NewtonPointConverter))]
    public Point? GeoLocation { get; set; }
    public Guid ProvinceId { get; set; }
    public Guid CityId { get; set; }
    /// <summary>
    /// Has UpdatedAtUtc but no CreatedAtUtc, and implements neither ICreateAndUpdateDateTime nor
    /// ISoftDelete, so the context never stamps it.
    /// </summary>
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class AspNetUserAddressConfiguration : IEntityTypeConfiguration<AspNetUserAddress>
{
    public void Configure(EntityTypeBuilder<AspNetUserAddress> builder)
    {
        builder.Property(a => a.GeoLocation).HasColumnType("geography");
    }
}
