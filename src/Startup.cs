/*
 * Registers MVC controllers with an exception-to-status filter and Newtonsoft JSON. It makes Basic
 * authentication the default scheme, adds authorization, Application Insights, and data protection
 * tied to the application container. The ASP.NET registrations are then placed in a child scope of
 * that container. Configure lays out the middleware in a fixed order. Request logging comes first.
 * Then come App Insights, optional static files and routing. The UI middleware follows, then
 * authentication, the user-context middleware, and authorization, ending in controller endpoints.
 */
using System;
using System.IO;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Web;

/// <summary>
/// ASP.NET's services and request pipeline. The services live in a child lifetime scope of the
/// application's container.
/// </summary>
public class Startup(IContainer container, IConfiguration configuration)
{
    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        // Exceptions thrown by controllers pass through ExceptionStatusCodeFilter; JSON goes
        // through Newtonsoft rather than System.Text.Json.
        services.AddControllers(options => options.Filters.Add<ExceptionStatusCodeFilter>()).AddNewtonsoftJson();
        // Naming the scheme in AddAuthentication makes Basic the default, so every authenticated
        // request is checked by BasicAuthenticationHandler.
        services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddAppInsights(configuration);
        services.ConfigureDataProtection(container);
        // The container already has the file logger; a second one would write every line twice.
        services.RemoveAll<ILoggerProvider>();
        // Populate copies the ASP.NET registrations into the child scope only, so the root
        // container stays as built. The returned provider is what ASP.NET resolves from.
        return new AutofacServiceProvider(container.BeginLifetimeScope(builder => builder.Populate(services)));
    }

    public void Configure(IApplicationBuilder app)
    {
        // Placed first so every request is seen by the request logger, including those answered by
        // the file server.
        app.UseRequestLogging();
        app.ConfigureAppInsights();
        // Static files are served only when the folder exists; without it the pipeline goes
        // straight to routing.
        if (Directory.Exists(FileServer.RootDir))
        {
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
        }

        // Routing runs before UseUi so route values are set when the UI middleware looks at them.
        app.UseRouting();
        app.UseUi();
        app.UseAuthentication();
        // Placed after authentication so the user-context middleware sees the signed-in user, and
        // before authorization.
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
