/*
 * Builds the Autofac registrations. It registers an open generic repository per lifetime scope.
 * Each class of this assembly is then registered under all its interfaces, with the lifetime its
 * marker interface names: scoped, transient or singleton. Finally the FCM and Parbad services are
 * added from their configuration sections.
 */
using Autofac;
using Common;
using Microsoft.Extensions.Configuration;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Services.Common;
using Symero.Apart.Services.Fcm;
using Symero.Apart.Services.Parbad;

namespace WebFramework.Configuration;

public static class AutofacConfigurationExtensions
{
    /// <summary>
    /// Registers every class of the program by its dependency marker, the repositories, and the
    /// push and payment services.
    /// </summary>
    public static void AddServices(this ContainerBuilder containerBuilder, IConfiguration configuration)
    {
        // Only the assembly containing this class is scanned.
        var assembly = typeof(AutofacConfigurationExtensions).Assembly;

        containerBuilder.RegisterGeneric(typeof(Repository<>)).As(typeof(IRepository<>)).InstancePerLifetimeScope();

        containerBuilder.RegisterAssemblyTypes(assembly)
            .AssignableTo<IScopedDependency>()
            .AsImplementedInterfaces()
            .InstancePerLifetimeScope();

        containerBuilder.RegisterAssemblyTypes(assembly)
            .AssignableTo<ITransientDependency>()
            .AsImplementedInterfaces()
            .InstancePerDependency();

        // In Autofac the last registration of a service wins. An interface served by classes with
        // different markers therefore resolves with the registration of the last of these scans.
        containerBuilder.RegisterAssemblyTypes(assembly)
            .AssignableTo<ISingletonDependency>()
            .AsImplementedInterfaces()
            .SingleInstance();

        containerBuilder.AddFcmService(configuration.GetSection("FcmSettings").Get<FcmSettings>());
        // Get<T> gives null when the section is missing, and that null is passed to the
        // registration as it is.
        containerBuilder.AddParbadService(configuration.GetSection("SiteSettings:ParbadSettings").Get<ParbadSettings>());
    }
}
