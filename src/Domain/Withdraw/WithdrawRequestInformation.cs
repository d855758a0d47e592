using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Withdraw;

/// <summary>
/// A bank card a user registers for withdrawals; CurrentStep 1 means an admin approved it,
/// otherwise Reason says why not.
/// </summary>
public class WithdrawRequestInformation : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public string? Title { get; set; }
    public string? CardNumber { get; set; }
    public string? IBan { get; set; }
    public string? NationalCode { get; set; }
    public string? PhoneNumnber { get; set; }
    public string? picture1 { get; set; }
    public int CurrentStep { get; set; }
    public string? Reason { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
