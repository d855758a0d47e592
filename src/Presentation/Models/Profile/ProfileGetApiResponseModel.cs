namespace Symero.Apart.Presentation.Models.Profile;

public class ProfileGetApiResponseModel
{
    public int Id { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Username { get; set; }
    public int Gender { get; set; }
    public string ProfilePictureAddress { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
    public decimal TotalDebts { get; set; }
    public DateTime? BirthdayAtUtc { get; set; }
    public string NationalCode { get; set; }
    public string IBan { get; set; }
    public string CardNumber { get; set; }
}
