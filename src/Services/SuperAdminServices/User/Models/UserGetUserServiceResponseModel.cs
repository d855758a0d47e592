/*
 * Describes one page of users for a listing, with a Count that is set apart from the Data rows.
 * Each row carries account fields together with optional personal and banking details.
 */
namespace Symero.Apart.Services.SuperAdminServices.User.Models;

public class UserGetUserServiceResponseModel
{
    public UserGetUserServiceResponseModel()
    {
        // Empty by default so rows can be added directly.
        Data = [];
    }
    public int Count { get; set; }
    public List<User> Data { get; set; }

    public class User
    {
        public int Id { get; set; }
        public string FirstName { get; set; } = null!;
        public string LastName { get; set; } = null!;
        public string UserName { get; set; } = null!;
        public bool IsActive { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        /// <summary>
        /// Gender is a plain int here, so its meaning depends on whatever the entity stores.
        /// </summary>
        public int Gender { get; set; }
        public string? ProfilePicture { get; set; }
        public string? NationalCode { get; set; }
        public DateTime? BirthDateInUtc { get; set; }
        public string? CardNumber { get; set; }
        public string? IBan { get; set; }
    }
}
