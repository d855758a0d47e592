// Stand-in for the Parbad online-payment package: the configuration builder (namespace Parbad.Builder).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Parbad.StandIn;

namespace Parbad.Builder;

public interface IParbadBuilder
{
    /// <summary>Holds IOnlinePayment once the builder is made, and IHttpContextAccessor after UseDefaultAspNetCore.</summary>
    IServiceCollection Services { get; }

    IParbadBuilder ConfigureAutoRandomTrackingNumber(Action<AutoRandomTrackingNumberOptions> configureOptions);

    IParbadBuilder ConfigureGateways(Action<IGatewayBuilder> configureGateways);

    IParbadBuilder ConfigureStorage(Action<IStorageBuilder> configureStorage);

    IParbadBuilder ConfigureHttpContext(Action<IHttpContextBuilder> configureHttpContext);
}

public sealed class AutoRandomTrackingNumberOptions
{
    /// <summary>The smallest tracking number handed out.</summary>
    public long MinimumValue { get; set; } = 1000;
}

public interface IGatewayBuilder
{
    internal StandInSettings Settings { get; }
}

public interface IGatewayConfigurationBuilder<TGateway>
{
    internal StandInSettings Settings { get; }
}

public interface IGatewayAccountBuilder<TAccount>
{
    IGatewayAccountBuilder<TAccount> AddInMemory(Action<TAccount> configureAccount);
}

public interface IStorageBuilder
{
    IServiceCollection Services { get; }
}

public interface IHttpContextBuilder
{
    IServiceCollection Services { get; }
}

public static class ParbadBuilder
{
    /// <summary>
    /// Starts a configuration on <paramref name="services"/>, or on a new IServiceCollection when it
    /// is null, and registers IOnlinePayment (the in-memory stand-in) in it.
    /// </summary>
    public static IParbadBuilder CreateDefaultBuilder(IServiceCollection services = null)
    {
        services ??= new ServiceCollection();
        var settings = new StandInSettings();
        services.AddSingleton<IOnlinePayment>(provider =>
            new StandInOnlinePayment(provider.GetRequiredService<IHttpContextAccessor>(), settings));
        return new DefaultParbadBuilder(services, settings);
    }

    private sealed class DefaultParbadBuilder : IParbadBuilder, IGatewayBuilder, IStorageBuilder, IHttpContextBuilder
    {
        private readonly StandInSettings _settings;

        public DefaultParbadBuilder(IServiceCollection services, StandInSettings settings)
        {
            Services = services;
            _settings = settings;
        }

        public IServiceCollection Services { get; }

        StandInSettings IGatewayBuilder.Settings => _settings;

        public IParbadBuilder ConfigureAutoRandomTrackingNumber(Action<AutoRandomTrackingNumberOptions> configureOptions)
        {
            var options = new AutoRandomTrackingNumberOptions { MinimumValue = _settings.MinimumTrackingNumber };
            configureOptions?.Invoke(options);
            _settings.MinimumTrackingNumber = options.MinimumValue;
            return this;
        }

        public IParbadBuilder ConfigureGateways(Action<IGatewayBuilder> configureGateways)
        {
            configureGateways?.Invoke(this);
            return this;
        }

        /// <summary>
        /// Storage chosen here has no effect in this stub: payments always go to the in-memory
        /// PaymentLedger. Parbad, by contrast, keeps them in the storage configured through this
        /// builder.
        /// </summary>
        public IParbadBuilder ConfigureStorage(Action<IStorageBuilder> configureStorage)
        {
            configureStorage?.Invoke(this);
            return this;
        }

        public IParbadBuilder ConfigureHttpContext(Action<IHttpContextBuilder> configureHttpContext)
        {
            configureHttpContext?.Invoke(this);
            return this;
        }
    }
}

internal sealed class GatewayConfigurationBuilder<TGateway> : IGatewayConfigurationBuilder<TGateway>
{
    public GatewayConfigurationBuilder(StandInSettings settings)
    {
        Settings = settings;
    }

    public StandInSettings Settings { get; }
}

public static class HttpContextBuilderExtensions
{
    /// <summary>Reads the callback request through ASP.NET Core's IHttpContextAccessor (registered here).</summary>
    public static IHttpContextBuilder UseDefaultAspNetCore(this IHttpContextBuilder builder)
    {
        builder.Services.AddHttpContextAccessor();
        return builder;
    }
}
