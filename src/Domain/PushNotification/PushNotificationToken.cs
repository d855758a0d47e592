using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.PushNotification;

/// <summary>
/// An FCM token of one user on one device; logging out of the device soft-deletes it.
/// </summary>
public class PushNotificationToken : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public string DeviceId { get; set; }
    public string Token { get; set; }
    public string? Type { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
