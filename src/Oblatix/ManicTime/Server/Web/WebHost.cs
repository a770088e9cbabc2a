using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Runs Kestrel with the Startup class given. Startup gets the application's container and builds
/// ASP.NET's services in a child lifetime scope of it.
/// </summary>
public sealed class WebHost(GlobalAppSettings settings, IContainer container) : IWebHost, IDisposable
{
    private Microsoft.AspNetCore.Hosting.IWebHost? _host;

    /// <summary>
    /// The address Kestrel listens on once started, else the one from the settings.
    /// </summary>
    public string Url => _host?.ServerFeatures.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? settings.GetSnapshot().Url();

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class
    {
        _host = new WebHostBuilder()
            .UseKestrel()
            .UseContentRoot(AppContext.BaseDirectory)
            .UseConfiguration(settings.Configuration)
            .UseUrls(Url)
            .ConfigureLogging(logging => logging
                .AddConfiguration(settings.Configuration.GetSection("Logging"))
                .AddProvider(fileLoggerWriter))
            .ConfigureServices(services =>
            {
                services.AddSingleton(container);
                var mvc = services.AddControllers();
                foreach (var assembly in additionalControllerAssemblies)
                {
                    mvc.AddApplicationPart(assembly);
                }
            })
            .UseStartup<TStartup>()
            .Build();
    }

    public bool Start()
    {
        _host!.Start();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
