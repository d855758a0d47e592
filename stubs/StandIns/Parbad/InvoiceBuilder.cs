// Stand-in for the Parbad online-payment package: the invoice builder (namespaces Parbad.InvoiceBuilder and Parbad).
using Parbad.InvoiceBuilder;
using Parbad.StandIn;

namespace Parbad.InvoiceBuilder
{
    /// <summary>Collects an invoice; filled through the extension methods in Parbad and Parbad.Gateway.ZarinPal.</summary>
    public interface IInvoiceBuilder
    {
    }
}

namespace Parbad
{
    public static class InvoiceBuilderExtensions
    {
        /// <summary>
        /// Asks for a new tracking number. The stand-in always draws a fresh random one at or above
        /// the minimum given to ConfigureAutoRandomTrackingNumber (default 1000), unique in this process.
        /// </summary>
        public static IInvoiceBuilder UseAutoIncrementTrackingNumber(this IInvoiceBuilder builder)
        {
            Draft(builder).NewTrackingNumber = true;
            return builder;
        }

        public static IInvoiceBuilder SetAmount(this IInvoiceBuilder builder, Money amount)
        {
            Draft(builder).Amount = amount;
            return builder;
        }

        public static IInvoiceBuilder SetCallbackUrl(this IInvoiceBuilder builder, string callbackUrl)
        {
            Draft(builder).CallbackUrl = callbackUrl;
            return builder;
        }

        public static IInvoiceBuilder SetGateway(this IInvoiceBuilder builder, string gatewayName)
        {
            Draft(builder).GatewayName = gatewayName;
            return builder;
        }

        internal static InvoiceDraft Draft(IInvoiceBuilder builder) => (InvoiceDraft)builder;
    }
}
