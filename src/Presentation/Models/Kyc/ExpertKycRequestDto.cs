using NetTopologySuite.Geometries;

namespace Symero.Apart.Presentation.Models.Kyc;

/// <summary>
/// What registering as an expert and updating the registration both send.
/// </summary>
public abstract class ExpertKycRequestDto
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string FatherName { get; set; }
    public int Gender { get; set; }
    public int Type { get; set; }
    public DateTime? BirthDate { get; set; }
    public Guid? BirthCityId { get; set; }
    public Guid? BirthProvinceId { get; set; }
    public string PersonalImageUrl { get; set; }
    public string NationalCardImageUrl { get; set; }
    public string BirthCertificateFirstPageImageUrl { get; set; }
    public string PlaceOfResidenceImageUrl { get; set; }
    public string WaterAndElectricBillImageUrl { get; set; }
    public string BusinessRelatedDocumentsImageUrl { get; set; }
    public string SANAImageUrl { get; set; }
    public string SignImageUrl { get; set; }
    public List<Guid> Skills { get; set; }
}

public class ExpertKycCreateRequestDto : ExpertKycRequestDto
{
    public int MarriageStatus { get; set; }
    public Guid ProvinceId { get; set; }
    public Guid CityId { get; set; }
    public string Address { get; set; }
    public Point GeoLocation { get; set; }
}

public class ExpertKycUpdateRequestDto : ExpertKycRequestDto
{
    public int? MarriageStatus { get; set; }
    public Guid? ProvinceId { get; set; }
    public Guid? CityId { get; set; }
}

public class ExpertKycCreateApiResponseModel
{
    public Guid NewInsertedId { get; set; }
}
