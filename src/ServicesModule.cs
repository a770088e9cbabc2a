using Autofac;

public class ServicesModule : Module
{
    /// <summary>
    /// Both services are single instances, shared by every resolve from the container.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<ClientLicensingUpdater>().SingleInstance();
    }
}
