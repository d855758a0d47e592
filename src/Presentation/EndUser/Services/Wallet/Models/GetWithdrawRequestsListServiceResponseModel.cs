/*
 * Flat response row for one withdraw request, with its id, whether it has been paid, its price and
 * its UTC creation and update times.
 */
using System.ComponentModel.DataAnnotations;
using Symero.Apart.Domain.Payments;
using WithdrawRequest = Symero.Apart.Domain.Withdraw.WithdrawRequest;

namespace Symero.Apart.Presentation.EndUser.Services.Wallet.Models;

public class GetWithdrawRequestsListServiceResponseModel
{
    public Guid Id { get; set; }
    public bool IsPaid { get; set; }
    public decimal Price { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

}
