using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Admin;

/// <summary>
/// A support-team member of the admin panel; Claims lists what the member may do.
/// </summary>
public class Admin : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public string UserName { get; set; }
    public string? Password { get; set; }
    public short Status { get; set; }
    public string? Claims { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
