using Autofac;
using Oblatix.ManicTime.Server;

public class ServicesModule : Module
{
    /// <summary>
    /// The licence services are single instances, shared by every resolve from the container.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientSettingsService>().SingleInstance();
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<ClientLicensingUpdater>().SingleInstance();
    }
}
