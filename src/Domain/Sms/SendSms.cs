using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Sms;

/// <summary>
/// Log of one SMS sent. BuildingId is free text (the building id as a string, or empty), not a
/// foreign key.
/// </summary>
public class SendSms : BaseEntity<Guid>, ICreateAndUpdateDateTime
{
    public string? BuildingId { get; set; }
    public string? Sender { get; set; }
    public string? Reciver { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
