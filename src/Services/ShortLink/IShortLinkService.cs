/*
 * Contract that maps a user payment's display id to a short link string.
 */
using Symero.Apart.Domain.Order;

namespace Symero.Apart.Services.ShortLink
{
   public interface IShortLinkService
    {
       string getShortLinkFromUserPayment(long userPaymentDisplayId );
    }
}
