/*
 * Builds the application's Autofac container. Logging is configured on a Microsoft service
 * collection and copied into Autofac. Then the settings, user context accessor, startup services,
 * web host and every Module of this assembly are registered, and the built container is returned
 * as an IServiceProvider. The factory only pairs the global settings with the startup arguments.
 */
using System;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings settings, ServerStartupArguments startupArguments) => new(settings, startupArguments);
}

/// <summary>
/// Builds the container of the application's own services: every Module of the assembly and the
/// settings, storage, user context and logging they rest on.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings settings, ServerStartupArguments startupArguments)
{
    public IServiceProvider Configure()
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging
            .AddConfiguration(settings.Configuration.GetSection("Logging"))
            .AddProvider(new FileLoggerWriter(settings.GetSnapshot().LogsDir())));

        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterInstance(settings);
        builder.RegisterInstance(startupArguments);
        builder.RegisterInstance(settings.Database);
        // Each lifetime scope takes one snapshot, so all resolutions within a scope see the same
        // settings.
        builder.Register(_ => settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerLifetimeScope();
        // One shared instance answers all three interfaces, so creating a scope and reading the
        // user or the token go through the same object.
        builder.RegisterType<UserContextAccessor>().As<IUserContextScopeFactory>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<Web.WebHost>().As<Web.IWebHost>().SingleInstance();
        builder.RegisterAssemblyModules(typeof(AutofacConfigurator).Assembly);
        builder.RegisterActiveDirectory();

        // The container registers itself. The lambda captures this variable, which is assigned
        // only after Build, so IContainer must not be resolved while the container is being built.
        // ExternallyOwned keeps the container from disposing itself.
        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        container = builder.Build();
        return container.Resolve<IServiceProvider>();
    }
}
