using Microsoft.AspNetCore.Identity;

namespace Entities;

/// <summary>
/// The Identity user; UserName holds the mobile number ("0098" + 10 digits). The *AtUtc stamps
/// are written by the code, mostly in Tehran local time.
/// </summary>
public class User : IdentityUser<int>
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? NationalCode { get; set; }
    /// <summary>
    /// 1 is male; any other value is read as female.
    /// </summary>
    public int Gender { get; set; }
    public DateTime? BirthDateInUtc { get; set; }
    public string? ProfilePicture { get; set; }
    public string? CardNumber { get; set; }
    public string? IBan { get; set; }
    /// <summary>
    /// The last sign-in code sent by SMS ("L-" + 6 digits), cleared once used.
    /// </summary>
    public string? Otp { get; set; }
    public DateTime? OtpCreatedAtUtc { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
