using Autofac;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Links
{
    public class LinksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // A new Uris is created for each resolution, which is the Autofac default.
            builder.RegisterType<Uris>().As<IUris>();
            builder.RegisterType<UrlHelper>().SingleInstance();
            // Every HttpContextAccessor reads the same async-local request, so this one also serves
            // code resolved outside ASP.NET's scope.
            builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        }
    }
}
