using NetTopologySuite.Geometries;
using Symero.Apart.Domain.Worker;

namespace Symero.Apart.Presentation.Models.Kyc;

/// <summary>
/// The caller's expert record with their mobile number and skills, without the sign-in data of
/// the user row.
/// </summary>
public class KycWithExpertKycWithUserAndSkillsDto
{
    public Guid Id { get; set; }
    public string Mobile { get; set; }
    public int Status { get; set; }
    public string RejectionReason { get; set; }
    public int Type { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string FatherName { get; set; }
    public int Gender { get; set; }
    public int MarriageStatus { get; set; }
    public DateTime? BirthDate { get; set; }
    public string BirthCity { get; set; }
    public string BirthProvince { get; set; }
    public Guid ProvinceId { get; set; }
    public Guid CityId { get; set; }
    public string Address { get; set; }
    public Point GeoLocation { get; set; }
    public float ScoreAverage { get; set; }
    public string PersonalImageUrl { get; set; }
    public string NationalCardImageUrl { get; set; }
    public string BirthCertificateFirstPageImageUrl { get; set; }
    public string PlaceOfResidenceImageUrl { get; set; }
    public string WaterAndElectricBillImageUrl { get; set; }
    public string BusinessRelatedDocumentsImageUrl { get; set; }
    public string SANAImageUrl { get; set; }
    public string SignImageUrl { get; set; }
    public List<WorkerSkillDto> Skills { get; set; }

    public class WorkerSkillDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

public static class KycWithExpertKycWithUserAndSkillsDtoExtensions
{
    public static KycWithExpertKycWithUserAndSkillsDto ToKycWithExpertKycWithUserAndSkillsDto(this Workers worker) => new()
    {
        Id = worker.Id,
        Mobile = worker.User?.UserName,
        Status = worker.Status,
        RejectionReason = worker.RejectionReason,
        Type = worker.Type,
        FirstName = worker.FirstName,
        LastName = worker.LastName,
        FatherName = worker.FatherName,
        Gender = worker.Gender,
        MarriageStatus = worker.MarriageStatus,
        BirthDate = worker.BirthDate,
        BirthCity = worker.BirthCity?.Name,
        BirthProvince = worker.BirthProvince?.Name,
        ProvinceId = worker.ProvinceId,
        CityId = worker.CityId,
        Address = worker.Address,
        GeoLocation = worker.GeoLocation,
        ScoreAverage = worker.ScoreAverage,
        PersonalImageUrl = worker.PersonalImageUrl,
        NationalCardImageUrl = worker.NationalCardImageUrl,
        BirthCertificateFirstPageImageUrl = worker.BirthCertificateFirstPageImageUrl,
        PlaceOfResidenceImageUrl = worker.PlaceOfResidenceImageUrl,
        WaterAndElectricBillImageUrl = worker.WaterAndElectricBillImageUrl,
        BusinessRelatedDocumentsImageUrl = worker.BusinessRelatedDocumentsImageUrl,
        SANAImageUrl = worker.SANAImageUrl,
        SignImageUrl = worker.SignImageUrl,
        Skills = worker.WorkerExpertise?.Select(e => new KycWithExpertKycWithUserAndSkillsDto.WorkerSkillDto { Id = e.WorkerSkillId, Name = e.WorkerSkill?.Name }).ToList()
    };
}
