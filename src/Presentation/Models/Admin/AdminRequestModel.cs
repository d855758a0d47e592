/*
 * Carries an admin account's fields for model binding, with annotation limits that ASP.NET Core
 * validation enforces: names up to 100 characters, phone 15, username and password 30, and claims
 * 1000.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Presentation.Models.Admin;

public class AdminRequestModel
{
    [Required]
    public Guid Id { get; set; }

    [Required]
    [MaxLength(100)]
    public string FirstName { get; set; }

    [Required]
    [MaxLength(100)]
    public string LastName { get; set; }

    [Required]
    [MaxLength(15)]
    public string PhoneNumber { get; set; }

    [Required]
    [MaxLength(30)]
    public string UserName { get; set; }

    [Required]
    [MaxLength(30)]
    public string Password { get; set; }

    [Required]
    public short Status { get; set; }

    [Required]
    [MaxLength(1000)]
    public string Claims { get; set; }
}
