/*
 * Stores the expert-specific KYC details for a user: name fields, location, birth data, marital
 * status, gender and a set of image URLs, linked to a parent KYC row through KycId. Skills attach
 * through ExpertKYCSkill join rows. The configuration hides soft-deleted rows, indexes KycId and
 * the city-province pair, allows at most one live record per user, and maps the user relation
 * without cascading deletes.
 */
using Symero.Apart.Domain.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;

namespace Symero.Apart.Domain.KYC;

public class ExpertKYC : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public Guid KycId { get; set; }
    public KYC Kyc { get; set; }

    public int UserId { get; set; }
    public User User { get; set; }



    /// <summary>
    /// CityId and ProvinceId are bare ids with no navigation, unlike the nullable BirthCity and
    /// BirthProvince below.
    /// </summary>
    public Guid CityId { get; set; }
    public Guid ProvinceId { get; set; }

    public ExpertKycType Type { get; set; }

    [MaxLength(50)]
    public string? FirstName { get; set; }
    [MaxLength(50)]
    public string? LastName { get; set; }

    [MaxLength(50)]
    public string? FatherName { get; set; }


    [JsonConverter(typeof(NewtonPointConverter))]
    public Point GeoLocation { get; set; }
    public string Address { get; set; }
    public DateTime? BirthDate { get; set; }
    public Guid? BirthCityId { get; set; }
    public City? BirthCity { get; set; }
    public Guid? BirthProvinceId { get; set; }
    public Province? BirthProvince { get; set; }
    public ExpertKycMarriageStatus MarriageStatus { get; set; }
    public Gender Gender { get; set; }
    public string? PersonalImageUrl { get; set; }
    public string? NationalCardImageUrl { get; set; }
    public string? BirthCertificateFirstPageImageUrl { get; set; }
    public string? PlaceOfResidenceImageUrl { get; set; }
    public string? WaterAndElectricBillImageUrl { get; set; }
    public string? BusinessRelatedDocumentsImageUrl { get; set; }
    public string? SANAImageUrl { get; set; }

    public string? SignImageUrl { get; set; }
    public ICollection<ExpertKYCSkill> ExpertKYCSkills { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}

public class ExpertKYCConfiguration : IEntityTypeConfiguration<ExpertKYC>
{
    public void Configure(EntityTypeBuilder<ExpertKYC> builder)
    {
        builder.HasQueryFilter(p => !p.IsDeleted);
        builder.HasIndex(e => e.KycId);
        // Unique only among live rows, so a user may hold many deleted expert records but at most
        // one with IsDeleted = false.
        builder.HasIndex(k => new
        {
            k.UserId,

        }).HasFilter("\"IsDeleted\" = false").IsUnique();
        builder.HasIndex(e => new { e.CityId, e.ProvinceId });
        // ExpertKYCSkillConfiguration declares this relation from the other side, and both name
        // ExpertKYCId as the foreign key, so together they describe one relationship.
        builder
            .HasMany(e => e.ExpertKYCSkills)
            .WithOne(e => e.ExpertKYC)
            .HasForeignKey(e => e.ExpertKYCId);

        // With ClientNoAction, EF leaves tracked expert rows untouched when a User is deleted and
        // the database takes no action, so deleting a user who still has expert rows, soft-deleted
        // ones included, fails on the foreign key.
        builder
            .HasOne(k => k.User)
            .WithMany()
            .HasForeignKey(k => k.UserId)
            .OnDelete(DeleteBehavior.ClientNoAction);
    }

}
