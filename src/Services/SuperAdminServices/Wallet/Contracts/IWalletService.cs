/*
 * Contract for fetching one user's wallet by integer user id.
 */
using Symero.Apart.Services.SuperAdminServices.Wallet.Models;

namespace Symero.Apart.Services.SuperAdminServices.Wallet.Contracts;

public interface IWalletService
{
    Task<WalletGetWalletByUserIdServiceResponseModel> GetWalletByUserIdAsync(int id,CancellationToken cancellationToken);
}
