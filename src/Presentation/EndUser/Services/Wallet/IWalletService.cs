/*
 * Contract for wallet amounts: one write that sets a total outgoing amount and returns a decimal,
 * balance reads for users and buildings, and a list of withdraw requests per user id.
 */
using Symero.Apart.Presentation.EndUser.Services.Wallet.Models;

namespace Symero.Apart.Presentation.EndUser.Services.Wallet;

public interface IWalletService
{
    Task<decimal> SetTotalWalletOutgoingAsync(SetTotalWalletOutgoingServiceRequestModel model);

    /// <summary>
    /// User balances are keyed by the int user id, while building balances are keyed by a Guid
    /// building id.
    /// </summary>
    Task<decimal> GetWalletUserBalanceAsync(int userId);

    /// <summary>
    /// A building's balance also has separate totals for online, cash, debit and transfer.
    /// </summary>
    Task<decimal> GetWalletBuildingBalanceAsync(Guid BuildingId);

    Task<decimal> GetWalletBuildingBalanceForTotalOnlineAsync(Guid BuildingId);

    Task<decimal> GetWalletBuildingBalanceForTotalCashAsync(Guid BuildingId);

    Task<decimal> GetWalletBuildingBalanceForTotalDebitAsync(Guid BuildingId);

    Task<decimal> GetWalletBuildingBalanceForTotalTransferAsync(Guid BuildingId);

    Task<List<GetWithdrawRequestsListServiceResponseModel>> GetWithdrawRequestsListAsync(int UserId);
}
