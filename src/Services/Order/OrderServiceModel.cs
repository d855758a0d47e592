/*
 * Holds the result type returned by the gateway order flow.
 */
namespace Symero.Apart.Services.Order;

public class OrderServiceModel
{

    public class CreateOrderGatewayOutput
    {
        public bool IsSuccess { get; set; }
        public string RedirectUrl { get; set; }
    }
}
