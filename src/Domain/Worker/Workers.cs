/*
 * Maps an expert's registration: personal details, residence and birthplace, a geographic point,
 * document image URLs and a set of expertise rows. The configuration stores GeoLocation as a
 * PostGIS geography column, fixes the four location relationships to their own foreign keys and
 * links each expertise row back to its worker. Creation time is stamped by the context on insert.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;

namespace Symero.Apart.Domain.Worker;

/// <summary>
/// A user's registration as an expert who takes service requests. Status is 0 while pending,
/// 1 once accepted and 2 when rejected (RejectionReason says why); only status 1 is offered work.
/// </summary>
public class Workers : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    /// <summary>
    /// Type, Gender and MarriageStatus are stored as raw ints; this class gives no meaning to their
    /// values.
    /// </summary>
    public int Type { get; set; }
    public int Status { get; set; }
    public string? RejectionReason { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? FatherName { get; set; }
    public int Gender { get; set; }
    public int MarriageStatus { get; set; }
    public DateTime? BirthDate { get; set; }
    /// <summary>
    /// Birthplace is optional through nullable keys, while the ProvinceId and CityId of residence
    /// are required.
    /// </summary>
    public Guid? BirthCityId { get; set; }
    public City BirthCity { get; set; }
    public Guid? BirthProvinceId { get; set; }
    public Province BirthProvince { get; set; }
    public Guid ProvinceId { get; set; }
    public Province Province { get; set; }
    public Guid CityId { get; set; }
    public City City { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// Serialized as a lat/lng object through NewtonPointConverter; a null point is written as JSON
    /// null.
    /// </summary>
    [JsonConverter(typeof(NewtonPointConverter))]
    public Point? GeoLocation { get; set; }
    /// <summary>
    /// Stored as given; nothing in this class computes it or bounds its range.
    /// </summary>
    public float ScoreAverage { get; set; }
    public string? PersonalImageUrl { get; set; }
    public string? NationalCardImageUrl { get; set; }
    public string? BirthCertificateFirstPageImageUrl { get; set; }
    public string? PlaceOfResidenceImageUrl { get; set; }
    public string? WaterAndElectricBillImageUrl { get; set; }
    public string? BusinessRelatedDocumentsImageUrl { get; set; }
    public string? SANAImageUrl { get; set; }
    public string? SignImageUrl { get; set; }
    public ICollection<WorkerExpertise> WorkerExpertise { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class WorkersConfiguration : IEntityTypeConfiguration<Workers>
{
    public void Configure(EntityTypeBuilder<Workers> builder)
    {
        // A geography column, not geometry, so PostGIS measures distances on these SRID 4326
        // points in metres.
        builder.Property(w => w.GeoLocation).HasColumnType("geography");
        // Residence and birthplace both point at City and Province, so each pair is named here.
        builder.HasOne(w => w.City).WithMany().HasForeignKey(w => w.CityId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(w => w.Province).WithMany().HasForeignKey(w => w.ProvinceId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(w => w.BirthCity).WithMany().HasForeignKey(w => w.BirthCityId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(w => w.BirthProvince).WithMany().HasForeignKey(w => w.BirthProvinceId).OnDelete(DeleteBehavior.Restrict);
        // Each WorkerExpertise row points back through WorkerId, and its Worker property is the
        // inverse navigation.
        builder.HasMany(w => w.WorkerExpertise).WithOne(e => e.Worker).HasForeignKey(e => e.WorkerId);
    }
}
