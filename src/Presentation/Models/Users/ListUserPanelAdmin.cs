/*
 * One user row in the admin panel list: names, email and user name, UTC creation, deletion, update
 * and last-login times, the number of buildings, and an optional personal image.
 */
namespace Symero.Apart.Presentation.Models.Users;

public class ListUserPanelAdmin
{
    public int Id { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string UserName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
    public int TotalBuildings { get; set; }
    public string? ImagePersonal { get; set; }
}
