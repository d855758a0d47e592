using Symero.Apart.Domain.Base;
using System;

namespace Symero.Apart.Domain.Withdraw;

/// <summary>
/// A user's request to be paid Price from the wallet to a bank account; IsPaid is set once an
/// admin has paid it.
/// </summary>
public class WithdrawRequest : BaseEntity<Guid>, ICreateAndUpdateDateTime, ISoftDelete
{
    public int UserId { get; set; }
    public User User { get; set; }
    public decimal Price { get; set; }
    public string? IBan { get; set; }
    public string? CardNumber { get; set; }
    public bool IsPaid { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAtUtc { get; set; }
}
