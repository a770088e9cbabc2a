using Autofac;

namespace Oblatix.ManicTime.Server.Links
{
    public class LinksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // A new Uris is created for each resolution, which is the Autofac default.
            builder.RegisterType<Uris>().As<IUris>();
        }
    }
}
