/*
 * Holds a user's profile fields as nullable values, so any of them, including identity and bank
 * details, may be absent.
 */
namespace Symero.Apart.Services.SuperAdminServices.Profile.Models;

public class ProfileGetUserProfileServiceResponseModel
{
    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Mobile { get; set; }

    public string? Gender { get; set; }

    public string? NationalCode { get; set; }

    public DateTime? BirthDate { get; set; }

    public string? CardNumber { get; set; }

    public string? IBan { get; set; }
}
