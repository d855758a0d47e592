// Stand-in for the Parbad.AspNetCore package: TransportToGateway (a redirect to the gateway's payment page).
using Microsoft.AspNetCore.Mvc;

namespace Parbad.AspNetCore;

public static class GatewayTransporterExtensions
{
    public static IActionResult TransportToGateway(this IGatewayTransporter transporter)
    {
        return new RedirectResult(transporter.Descriptor.Url);
    }
}
