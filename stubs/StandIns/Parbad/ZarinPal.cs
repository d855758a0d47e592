// Stand-in for the Parbad.Gateway.ZarinPal package: ZarinPal invoice data, account and gateway registration.
using Parbad.Builder;
using Parbad.InvoiceBuilder;
using Parbad.StandIn;

namespace Parbad.Gateway.ZarinPal;

public sealed class ZarinPalInvoice
{
    /// <summary>
    /// Email and mobile are ignored in this stub, unlike Parbad, whose ZarinPalInvoice keeps them.
    /// </summary>
    public ZarinPalInvoice(string description, string email = null, string mobile = null)
    {
        Description = description;
    }

    public string Description { get; }
}

/// <summary>Marks the ZarinPal gateway in the builder's generic types.</summary>
public sealed class ZarinPalGateway
{
    public const string Name = "ZarinPal";
}

public sealed class ZarinPalGatewayAccount
{
    public string MerchantId { get; set; }
    public bool IsSandbox { get; set; }
}

public static class ZarinPalExtensions
{
    public static IInvoiceBuilder SetZarinPalData(this IInvoiceBuilder builder, ZarinPalInvoice invoice)
    {
        InvoiceBuilderExtensions.Draft(builder).ZarinPal = invoice;
        return builder;
    }

    public static IGatewayConfigurationBuilder<ZarinPalGateway> AddZarinPal(this IGatewayBuilder builder)
    {
        return new GatewayConfigurationBuilder<ZarinPalGateway>(builder.Settings);
    }

    public static IGatewayConfigurationBuilder<ZarinPalGateway> WithAccounts(
        this IGatewayConfigurationBuilder<ZarinPalGateway> builder,
        Action<IGatewayAccountBuilder<ZarinPalGatewayAccount>> configureAccounts)
    {
        configureAccounts(new ZarinPalAccountBuilder(builder.Settings));
        return builder;
    }

    private sealed class ZarinPalAccountBuilder : IGatewayAccountBuilder<ZarinPalGatewayAccount>
    {
        private readonly StandInSettings _settings;

        public ZarinPalAccountBuilder(StandInSettings settings)
        {
            _settings = settings;
        }

        public IGatewayAccountBuilder<ZarinPalGatewayAccount> AddInMemory(Action<ZarinPalGatewayAccount> configureAccount)
        {
            var account = new ZarinPalGatewayAccount();
            configureAccount(account);
            _settings.ZarinPalAccounts.Add(account);
            return this;
        }
    }
}
