/*
 * Response holding a user's wallet balances as three decimal amounts: total, withdrawable and
 * frozen.
 */
using System.ComponentModel.DataAnnotations;
using Symero.Apart.Domain.Payments;

namespace Symero.Apart.Services.SuperAdminServices.Wallet.Models;

public class WalletGetWalletByUserIdServiceResponseModel
{
    public decimal TotalAmount { get; set; }
    public decimal WithdrawableAmount { get; set; }
    public decimal FreezedAmount { get; set; }

}
