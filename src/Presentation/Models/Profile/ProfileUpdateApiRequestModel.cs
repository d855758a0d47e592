namespace Symero.Apart.Presentation.Models.Profile;

public class ProfileUpdateApiRequestModel
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public int Gender { get; set; }
    public DateTime? BirthDateInUtc { get; set; }
    public string NationalCode { get; set; }
}
