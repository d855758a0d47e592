/*
 * Reports whether the gateway accepted the request and where to send the user.
 */
namespace Symero.Apart.Services.PaymentGateway;

public class CreateTransactionOutput
{
    public bool IsSuccess { get; set; }
    public string RedirectUrl { get; set; }
}
