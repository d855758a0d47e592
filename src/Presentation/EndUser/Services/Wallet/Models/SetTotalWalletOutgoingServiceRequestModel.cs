/*
 * Request carrying only the numeric id of the user whose total wallet outgoing is set.
 */
namespace Symero.Apart.Presentation.EndUser.Services.Wallet.Models;

public class SetTotalWalletOutgoingServiceRequestModel
{
    public int UserId { get; set; }
}
