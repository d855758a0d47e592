/*
 * Registers Parbad payment services in Autofac with a ZarinPal gateway, random tracking numbers,
 * EF Core storage on PostgreSQL and ASP.NET Core HTTP context access. The two branches build the
 * same setup and differ only in the account's IsSandbox flag. The built service collection is
 * copied into the container, so this must run before the container is built.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Parbad;
using Parbad.Builder;
using Parbad.Gateway.ZarinPal;
using Parbad.Storage.EntityFrameworkCore.Builder;
using Symero.Apart.Data;
using Symero.Apart.Services.Common;
using WebFramework.Configuration;

namespace Symero.Apart.Services.Parbad;

public static class ParbadExtensionMethods
{
    public static void AddParbadService(this ContainerBuilder containerBuilder, ParbadSettings parbadSettings)
    {
        if (parbadSettings.UseSandBox)
        {
            // Tracking numbers are generated randomly with a floor of 1000, so no payment gets a
            // number below 1000.
            IParbadBuilder parbadBuilder = ParbadBuilder.CreateDefaultBuilder().ConfigureAutoRandomTrackingNumber(options => { options.MinimumValue = 1000; }).ConfigureGateways(gateways =>
            {
                gateways.AddZarinPal()
                    .WithAccounts(accounts =>
                    {
                        accounts.AddInMemory(account =>
                        {
                            account.MerchantId = parbadSettings.ZarinPalMarchantId;
                            // Sandbox mode sends requests to ZarinPal's test environment, so no
                            // real money moves.
                            account.IsSandbox = true;
                        });
                    });
            }).ConfigureStorage(builder => builder.UseEfCore(options =>
            {
                // Migrations for the Parbad tables are looked up in the assembly that declares
                // AutofacConfigurationExtensions, rather than the DbContext's own assembly.
                string assemblyName = typeof(AutofacConfigurationExtensions).Assembly.GetName().Name!;
                options.ConfigureDbContext = db => db
                    .UseNpgsql(parbadSettings.ParbadConnectionString, sql =>
                    {
                        sql.MigrationsAssembly(assemblyName);
                        // A custom history table name keeps Parbad's migration records under
                        // MigrationsHistory instead of the EF Core default __EFMigrationsHistory.
                        sql.MigrationsHistoryTable("MigrationsHistory");
                    });
            })).ConfigureHttpContext(builder => builder.UseDefaultAspNetCore());

            // Populate copies Parbad's registrations into Autofac; without it, the payment
            // services would not resolve.
            containerBuilder.Populate(parbadBuilder.Services);
        }
        else
        {
            IParbadBuilder parbadBuilder = ParbadBuilder.CreateDefaultBuilder().ConfigureAutoRandomTrackingNumber(options => { options.MinimumValue = 1000; })
                .ConfigureGateways(gateways =>
                {
                    gateways.AddZarinPal()
                        .WithAccounts(accounts =>
                        {
                            accounts.AddInMemory(account =>
                            {
                                account.MerchantId = parbadSettings.ZarinPalMarchantId;
                                // Live mode: payments go through ZarinPal for real under this
                                // merchant id.
                                account.IsSandbox = false;
                            });
                        });
                }).ConfigureStorage(builder => builder.UseEfCore(options =>
                {
                    string assemblyName = typeof(AutofacConfigurationExtensions).Assembly.GetName().Name!;
                    options.ConfigureDbContext = db => db
                        .UseNpgsql(parbadSettings.ParbadConnectionString, sql =>
                        {
                            sql.MigrationsAssembly(assemblyName);
                            sql.MigrationsHistoryTable("MigrationsHistory");
                        });

                }))
                .ConfigureHttpContext(builder => builder.UseDefaultAspNetCore());

            containerBuilder.Populate(parbadBuilder.Services);
        }
    }
}
