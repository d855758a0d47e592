// Stand-in for the Parbad online-payment package: what the builder calls configured, read by the stand-in IOnlinePayment.
using Parbad.Gateway.ZarinPal;
using Parbad.InvoiceBuilder;

namespace Parbad.StandIn;

internal sealed class StandInSettings
{
    public long MinimumTrackingNumber { get; set; } = 1000;

    public List<ZarinPalGatewayAccount> ZarinPalAccounts { get; } = new();
}

/// <summary>The invoice that one RequestAsync call builds.</summary>
internal sealed class InvoiceDraft : IInvoiceBuilder
{
    public bool NewTrackingNumber { get; set; }
    public Money? Amount { get; set; }
    public string CallbackUrl { get; set; }
    public string GatewayName { get; set; }
    public ZarinPalInvoice ZarinPal { get; set; }
}
